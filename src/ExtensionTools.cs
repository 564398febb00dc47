using System;

/// <summary>
/// Window tools of a document host for McpServer.
/// </summary>
internal static class ExtensionTools
{
    public static object iyf(CallSiteHost.HostContext host)
    {
        throw new NotImplementedException("pending: MCP server");
    }

    public static object bby(CallSiteHost.HostContext host, bool enabled)
    {
        throw new NotImplementedException("pending: MCP server");
    }
}
