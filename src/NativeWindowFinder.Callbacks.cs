using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The EnumWindows/EnumChildWindows callbacks of the window searches. Each returns false to stop
/// the enumeration once it has found its window.
/// </summary>
internal static partial class NativeWindowFinder
{
    /// <summary>Window class of standard dialog boxes.</summary>
    private const string DialogClassName = "#32770";

    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern IntPtr GetWindow(IntPtr windowHandle, uint command);

    private static string GetClassNameOf(IntPtr window)
    {
        StringBuilder builder = new StringBuilder(256);
        GetClassName(window, builder, builder.Capacity);
        return builder.ToString();
    }

    private static bool IsVisibleDialog(IntPtr window)
    {
        return IsWindowVisible(window) && GetClassNameOf(window) == DialogClassName;
    }

    private sealed partial class TopWindowSearch
    {
        /// <summary>
        /// Takes the first visible dialog whose title holds one of the dialog markers.
        /// </summary>
        public bool OnWindow(nint window, nint parameter)
        {
            if (!IsVisibleDialog(window))
            {
                return true;
            }
            string title = GetWindowTextOf(window);
            foreach (string marker in dialogMarkers)
            {
                if (!string.IsNullOrEmpty(marker) && title.Contains(marker))
                {
                    this.windowHandle = window;
                    return false;
                }
            }
            return true;
        }
    }

    private sealed partial class OwnerWindowSearch
    {
        /// <summary>
        /// Takes the first visible dialog that has an owner window.
        /// </summary>
        public bool OnWindow(nint window, nint parameter)
        {
            // 4 is GW_OWNER.
            if (IsVisibleDialog(window) && GetWindow(window, 4u) != IntPtr.Zero)
            {
                this.windowHandle = window;
                return false;
            }
            return true;
        }
    }

    private sealed partial class DialogScan
    {
        /// <summary>
        /// Collects every child window with its text; the text of static controls becomes the
        /// message, one line each.
        /// </summary>
        public bool OnChildWindow(nint window, nint parameter)
        {
            string text = GetWindowTextOf(window);
            this.childWindows.Add(Tuple.Create(window, text));
            if (!string.IsNullOrEmpty(text) && GetClassNameOf(window) == "Static")
            {
                this.message = this.message == null ? text : this.message + Environment.NewLine + text;
            }
            return true;
        }
    }

    private sealed partial class ActiveWindowSearch
    {
        /// <summary>
        /// Takes the first visible top-level window with a title, the front one in Z order.
        /// </summary>
        public bool OnWindow(nint window, nint parameter)
        {
            if (IsWindowVisible(window) && GetWindowTextOf(window).Length > 0)
            {
                this.windowHandle = window;
                return false;
            }
            return true;
        }
    }

    private sealed partial class ProcessWindowSearch
    {
        /// <summary>
        /// Takes the first visible dialog that belongs to the process.
        /// </summary>
        public bool OnWindow(nint window, nint parameter)
        {
            GetWindowThreadProcessId(window, out uint windowProcessId);
            if (windowProcessId == this.processId && IsVisibleDialog(window))
            {
                this.foundWindow = window;
                return false;
            }
            return true;
        }
    }
}
