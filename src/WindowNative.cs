using System;

/// <summary>
/// Window tools of the workbook host for McpServer: the window's state and topmost setting.
/// </summary>
internal static class WindowNative
{
    public static object GetWindowInfo(ComObjectCache.WindowInfo window)
    {
        throw new NotImplementedException("pending: MCP server");
    }

    public static object SetTopmost(ComObjectCache.WindowInfo window, bool enabled)
    {
        throw new NotImplementedException("pending: MCP server");
    }
}
