/*
 * Plain data holder that Newtonsoft.Json maps to the JSON properties "type" and "timestamp". Both
 * properties only store and return their backing fields, with no checks.
 */
using System;
using Newtonsoft.Json;

internal class MessageHeader
{
    private string messageType;

    private DateTime timestamp;

    [JsonProperty("type")]
    public string MessageType
    {
        set
        {
            messageType = value;
        }
        get
        {
            return messageType;
        }
    }

    [JsonProperty("timestamp")]
    public DateTime Timestamp
    {
        set
        {
            timestamp = value;
        }
        get
        {
            return timestamp;
        }
    }
}
