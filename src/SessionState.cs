/*
 * Holds process-wide session state in static fields: a task runner, a pipe server, the workbook
 * session, the active project, its id and document path, and several untyped service objects, each
 * with a plain getter and setter that neither checks nor locks. Values persist until overwritten,
 * so callers set them once and read the same instances from anywhere. VBE objects are also
 * resolved by connection id through the OLE running object table and cached per id.
 * CleanupResources releases the active project through a runtime-bound call and then evicts the
 * document's cache entry.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

internal static class SessionState
{
    private static StaTaskRunner context;
    private static PipeServer pipeServer;
    private static object vbe;
    private static object syncServer;
    private static object mcpServer;
    private static object moduleManager;
    private static object syncService;
    private static WorkbookSession engine;
    private static object activeProject;
    private static string projectId;
    private static string documentPath;
    /// <summary>
    /// Maps connection ids to VBE objects and is filled by GetConnection; it is the only field
    /// guarded by a lock, and nothing here removes entries.
    /// </summary>
    private static readonly Dictionary<int, object> connections = new Dictionary<int, object>();

    public static StaTaskRunner GetContext()
    {
        return SessionState.context;
    }

    public static void SetContext(StaTaskRunner value)
    {
        SessionState.context = value;
    }

    public static PipeServer GetPipeServer()
    {
        return SessionState.pipeServer;
    }

    public static void SetPipeServer(PipeServer value)
    {
        SessionState.pipeServer = value;
    }

    /// <summary>
    /// Typed dynamic, so member access on the returned value is bound at run time, while the stored
    /// field stays a plain object.
    /// </summary>
    public static dynamic Vbe
    {
        get
        {
            return SessionState.vbe;
        }
        set
        {
            SessionState.vbe = value;
        }
    }

    public static object GetSyncServer()
    {
        return SessionState.syncServer;
    }

    public static void SetSyncServer(object value)
    {
        SessionState.syncServer = value;
    }

    public static object GetMcpServer()
    {
        return SessionState.mcpServer;
    }

    public static void SetMcpServer(object value)
    {
        SessionState.mcpServer = value;
    }

    public static object GetModuleManager()
    {
        return SessionState.moduleManager;
    }

    public static void SetModuleManager(object value)
    {
        SessionState.moduleManager = value;
    }

    public static object GetSyncService()
    {
        return SessionState.syncService;
    }

    public static void SetSyncService(object value)
    {
        SessionState.syncService = value;
    }

    public static WorkbookSession GetEngine()
    {
        return SessionState.engine;
    }

    public static void SetEngine(WorkbookSession value)
    {
        SessionState.engine = value;
    }

    public static object ActiveProject
    {
        get
        {
            return SessionState.activeProject;
        }
        set
        {
            SessionState.activeProject = value;
        }
    }

    public static string GetProjectId()
    {
        return SessionState.projectId;
    }

    public static void SetProjectId(string value)
    {
        SessionState.projectId = value;
    }

    public static string GetDocumentPath()
    {
        return SessionState.documentPath;
    }

    public static void SetDocumentPath(string value)
    {
        SessionState.documentPath = value;
    }

    /// <summary>
    /// The VBE object for a connection id: the one already held for it, else the running-object
    /// table entry whose display name ends with the id (the character before it not a digit),
    /// which is then held. Null when there is none.
    /// </summary>
    public static object GetConnection(int connectionId)
    {
        object connection;
        lock (SessionState.connections)
        {
            // A cached entry is returned as is, with no check that the object is still live in the
            // running object table.
            if (SessionState.connections.TryGetValue(connectionId, out connection))
            {
                return connection;
            }
        }

        // The table search runs outside the lock, so two threads asking for the same new id can
        // both search; the later assignment simply replaces the earlier entry. The invariant
        // culture keeps the suffix as plain digits, e.g. 12 becomes "12".
        connection = SessionState.FindRunningObject(connectionId.ToString(CultureInfo.InvariantCulture));
        // A miss is not cached, so every later call for that id searches the table again.
        if (connection != null)
        {
            lock (SessionState.connections)
            {
                SessionState.connections[connectionId] = connection;
            }
        }

        return connection;
    }

    /// <summary>
    /// Scans the running object table and returns the first object whose moniker display name ends
    /// with the suffix, or null when the table or bind context cannot be obtained or nothing
    /// matches.
    /// </summary>
    private static object FindRunningObject(string suffix)
    {
        IRunningObjectTable table;
        IBindCtx bindContext;
        // Both OLE calls return an HRESULT, and any nonzero value ends the search with null.
        if (SessionState.GetRunningObjectTable(0, out table) != 0 || SessionState.CreateBindCtx(0, out bindContext) != 0)
        {
            return null;
        }

        IEnumMoniker monikers;
        table.EnumRunning(out monikers);
        var batch = new IMoniker[1];
        // Monikers are fetched one at a time into a one-element array; Next returns zero only when
        // it filled the slot, so the loop stops at the end of the enumeration.
        while (monikers.Next(1, batch, IntPtr.Zero) == 0)
        {
            string displayName;
            batch[0].GetDisplayName(bindContext, null, out displayName);
            // The name must be longer than the suffix so that a character precedes it, and that
            // character must not be a digit: with suffix "12", a name ending "x12" matches but one
            // ending "112" does not, so id 12 never matches id 112.
            if (displayName != null && displayName.Length > suffix.Length && displayName.EndsWith(suffix, StringComparison.Ordinal) && !char.IsDigit(displayName[displayName.Length - suffix.Length - 1]))
            {
                object value;
                // If the object cannot be fetched, the scan moves on to the next moniker.
                if (table.GetObject(batch[0], out value) == 0)
                {
                    return value;
                }
            }
        }

        return null;
    }

    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx bindContext);

    /// <summary>
    /// Releases the COM object held in ActiveProject, then evicts the document's entry from
    /// ComObjectCache; any failure is logged and never thrown to the caller.
    /// </summary>
    public static void CleanupResources()
    {
        try
        {
            // The document path is read first so the cache key is captured before any release step
            // runs.
            string documentPath = SessionState.GetDocumentPath();
            // Dynamic call sites are created lazily once and reused, since ActiveProject is typed
            // object and its comparison is bound at run time.
            if (SessionState.BinderSites.IsTrueSite == null)
            {
                SessionState.BinderSites.IsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(SessionState), new CSharpArgumentInfo[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
            }
            // The IsTrue delegate and site are captured before the NotEqual site is created, then
            // used to turn the object result of the dynamic != into a bool.
            Func<CallSite, object, bool> isTrue = SessionState.BinderSites.IsTrueSite.Target;
            CallSite<Func<CallSite, object, bool>> isTrueSite = SessionState.BinderSites.IsTrueSite;
            if (SessionState.BinderSites.NotEqualSite == null)
            {
                SessionState.BinderSites.NotEqualSite = CallSite<Func<CallSite, object, object, object>>.Create(Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(SessionState), new CSharpArgumentInfo[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
                }));
            }
            // Tests ActiveProject against null through the runtime binder; only a non-null value
            // is released.
            if (isTrue(isTrueSite, SessionState.BinderSites.NotEqualSite.Target(SessionState.BinderSites.NotEqualSite, SessionState.ActiveProject, null)))
            {
                // A failing release call is swallowed and ActiveProject is still cleared
                // afterwards, so a later cleanup does not release the same object again.
                try
                {
                    if (SessionState.BinderSites.ReleaseSite == null)
                    {
                        // Binds a static member call on Marshal with ActiveProject as its argument;
                        // the result is discarded.
                        SessionState.BinderSites.ReleaseSite = CallSite<Action<CallSite, Type, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598321), null, typeof(SessionState), new CSharpArgumentInfo[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }));
                    }
                    // The Marshal type is passed as the static receiver and ActiveProject as the
                    // single argument; the member name comes from RuntimeProbe.zc.
                    SessionState.BinderSites.ReleaseSite.Target(SessionState.BinderSites.ReleaseSite, typeof(Marshal), SessionState.ActiveProject);
                }
                catch
                {
                }
                SessionState.ActiveProject = null;
            }
            // Null or empty paths skip the cache eviction, and an eviction failure is swallowed.
            if (!string.IsNullOrEmpty(documentPath))
            {
                try
                {
                    ComObjectCache.RemoveByKey(documentPath);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            // The warning carries only the exception message, prefixed by a string from
            // RuntimeProbe.zc; the stack trace is not logged.
            Logger.Warn(RuntimeProbe.zc(720618836) + ex.Message);
        }
    }

    /// <summary>
    /// Lazily created call sites shared by every CleanupResources call; creation is unsynchronized,
    /// so concurrent first calls may each build a site, and the last assignment wins.
    /// </summary>
    private static class BinderSites
    {
        public static CallSite<Func<CallSite, object, object, object>> NotEqualSite;

        public static CallSite<Func<CallSite, object, bool>> IsTrueSite;

        public static CallSite<Action<CallSite, Type, object>> ReleaseSite;
    }
}
