using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal sealed partial class CallSiteHost
{
    /// <summary>
    /// A host application and the document it was found for.
    /// </summary>
    internal sealed class HostContext
    {
        public HostContext(object primary, object secondary, string name, string label)
        {
            this.Primary = primary;
            this.Secondary = secondary;
            this.Name = name;
            this.Label = label;
        }

        /// <summary>The application object.</summary>
        public object Primary { get; }

        /// <summary>The document.</summary>
        public object Secondary { get; }

        public string Name { get; }

        /// <summary>Where the application was found (active instance or running object).</summary>
        public string Label { get; }

        public bool IsPresent()
        {
            return this.Primary != null;
        }
    }

    /// <summary>
    /// Same job as FindByPath; the name SyncService calls.
    /// </summary>
    internal static object FindDocument(string path)
    {
        return FindByPath(path);
    }

    /// <summary>
    /// Same job as FindByPath; the name VbaModuleManager calls.
    /// </summary>
    internal static object GetObject(string path)
    {
        return FindByPath(path);
    }

    /// <summary>
    /// The context of the running application whose window is the given handle, with its active
    /// document; null when none matches.
    /// </summary>
    internal static HostContext FindByWindowHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            foreach (Tuple<object, string> entry in GetRunningObjects())
            {
                try
                {
                    object candidate = entry.Item1;
                    int window = (int)(dynamic)ReadLateBoundMember(candidate, RuntimeProbe.zc(720586298));
                    if (window == 0 || new IntPtr(window) != handle)
                    {
                        continue;
                    }
                    object member = null;
                    string memberName = null;
                    try
                    {
                        member = ReadLateBoundMember(candidate, RuntimeProbe.zc(720520527));
                        memberName = (member == null ? null : ReadLateBoundMember(member, RuntimeProbe.zc(720587885))) as string;
                    }
                    catch
                    {
                    }
                    return BuildHostContext(candidate, member, memberName, entry.Item2);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The active Office instance: the object registered as active in the running-object table
    /// (an item moniker "!{CLSID}"). Windows only; null when there is none or the table cannot be
    /// read.
    /// </summary>
    private static object GetActiveOfficeObject()
    {
        try
        {
            foreach (ComObjectCache.CandidateEntry entry in ComObjectCache.EnumerateRunningTable())
            {
                if (entry.Label != null && entry.Label.StartsWith("!", StringComparison.Ordinal))
                {
                    return entry.GetComObject();
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The running instances with a label each: the applications ComObjectCache keeps, then the
    /// running-object table (Windows only; elsewhere enumerating it throws).
    /// </summary>
    private static IEnumerable<Tuple<object, string>> GetRunningObjects()
    {
        foreach (ComObjectCache.CandidateEntry entry in ComObjectCache.EnumerateRunningObjects())
        {
            yield return Tuple.Create(entry.GetComObject(), entry.Label);
        }
    }

    /// <summary>
    /// The open workbook of the application whose normalized full path equals the given one, else
    /// the first which has the same file name; caption gets its Name. Null when none matches.
    /// </summary>
    private static object FindWorkbook(object app, string normalizedPath, out string caption)
    {
        caption = null;
        object found = null;
        foreach (dynamic item in ((dynamic)app).Workbooks)
        {
            try
            {
                string fullName = item.FullName as string;
                if (string.IsNullOrEmpty(fullName))
                {
                    continue;
                }
                bool samePath = PathResolver.NormalizePath(fullName) == normalizedPath;
                if (samePath || (found == null && PathResolver.HaveSameFileName(fullName, normalizedPath)))
                {
                    found = item;
                    caption = null;
                    try
                    {
                        caption = item.Name as string;
                    }
                    catch
                    {
                    }
                    if (samePath)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        return found;
    }

    /// <summary>
    /// Same job as BuildHostContext; the name the active-instance path calls.
    /// </summary>
    private static HostContext CreateHostContext(object app, object document, string name, string label)
    {
        return BuildHostContext(app, document, name, label);
    }

    /// <summary>
    /// A context for the application and document; null without an application.
    /// </summary>
    private static HostContext BuildHostContext(object app, object document, string name, string label)
    {
        if (app == null)
        {
            return null;
        }
        return new HostContext(app, document, name, label);
    }

    /// <summary>
    /// The documents open in the host application, each with its name and full path.
    /// </summary>
    internal static object ExtractEntries(HostContext host)
    {
        var documents = new List<Dictionary<string, object>>();
        foreach (object document in (IEnumerable)(dynamic)ReadLateBoundMember(host.Primary, RuntimeProbe.zc(720574476)))
        {
            documents.Add(new Dictionary<string, object>
            {
                [RuntimeProbe.zc(720596405)] = ReadLateBoundMember(document, RuntimeProbe.zc(720587885)),
                [RuntimeProbe.zc(720598969)] = ReadLateBoundMember(document, RuntimeProbe.zc(720600310))
            });
        }
        return documents;
    }

    /// <summary>
    /// The context's document (name, full path) and the application's window handle.
    /// </summary>
    internal static object DescribeWindow(HostContext host)
    {
        var result = new Dictionary<string, object>
        {
            [RuntimeProbe.zc(720596405)] = host.Name,
            [RuntimeProbe.zc(720598969)] = null,
            [RuntimeProbe.zc(720579276)] = 0
        };
        try
        {
            result[RuntimeProbe.zc(720598969)] = ReadLateBoundMember(host.Secondary, RuntimeProbe.zc(720600310));
            result[RuntimeProbe.zc(720596405)] = ReadLateBoundMember(host.Secondary, RuntimeProbe.zc(720587885));
        }
        catch
        {
        }
        try
        {
            result[RuntimeProbe.zc(720579276)] = (int)(dynamic)ReadLateBoundMember(host.Primary, RuntimeProbe.zc(720586298));
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// The value of a member of the document, else of the application; a value that is not
    /// plain data is given as its text.
    /// </summary>
    internal static object LookupMember(HostContext host, string member)
    {
        if (string.IsNullOrWhiteSpace(member)) throw new ArgumentException("Member name cannot be empty", nameof(member));

        object value;
        try
        {
            value = ReadLateBoundMember(host.Secondary, member);
        }
        catch
        {
            value = ReadLateBoundMember(host.Primary, member);
        }
        return new Dictionary<string, object>
        {
            [RuntimeProbe.zc(720580471)] = member,
            [RuntimeProbe.zc(720590695)] = value == null || value is IConvertible ? value : value.ToString()
        };
    }

    /// <summary>
    /// The text of the document's content, cut to maxLength characters when longer.
    /// </summary>
    internal static object ReadValue(HostContext host, int maxLength)
    {
        string text = (string)(dynamic)ReadLateBoundMember(ReadLateBoundMember(host.Secondary, "Content"), RuntimeProbe.zc(720587166)) ?? string.Empty;
        bool truncated = maxLength > 0 && text.Length > maxLength;
        return new Dictionary<string, object>
        {
            [RuntimeProbe.zc(720597730)] = truncated ? text.Substring(0, maxLength) : text,
            [RuntimeProbe.zc(720598074)] = truncated
        };
    }

    /// <summary>
    /// Same job as ComObjectCache.RunMacro, for the host's application and document.
    /// </summary>
    internal static object ExecuteAndReport(HostContext host, string projectPath, string macroName, List<object> arguments)
    {
        return ComObjectCache.RunMacro(new ComObjectCache.WindowInfo(host?.Primary, host?.Secondary), projectPath, macroName, arguments);
    }

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);
}
