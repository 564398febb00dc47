using System;

/// <summary>
/// The VBE window tool of McpServer.
/// </summary>
internal static class ResultFactory
{
    public static object cuw(bool enabled, object options, int flags)
    {
        throw new NotImplementedException("pending: MCP server");
    }
}
