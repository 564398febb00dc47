/*
 * Plain data holder that Newtonsoft.Json maps to a JSON message describing a change to a named
 * module. The JSON names come from the JsonProperty attributes, not from the C# property names.
 * Every property only stores and returns its backing field, so no value is checked or normalized.
 * The message type already has a value, taken from RuntimeProbe.zc, when the object is
 * constructed.
 */
using System;
using Newtonsoft.Json;

internal sealed class ModuleChangeMessage
{
    /// <summary>
    /// Set when the object is constructed. Newtonsoft.Json by default creates the object first and
    /// then sets its properties, so it overwrites this value only when the JSON contains "type".
    /// </summary>
    private string messageType = RuntimeProbe.zc(720625447);

    private string requestId;

    private string operationType;

    private string direction;

    private string moduleName;

    private string newModuleName;

    private string moduleType;

    private string content;

    /// <summary>
    /// A DateTime field can never be null. An instance that is built without setting it carries
    /// default(DateTime).
    /// </summary>
    private DateTime timestamp;

    private string clientId;

    private string conflictStrategy;

    private string projectId;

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

    [JsonProperty("requestId")]
    public string RequestId
    {
        set
        {
            requestId = value;
        }
        get
        {
            return requestId;
        }
    }

    [JsonProperty("operationType")]
    public string OperationType
    {
        set
        {
            operationType = value;
        }
        get
        {
            return operationType;
        }
    }

    [JsonProperty("direction")]
    public string Direction
    {
        set
        {
            direction = value;
        }
        get
        {
            return direction;
        }
    }

    [JsonProperty("moduleName")]
    public string ModuleName
    {
        set
        {
            moduleName = value;
        }
        get
        {
            return moduleName;
        }
    }

    [JsonProperty("newModuleName")]
    public string NewModuleName
    {
        set
        {
            newModuleName = value;
        }
        get
        {
            return newModuleName;
        }
    }

    [JsonProperty("moduleType")]
    public string ModuleType
    {
        set
        {
            moduleType = value;
        }
        get
        {
            return moduleType;
        }
    }

    [JsonProperty("content")]
    public string Content
    {
        set
        {
            content = value;
        }
        get
        {
            return content;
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

    [JsonProperty("clientId")]
    public string ClientId
    {
        set
        {
            clientId = value;
        }
        get
        {
            return clientId;
        }
    }

    [JsonProperty("conflictStrategy")]
    public string ConflictStrategy
    {
        set
        {
            conflictStrategy = value;
        }
        get
        {
            return conflictStrategy;
        }
    }

    [JsonProperty("projectId")]
    public string ProjectId
    {
        set
        {
            projectId = value;
        }
        get
        {
            return projectId;
        }
    }
}
