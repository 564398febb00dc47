using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

/// <summary>
/// Window tools of the workbook host for McpServer: the window's state and topmost setting.
/// The window is the application's main window (user32, Windows only); any failure comes back
/// as a result with the success flag false and its message.
/// </summary>
internal static class WindowNative
{
    /// <summary>
    /// Win32 values: GWL_EXSTYLE selects the extended window style, and WS_EX_TOPMOST is its
    /// always-on-top bit.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOPMOST = 0x8;
    private const uint SWP_NOSIZE = 0x1;
    private const uint SWP_NOMOVE = 0x2;
    private const uint SWP_NOACTIVATE = 0x10;

    public static object GetWindowInfo(ComObjectCache.WindowInfo window)
    {
        return Describe(window?.Instance);
    }

    public static object SetTopmost(ComObjectCache.WindowInfo window, bool enabled)
    {
        return Pin(window?.Instance, enabled);
    }

    /// <summary>
    /// The placement, visibility and topmost state of the application's main window.
    /// </summary>
    internal static Dictionary<string, object> Describe(object application)
    {
        try
        {
            IntPtr handle = HandleOf(application);
            // GetWindowPlacement requires length to equal the struct size before the call.
            NativePlacement native = new NativePlacement { length = Marshal.SizeOf(typeof(NativePlacement)) };
            if (!GetWindowPlacement(handle, ref native))
            {
                // SetLastError = true on the import is what gives GetLastWin32Error the failing
                // call's code; it must be read before any other native call.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Left/Top/Right/Bottom are the restored (normal) rectangle, so a maximized or
            // minimized window still reports its restored bounds.
            WindowPlacement placement = new WindowPlacement
            {
                Left = native.left,
                Top = native.top,
                Right = native.right,
                Bottom = native.bottom,
                ShowCmd = native.showCmd,
                TopMost = (GetWindowLong(handle, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0
            };
            return new Dictionary<string, object>
            {
                [StringDecoder.zc(720600887)] = true,
                [StringDecoder.zc(720579276)] = handle.ToInt64(),
                ["placement"] = placement,
                ["visible"] = IsWindowVisible(handle),
                [StringDecoder.zc(720579119)] = GetForegroundWindow() == handle
            };
        }
        catch (Exception ex)
        {
            return Failure(ex);
        }
    }

    /// <summary>
    /// Puts the application's main window always on top, or takes it off.
    /// </summary>
    internal static Dictionary<string, object> Pin(object application, bool enabled)
    {
        try
        {
            // Turns any exception from the handle lookup or SetWindowPos into a failure result.
            return Pin(HandleOf(application), enabled, 0);
        }
        catch (Exception ex)
        {
            return Failure(ex);
        }
    }

    /// <summary>
    /// The same for a window handle; a failure throws.
    /// </summary>
    internal static Dictionary<string, object> Pin(IntPtr handle, bool enabled, int flags)
    {
        // -1 and -2 are user32's HWND_TOPMOST and HWND_NOTOPMOST.
        IntPtr insertAfter = new IntPtr(enabled ? -1 : -2);
        // NOMOVE and NOSIZE make the zero position and size be ignored, and NOACTIVATE keeps focus
        // where it is. Caller flags are added on top.
        if (!SetWindowPos(handle, insertAfter, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | (uint)flags))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return new Dictionary<string, object>
        {
            [StringDecoder.zc(720600887)] = true,
            [StringDecoder.zc(720579276)] = handle.ToInt64(),
            [StringDecoder.zc(720594029)] = enabled
        };
    }

    /// <summary>
    /// The application's window handle (the member ComObjectCache and CallSiteHost read).
    /// </summary>
    private static IntPtr HandleOf(object application)
    {
        var site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, StringDecoder.zc(720586298), typeof(WindowNative),
            new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        // Convert.ToInt64 accepts both int and long handles.
        return new IntPtr(Convert.ToInt64(site.Target(site, application)));
    }

    /// <summary>
    /// The message goes under a plain "message" key.
    /// </summary>
    internal static Dictionary<string, object> Failure(Exception ex)
    {
        return new Dictionary<string, object>
        {
            [StringDecoder.zc(720600887)] = false,
            ["message"] = ex.Message
        };
    }

    /// <summary>
    /// Field order must match WINDOWPLACEMENT: length, flags, showCmd, then the minimized point,
    /// the maximized point and the normal rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePlacement
    {
        public int length;
        public int flags;
        public int showCmd;
        public int minX;
        public int minY;
        public int maxX;
        public int maxY;
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowPlacement(IntPtr windowHandle, ref NativePlacement placement);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr windowHandle, int index);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr windowHandle, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
