/*
 * Adds a project's id, host file path, client type and workspace root as JSON fields on top of
 * MessageHeader.
 */
using Newtonsoft.Json;

internal sealed class ProjectConfig : MessageHeader
{
    
    public ProjectConfig() : base()
    {
    }

    /// <summary>
    /// Keys come from JsonProperty, not from the property names.
    /// </summary>
    [JsonProperty("projectId")]
    public string ProjectId
    {
        get;
        set;    
    }
    [JsonProperty("hostFilePath")]
    public string HostFilePath
    {
        get; 
        set;
    }

    [JsonProperty("clientType")]
    public string ClientType
    {
        get; 
        set;
    }

    [JsonProperty("workspaceRoot")]
    public string WorkspaceRoot
    {
        get;
        set;
    }
}
