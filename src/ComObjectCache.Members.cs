using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// The workbook entries the program keeps, keyed by normalized workbook path. Lookups answer
    /// from here first and only then search the running-object table (Windows only).
    /// </summary>
    private static readonly Dictionary<string, WindowInfo> entries = new Dictionary<string, WindowInfo>();

    private static readonly object entriesLock = new object();

    /// <summary>
    /// An application instance and one of its workbooks, as found running.
    /// </summary>
    internal sealed class WindowInfo
    {
        public WindowInfo(object instance, object source)
        {
            this.Instance = instance;
            this.Source = source;
        }

        /// <summary>The application object.</summary>
        public dynamic Instance { get; }

        /// <summary>The workbook this entry was found for.</summary>
        public dynamic Source { get; }

        public bool HasInstance()
        {
            return (object)this.Instance != null;
        }

        /// <summary>
        /// The process behind the application's window handle; 0 when it cannot be read.
        /// </summary>
        public int GetProcessId()
        {
            try
            {
                return (int)NativeWindowFinder.GetProcessIdOf(ReadHandle((object)this.Instance));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The text of the application's window; null when it cannot be read.
        /// </summary>
        public string GetTitle()
        {
            try
            {
                StringBuilder builder = new StringBuilder(256);
                GetWindowText(ReadHandle((object)this.Instance), builder, builder.Capacity);
                return builder.ToString().Trim();
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// One running object: its label (the key of a kept entry, or the moniker's display name) and
    /// the object itself.
    /// </summary>
    internal sealed class CandidateEntry
    {
        private readonly object comObject;

        public CandidateEntry(object comObject, string label)
        {
            this.comObject = comObject;
            this.Label = label;
        }

        public string Label { get; }

        public object GetComObject()
        {
            return this.comObject;
        }
    }

    /// <summary>
    /// A pair of values read for one entry.
    /// </summary>
    internal sealed class ResultEntry
    {
        private readonly object first;
        private readonly object second;

        public ResultEntry(object first, object second)
        {
            this.first = first;
            this.second = second;
        }

        public object First()
        {
            return this.first;
        }

        public object Second()
        {
            return this.second;
        }
    }

    /// <summary>
    /// Keeps an entry under the normalized path, replacing any earlier one.
    /// </summary>
    internal static void AddEntry(string path, WindowInfo info)
    {
        lock (entriesLock)
        {
            entries[PathResolver.NormalizePath(path)] = info;
        }
    }

    /// <summary>
    /// The entry for a workbook path: a kept one, else the workbook found open in a running
    /// instance (which is then kept). Null when none is found.
    /// </summary>
    public static WindowInfo ResolveFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        string key = PathResolver.NormalizePath(path);
        lock (entriesLock)
        {
            if (entries.TryGetValue(key, out WindowInfo kept) && kept.HasInstance())
            {
                return kept;
            }
        }
        try
        {
            foreach (CandidateEntry candidate in EnumerateRunningTable())
            {
                try
                {
                    dynamic app = candidate.GetComObject();
                    foreach (dynamic workbook in app.Workbooks)
                    {
                        if (PathResolver.NormalizePath(PathResolver.GetFullName(workbook)) == key)
                        {
                            WindowInfo found = new WindowInfo(app, workbook);
                            AddEntry(key, found);
                            return found;
                        }
                    }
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
    /// The entry whose application window is the given handle, or whose application runs in the
    /// same process as that window. Null when none is found.
    /// </summary>
    public static WindowInfo FromHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        foreach (WindowInfo kept in KeptEntries())
        {
            if (IsSameWindow((object)kept.Instance, handle))
            {
                return kept;
            }
        }
        try
        {
            foreach (CandidateEntry candidate in EnumerateRunningTable())
            {
                try
                {
                    object app = candidate.GetComObject();
                    if (IsSameWindow(app, handle))
                    {
                        return KeepActive(app);
                    }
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
    /// The first kept entry that still has its application, else the first running instance with
    /// an active workbook. Null when there is none.
    /// </summary>
    public static WindowInfo FindFirstValidEntry()
    {
        foreach (WindowInfo kept in KeptEntries())
        {
            if (kept.HasInstance())
            {
                return kept;
            }
        }
        try
        {
            foreach (CandidateEntry candidate in EnumerateRunningTable())
            {
                try
                {
                    WindowInfo found = KeepActive(candidate.GetComObject());
                    if (found != null)
                    {
                        return found;
                    }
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
    /// Forgets the entry kept for a workbook path.
    /// </summary>
    public static void RemoveByKey(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        lock (entriesLock)
        {
            entries.Remove(PathResolver.NormalizePath(name));
        }
    }

    /// <summary>
    /// The applications of the kept entries, then the objects of the running-object table.
    /// </summary>
    public static IEnumerable<CandidateEntry> EnumerateRunningObjects()
    {
        List<KeyValuePair<string, WindowInfo>> kept;
        lock (entriesLock)
        {
            kept = new List<KeyValuePair<string, WindowInfo>>(entries);
        }
        foreach (KeyValuePair<string, WindowInfo> pair in kept)
        {
            if (pair.Value.HasInstance())
            {
                yield return new CandidateEntry(pair.Value.Instance, pair.Key);
            }
        }
        // The kept entries are offered even where the running-object table cannot be read.
        List<CandidateEntry> running = new List<CandidateEntry>();
        try
        {
            running.AddRange(EnumerateRunningTable());
        }
        catch (Exception)
        {
        }
        foreach (CandidateEntry candidate in running)
        {
            yield return candidate;
        }
    }

    /// <summary>
    /// The objects registered in the running-object table, labelled with their moniker's display
    /// name. Windows only: elsewhere ole32 is missing and this throws.
    /// </summary>
    internal static IEnumerable<CandidateEntry> EnumerateRunningTable()
    {
        IRunningObjectTable table;
        IBindCtx bindContext;
        if (GetRunningObjectTable(0, out table) != 0 || CreateBindCtx(0, out bindContext) != 0)
        {
            yield break;
        }
        IEnumMoniker monikers;
        table.EnumRunning(out monikers);
        IMoniker[] batch = new IMoniker[1];
        while (monikers.Next(1, batch, IntPtr.Zero) == 0)
        {
            string displayName = null;
            object value = null;
            try
            {
                batch[0].GetDisplayName(bindContext, null, out displayName);
                table.GetObject(batch[0], out value);
            }
            catch
            {
            }
            if (value != null)
            {
                yield return new CandidateEntry(value, displayName);
            }
        }
    }

    private static List<WindowInfo> KeptEntries()
    {
        lock (entriesLock)
        {
            return new List<WindowInfo>(entries.Values);
        }
    }

    /// <summary>
    /// Keeps an entry for the application's active workbook under that workbook's path.
    /// </summary>
    private static WindowInfo KeepActive(object app)
    {
        object workbook = GetComMember(app, RuntimeProbe.zc(720600622));
        string path = PathResolver.GetFullName(workbook);
        if (workbook == null || string.IsNullOrEmpty(path))
        {
            return null;
        }
        WindowInfo found = new WindowInfo(app, workbook);
        AddEntry(path, found);
        return found;
    }

    private static IntPtr ReadHandle(object app)
    {
        return new IntPtr(Convert.ToInt64(GetComMember(app, RuntimeProbe.zc(720586298))));
    }

    private static bool IsSameWindow(object app, IntPtr handle)
    {
        try
        {
            IntPtr appHandle = ReadHandle(app);
            if (appHandle == handle)
            {
                return true;
            }
            uint processId = NativeWindowFinder.GetProcessIdOf(handle);
            return processId != 0 && processId == NativeWindowFinder.GetProcessIdOf(appHandle);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The grid of a sheet named in the active workbook, capped by rows and cols: BuildGrid, handed
    /// an application whose active sheet is the named one.
    /// </summary>
    internal static DataTable ReadTable(WindowInfo window, string sheetName, int rows, int cols)
    {
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        IDictionary<string, object> application = new ExpandoObject();
        try
        {
            application[RuntimeProbe.zc(720600091)] = GetComItem(GetComMember(window.Instance, RuntimeProbe.zc(720600622)), RuntimeProbe.zc(720585331), sheetName);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(RuntimeProbe.zc(720601067) + ex.Message, ex);
        }
        return BuildGrid(new WindowInfo(application, null), rows, cols, false);
    }

    /// <summary>
    /// The workbooks open in the application, each with its name and full path.
    /// </summary>
    public static object ExtractRecords(WindowInfo window)
    {
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        var books = new List<Dictionary<string, object>>();
        foreach (object workbook in (IEnumerable)(dynamic)GetComMember(window.Instance, RuntimeProbe.zc(720600462)))
        {
            books.Add(new Dictionary<string, object>
            {
                [RuntimeProbe.zc(720596405)] = GetComMember(workbook, RuntimeProbe.zc(720587885)),
                [RuntimeProbe.zc(720598969)] = GetComMember(workbook, RuntimeProbe.zc(720600310))
            });
        }
        return books;
    }

    /// <summary>
    /// The entry's workbook (else the active one): its name, full path and active sheet.
    /// </summary>
    public static object ReadWorkbookInfo(WindowInfo window)
    {
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        object workbook = (object)window.Source ?? GetComMember(window.Instance, RuntimeProbe.zc(720600622));
        return new Dictionary<string, object>
        {
            [RuntimeProbe.zc(720598095)] = GetComMember(workbook, RuntimeProbe.zc(720587885)),
            [RuntimeProbe.zc(720598969)] = GetComMember(workbook, RuntimeProbe.zc(720600310)),
            [RuntimeProbe.zc(720599724)] = GetComMember(GetComMember(workbook, RuntimeProbe.zc(720600091)), RuntimeProbe.zc(720587885))
        };
    }

    /// <summary>
    /// The sheets of the entry's workbook (else the active one): name, number and used range.
    /// </summary>
    public static object ExpandRecords(WindowInfo window)
    {
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        object workbook = (object)window.Source ?? GetComMember(window.Instance, RuntimeProbe.zc(720600622));
        var sheets = new List<Dictionary<string, object>>();
        foreach (object sheet in (IEnumerable)(dynamic)GetComMember(workbook, RuntimeProbe.zc(720585331)))
        {
            sheets.Add(new Dictionary<string, object>
            {
                [RuntimeProbe.zc(720599724)] = GetComMember(sheet, RuntimeProbe.zc(720587885)),
                [RuntimeProbe.zc(720598943)] = GetComMember(sheet, RuntimeProbe.zc(720587468)),
                [RuntimeProbe.zc(720599740)] = GetComMember(GetComMember(sheet, RuntimeProbe.zc(720600165)), RuntimeProbe.zc(720591688))
            });
        }
        return sheets;
    }

    /// <summary>
    /// Where the user is: the active workbook (name, path), the active sheet (name, used range)
    /// and the selection (address, cell count). An entry that cannot be read is left out.
    /// </summary>
    public static List<ResultEntry> ReadEntries(WindowInfo window)
    {
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        var entries = new List<ResultEntry>();
        try
        {
            object workbook = GetComMember(window.Instance, RuntimeProbe.zc(720600622));
            entries.Add(new ResultEntry(GetComMember(workbook, RuntimeProbe.zc(720587885)), GetComMember(workbook, RuntimeProbe.zc(720600310))));
        }
        catch
        {
        }
        try
        {
            object sheet = GetComMember(window.Instance, RuntimeProbe.zc(720600091));
            entries.Add(new ResultEntry(GetComMember(sheet, RuntimeProbe.zc(720587885)), GetComMember(GetComMember(sheet, RuntimeProbe.zc(720600165)), RuntimeProbe.zc(720591688))));
        }
        catch
        {
        }
        try
        {
            object selection = GetComMember(window.Instance, RuntimeProbe.zc(720598517));
            entries.Add(new ResultEntry(GetComMember(selection, RuntimeProbe.zc(720591688)), GetComMember(selection, RuntimeProbe.zc(720600124))));
        }
        catch
        {
        }
        return entries;
    }

    /// <summary>
    /// The formulas of a range (default: the used range) of a sheet (default: the active one),
    /// capped at 200 rows by 100 columns; a cell that cannot be read gives null.
    /// </summary>
    public static object ReadFormulas(WindowInfo window, string sheetName, string range)
    {
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        var result = new Dictionary<string, object>();
        try
        {
            object sheet = string.IsNullOrWhiteSpace(sheetName)
                ? GetComMember(window.Instance, RuntimeProbe.zc(720600091))
                : GetComItem(GetComMember(window.Instance, RuntimeProbe.zc(720600622)), RuntimeProbe.zc(720585331), sheetName);
            object target = string.IsNullOrWhiteSpace(range)
                ? GetComMember(sheet, RuntimeProbe.zc(720600165))
                : GetComItem(sheet, RuntimeProbe.zc(720599541), range);
            int rowCount = (int)(dynamic)GetComMember(GetComMember(target, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124));
            int columnCount = (int)(dynamic)GetComMember(GetComMember(target, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124));
            int shownRows = Math.Min(rowCount, 200);
            int shownColumns = Math.Min(columnCount, 100);

            result[RuntimeProbe.zc(720599724)] = GetComMember(sheet, RuntimeProbe.zc(720587885));
            result[RuntimeProbe.zc(720599740)] = GetComMember(target, RuntimeProbe.zc(720591688));
            result[RuntimeProbe.zc(720598248)] = rowCount;
            result[RuntimeProbe.zc(720598257)] = columnCount;
            result[RuntimeProbe.zc(720598235)] = shownRows;
            result[RuntimeProbe.zc(720598056)] = shownColumns;
            result[RuntimeProbe.zc(720598074)] = rowCount > 200 || columnCount > 100;

            var rows = new List<List<object>>();
            for (int row = 1; row <= shownRows; row++)
            {
                var formulas = new List<object>();
                for (int column = 1; column <= shownColumns; column++)
                {
                    try
                    {
                        formulas.Add(GetComMember(GetComCell(target, RuntimeProbe.zc(720600156), row, column), RuntimeProbe.zc(720600999)));
                    }
                    catch
                    {
                        formulas.Add(null);
                    }
                }
                rows.Add(formulas);
            }
            result[RuntimeProbe.zc(720597569)] = rows;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(RuntimeProbe.zc(720601067) + ex.Message, ex);
        }
        return result;
    }

    /// <summary>
    /// Column number to letters: 1 gives A, 26 gives Z, 27 gives AA.
    /// </summary>
    private static string ToColumnLetters(int column)
    {
        string letters = string.Empty;
        for (; column > 0; column = (column - 1) / 26)
        {
            letters = ((char)('A' + (column - 1) % 26)).ToString() + letters;
        }
        return letters;
    }

    /// <summary>
    /// The text a macro run left in the export file; null when there is no path or no file.
    /// </summary>
    private static object ReadOutputFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            return null;
        }
        return System.IO.File.ReadAllText(path);
    }

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr windowHandle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowText")]
    private static extern int GetWindowText(IntPtr windowHandle, StringBuilder buffer, int maxCount);

    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx bindContext);
}
