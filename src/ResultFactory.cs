using System;
using System.Runtime.InteropServices;

/// <summary>
/// The VBE window tool of McpServer: puts the VBE's main window always on top, or takes it off.
/// windowHandle is the window handle; null finds the VBE's main window by its class (user32, Windows
/// only). flags are added to the SetWindowPos flags.
/// </summary>
internal static class ResultFactory
{
    public static object PinVbeWindow(bool enabled, object windowHandle, int flags)
    {
        try
        {
            IntPtr handle = windowHandle != null ? new IntPtr(Convert.ToInt64(windowHandle)) : FindWindow("wndclass_desked_gsk", null);
            return WindowNative.Pin(handle, enabled, flags);
        }
        catch (Exception ex)
        {
            return WindowNative.Failure(ex);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string windowName);
}
