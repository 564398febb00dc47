using System;

/// <summary>
/// Window tools of a document host for McpServer: the host application's main window, as
/// WindowNative reads and pins it.
/// </summary>
internal static class ExtensionTools
{
    public static object DescribeHostWindow(CallSiteHost.HostContext host)
    {
        return WindowNative.Describe(host?.Primary);
    }

    public static object PinHostWindow(CallSiteHost.HostContext host, bool enabled)
    {
        return WindowNative.Pin(host?.Primary, enabled);
    }
}
