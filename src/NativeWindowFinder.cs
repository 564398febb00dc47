/*
 * Locates a dialog window through user32 calls, reads its title and child window texts, and can
 * press a child whose text matches a label by sending it message 245. Each window search creates a
 * small state object and passes that object's OnWindow method to EnumWindows as the callback. The
 * object's handle field starts at IntPtr.Zero, and the search returns whatever the field holds
 * afterwards. FindDialog tries several window sources in a fixed order, and each scan carries its
 * own ordered list of button labels. When no window is found, FindDialog falls back to the lookups
 * registered through RegisterProbe, which are held in a static list guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal static partial class NativeWindowFinder
{
    /// <summary>
    /// This is the callback shape that EnumWindows and EnumChildWindows call once per window. A
    /// callback that returns false stops the enumeration early. nint and IntPtr are the same type,
    /// so these handles pass straight to the IntPtr-typed imports.
    /// </summary>
    private delegate bool WindowEnumProc(nint windowHandle, nint parameter);

    private sealed partial class ProcessWindowSearch
    {
        public uint processId;

        public nint foundWindow;
    }

    private sealed partial class OwnerWindowSearch
    {
        public nint windowHandle;
    }

    private sealed partial class DialogScan
    {
        public string message;

        /// <summary>
        /// ScanAndClick creates this list empty before EnumChildWindows runs and searches it
        /// afterwards. Each Item2 must be non-null, or Contains throws.
        /// </summary>
        public List<Tuple<nint, string>> childWindows;
    }

    private sealed partial class TopWindowSearch
    {
        public nint windowHandle;
    }

    private sealed partial class ActiveWindowSearch
    {
        public nint windowHandle;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetClassName")]
    private static extern int GetClassName(IntPtr windowHandle, StringBuilder buffer, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetWindowText")]
    private static extern int GetWindowText(IntPtr windowHandle, StringBuilder buffer, int maxCount);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(WindowEnumProc callback, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
    private static extern bool EnumChildWindows(IntPtr parentHandle, WindowEnumProc callback, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr windowHandle, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr windowHandle);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

    private static readonly string[] dialogMarkers = new string[9]
    {
        RuntimeProbe.zc(720574646), RuntimeProbe.zc(720521778), RuntimeProbe.zc(720574620), RuntimeProbe.zc(720521745), RuntimeProbe.zc(720521845), RuntimeProbe.zc(720521822), RuntimeProbe.zc(720520632), RuntimeProbe.zc(720520587), RuntimeProbe.zc(720574683)
    };

    /// <summary>
    /// RegisterProbe and QueryProbes both lock on the list itself before touching it.
    /// </summary>
    private static readonly List<IComponentLookup> componentLookups = new List<IComponentLookup>();

    /// <summary>
    /// A null lookup is ignored. Adding the same lookup twice keeps it twice, so it is asked twice.
    /// QueryProbes asks the lookups in the order they were registered.
    /// </summary>
    public static void RegisterProbe(IComponentLookup lookup)
    {
        if (lookup != null)
        {
            lock (componentLookups)
            {
                componentLookups.Add(lookup);
            }
        }
    }

    private static IntPtr FindTopWindow()
    {
        TopWindowSearch search = new TopWindowSearch
        {
            windowHandle = IntPtr.Zero
        };
        EnumWindows(search.OnWindow, IntPtr.Zero);
        return search.windowHandle;
    }

    /// <summary>
    /// Returns the first hit among four sources, in this order: the top window scanned with the
    /// 18-label list, an owned window scanned with the 14-label list, a window of processId (tried
    /// only when processId is nonzero), and finally the registered lookups. A found window always
    /// yields an AlertInfo, even when no button matched. Null comes back only when every source
    /// finds nothing.
    /// </summary>
    public static AlertInfo FindDialog(uint processId)
    {
        IntPtr topWindow = FindTopWindow();
        if (topWindow != IntPtr.Zero)
        {
            return ScanTopWindow(topWindow);
        }
        IntPtr ownedWindow = FindOwnedWindow();
        if (ownedWindow != IntPtr.Zero)
        {
            return ScanDialog(ownedWindow);
        }
        if (processId != 0)
        {
            IntPtr processWindow = FindProcessWindow(processId);
            if (processWindow != IntPtr.Zero)
            {
                return ScanDialog(processWindow);
            }
        }
        return QueryProbes();
    }

    /// <summary>
    /// Works like FindDialog but passes null labels, so the window is only read and nothing is
    /// clicked. It has no process or lookup fallback and returns null when neither window is found.
    /// </summary>
    public static AlertInfo FindDialogInfo()
    {
        IntPtr topWindow = FindTopWindow();
        if (topWindow == IntPtr.Zero)
        {
            IntPtr ownedWindow = FindOwnedWindow();
            if (ownedWindow == IntPtr.Zero)
            {
                return null;
            }
            return ScanAndClick(ownedWindow, null);
        }
        return ScanAndClick(topWindow, null);
    }

    private static IntPtr FindOwnedWindow()
    {
        OwnerWindowSearch search = new OwnerWindowSearch
        {
            windowHandle = IntPtr.Zero
        };
        EnumWindows(search.OnWindow, IntPtr.Zero);
        return search.windowHandle;
    }

    private static AlertInfo ScanDialog(IntPtr window)
    {
        // Order matters. ScanAndClick tries these labels from first to last and clicks the first
        // child whose text contains the current label, so an earlier label wins when several
        // buttons match.
        string[] buttonLabels = new string[14]
        {
            RuntimeProbe.zc(720627346), RuntimeProbe.zc(720520602), RuntimeProbe.zc(720520685), RuntimeProbe.zc(720520676), RuntimeProbe.zc(720520702), RuntimeProbe.zc(720523728), RuntimeProbe.zc(720520691), RuntimeProbe.zc(720524112), RuntimeProbe.zc(720520644), RuntimeProbe.zc(720520671),
            RuntimeProbe.zc(720627447), RuntimeProbe.zc(720586831), RuntimeProbe.zc(720520662), RuntimeProbe.zc(720612999)
        };
        return ScanAndClick(window, buttonLabels);
    }

    /// <summary>
    /// Each lookup is asked with IntPtr.Zero while the lock is held. An exception from one lookup
    /// is swallowed and the next lookup is tried.
    /// </summary>
    private static AlertInfo QueryProbes()
    {
        lock (componentLookups)
        {
            foreach (IComponentLookup lookup in componentLookups)
            {
                try
                {
                    if (lookup.TryFindComponent(IntPtr.Zero, out AlertInfo found))
                    {
                        return found;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        return null;
    }

    private static AlertInfo ScanTopWindow(IntPtr window)
    {
        // Holds every label of ScanDialog's list plus four more, in a different order, so the top
        // window prefers a different button when several match.
        string[] buttonLabels = new string[18]
        {
            RuntimeProbe.zc(720520702), RuntimeProbe.zc(720523728), RuntimeProbe.zc(720520691), RuntimeProbe.zc(720524112), RuntimeProbe.zc(720520685), RuntimeProbe.zc(720520676), RuntimeProbe.zc(720627346), RuntimeProbe.zc(720520602), RuntimeProbe.zc(720520491), RuntimeProbe.zc(720520508),
            RuntimeProbe.zc(720627333), RuntimeProbe.zc(720520461), RuntimeProbe.zc(720627447), RuntimeProbe.zc(720586831), RuntimeProbe.zc(720520644), RuntimeProbe.zc(720520671), RuntimeProbe.zc(720520662), RuntimeProbe.zc(720612999)
        };
        return ScanAndClick(window, buttonLabels);
    }

    /// <summary>
    /// The title and child texts are read first, and only then is a label matched. Matching is
    /// ordinal and case-sensitive, and each label in turn is checked against the children. Label
    /// order therefore outranks child order: with labels [A, B] and children "B" then "A", the
    /// child "A" is clicked. ClickedButton is null when nothing matched or when buttonLabels was
    /// null or empty. DetectedAt is local time.
    /// </summary>
    private static AlertInfo ScanAndClick(IntPtr window, string[] buttonLabels)
    {
        DialogScan scan = new DialogScan();
        StringBuilder titleBuilder = new StringBuilder(256);
        // GetWindowText counts the terminating null in maxCount, so at most 255 characters of the
        // title are kept.
        GetWindowText(window, titleBuilder, titleBuilder.Capacity);
        string title = titleBuilder.ToString().Trim();
        scan.message = null;
        IntPtr buttonHandle = IntPtr.Zero;
        string buttonText = null;
        scan.childWindows = new List<Tuple<IntPtr, string>>();
        EnumChildWindows(window, new WindowEnumProc(scan.OnChildWindow), IntPtr.Zero);
        if (buttonLabels != null && buttonLabels.Length != 0)
        {
            foreach (string label in buttonLabels)
            {
                foreach (Tuple<IntPtr, string> item in scan.childWindows)
                {
                    if (item.Item2.Contains(label))
                    {
                        buttonHandle = item.Item1;
                        buttonText = item.Item2;
                        // This break leaves only the inner loop. The check below ends the outer
                        // loop once a handle has been found.
                        break;
                    }
                }
                if (buttonHandle != IntPtr.Zero)
                {
                    break;
                }
            }
            if (buttonHandle != IntPtr.Zero)
            {
                // SendMessage is synchronous and returns only after the child window has handled
                // the message.
                SendMessage(buttonHandle, 245u, IntPtr.Zero, IntPtr.Zero);
            }
        }
        return new AlertInfo
        {
            Title = title,
            Message = scan.message ?? string.Empty,
            ClickedButton = buttonText,
            DetectedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Looks only at the window that FindActiveWindow settles on. It tests that window's title for
    /// three fixed substrings, ordinal and case-sensitive. No window, or a blank title, gives
    /// false.
    /// </summary>
    public static bool IsErrorDialogOpen()
    {
        if (!TryGetActiveWindowText(out var windowText) || string.IsNullOrWhiteSpace(windowText))
        {
            return false;
        }
        return windowText.Contains(RuntimeProbe.zc(720520449)) || windowText.Contains(RuntimeProbe.zc(720520470)) || windowText.Contains(RuntimeProbe.zc(720520548));
    }

    /// <summary>
    /// Looks up the command bar button with id 2511 in the VBE's command bars and runs it only if
    /// it is enabled. A null vbe, a missing or disabled control, and any exception all return
    /// false.
    /// </summary>
    public static bool ExecuteVbeCommand(Microsoft.Vbe.Interop.VBE vbe)
    {
        if (vbe == null)
        {
            return false;
        }
        try
        {
            Microsoft.Office.Core._CommandBars commandBars = vbe.CommandBars;
            Microsoft.Office.Core.CommandBarControl control = commandBars.FindControl(Microsoft.Office.Core.MsoControlType.msoControlButton, 2511);
            if (control != null && control.Enabled)
            {
                control.Execute();
                return true;
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// Returns true whenever a window was found, even if its title is empty. windowText is null
    /// only when false is returned.
    /// </summary>
    public static bool TryGetActiveWindowText(out string windowText)
    {
        windowText = null;
        IntPtr window = FindActiveWindow();
        if (window == IntPtr.Zero)
        {
            return false;
        }
        windowText = GetWindowTextOf(window);
        return true;
    }

    private static IntPtr FindActiveWindow()
    {
        ActiveWindowSearch search = new ActiveWindowSearch
        {
            windowHandle = IntPtr.Zero
        };
        EnumWindows(search.OnWindow, IntPtr.Zero);
        return search.windowHandle;
    }

    private static string GetWindowTextOf(IntPtr window)
    {
        StringBuilder builder = new StringBuilder(256);
        GetWindowText(window, builder, builder.Capacity);
        return builder.ToString().Trim();
    }

    private static IntPtr FindProcessWindow(uint processId)
    {
        ProcessWindowSearch search = new ProcessWindowSearch
        {
            processId = processId,
            foundWindow = IntPtr.Zero
        };
        EnumWindows(search.OnWindow, IntPtr.Zero);
        return search.foundWindow;
    }

    /// <summary>
    /// Returns 0 for IntPtr.Zero without calling Win32. The thread id that GetWindowThreadProcessId
    /// returns is discarded.
    /// </summary>
    public static uint GetProcessIdOf(IntPtr window)
    {
        if (window == IntPtr.Zero)
        {
            return 0u;
        }
        GetWindowThreadProcessId(window, out var processId);
        return processId;
    }
}
