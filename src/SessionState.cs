using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// Process-wide static state with no locking; callers sharing it across threads must coordinate
/// access themselves.
/// </summary>
internal static class SessionState
{
    private static StaTaskRunner context;
    private static PipeServer store;
    private static object valueOne;
    private static object slotTwo;
    private static object slotThree;
    private static object slotFour;
    private static object slotFive;
    private static WorkbookSession engine;
    private static object valueTwo;
    private static string path;
    private static string name;
    private static readonly Dictionary<int, object> connections = new Dictionary<int, object>();

    public static StaTaskRunner GetContext()
    {
        return SessionState.context;
    }

    public static void SetContext(StaTaskRunner value)
    {
        SessionState.context = value;
    }

    public static PipeServer GetStore()
    {
        return SessionState.store;
    }

    public static void SetStore(PipeServer value)
    {
        SessionState.store = value;
    }

    public static dynamic ValueOne
    {
        get
        {
            return SessionState.valueOne;
        }
        set
        {
            SessionState.valueOne = value;
        }
    }

    public static object GetSlotTwo()
    {
        return SessionState.slotTwo;
    }

    public static void SetSlotTwo(object value)
    {
        SessionState.slotTwo = value;
    }

    public static object GetSlotThree()
    {
        return SessionState.slotThree;
    }

    public static void SetSlotThree(object value)
    {
        SessionState.slotThree = value;
    }

    public static object GetSlotFour()
    {
        return SessionState.slotFour;
    }

    public static void SetSlotFour(object value)
    {
        SessionState.slotFour = value;
    }

    public static object GetSlotFive()
    {
        return SessionState.slotFive;
    }

    public static void SetSlotFive(object value)
    {
        SessionState.slotFive = value;
    }

    public static WorkbookSession GetEngine()
    {
        return SessionState.engine;
    }

    public static void SetEngine(WorkbookSession value)
    {
        SessionState.engine = value;
    }

    public static object ValueTwo
    {
        get
        {
            return SessionState.valueTwo;
        }
        set
        {
            SessionState.valueTwo = value;
        }
    }

    public static string GetPath()
    {
        return SessionState.path;
    }

    public static void SetPath(string value)
    {
        SessionState.path = value;
    }

    public static string GetName()
    {
        return SessionState.name;
    }

    public static void SetName(string value)
    {
        SessionState.name = value;
    }

    /// <summary>
    /// Returns the same value as GetName.
    /// </summary>
    public static string GetNameAlias()
    {
        return SessionState.GetName();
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
            if (SessionState.connections.TryGetValue(connectionId, out connection))
            {
                return connection;
            }
        }

        connection = SessionState.FindRunningObject(connectionId.ToString(CultureInfo.InvariantCulture));
        if (connection != null)
        {
            lock (SessionState.connections)
            {
                SessionState.connections[connectionId] = connection;
            }
        }

        return connection;
    }

    private static object FindRunningObject(string suffix)
    {
        IRunningObjectTable table;
        IBindCtx bindContext;
        if (SessionState.GetRunningObjectTable(0, out table) != 0 || SessionState.CreateBindCtx(0, out bindContext) != 0)
        {
            return null;
        }

        IEnumMoniker monikers;
        table.EnumRunning(out monikers);
        var batch = new IMoniker[1];
        while (monikers.Next(1, batch, IntPtr.Zero) == 0)
        {
            string displayName;
            batch[0].GetDisplayName(bindContext, null, out displayName);
            if (displayName != null && displayName.Length > suffix.Length && displayName.EndsWith(suffix, StringComparison.Ordinal) && !char.IsDigit(displayName[displayName.Length - suffix.Length - 1]))
            {
                object value;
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
    /// Releases the COM object held in ValueTwo, then evicts the named entry from ComObjectCache;
    /// any failure is logged and never thrown to the caller.
    /// </summary>
    public static void CleanupResources()
    {
        try
        {
            // Name is read first so the cache key is captured before any release step runs.
            string text = SessionState.GetName();
            // Dynamic call sites are created lazily once and reused, since ValueTwo is typed
            // object and its comparison is bound at run time.
            if (SessionState.BinderSites.IsTrueSite == null)
            {
                SessionState.BinderSites.IsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(SessionState), new CSharpArgumentInfo[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
            }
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
            // Tests ValueTwo against null through the runtime binder; only a non-null value is
            // released.
            if (isTrue(isTrueSite, SessionState.BinderSites.NotEqualSite.Target(SessionState.BinderSites.NotEqualSite, SessionState.ValueTwo, null)))
            {
                try
                {
                    if (SessionState.BinderSites.ReleaseSite == null)
                    {
                        // Binds a static member call on Marshal with ValueTwo as its argument; the
                        // result is discarded.
                        SessionState.BinderSites.ReleaseSite = CallSite<Action<CallSite, Type, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598321), null, typeof(SessionState), new CSharpArgumentInfo[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }));
                    }
                    SessionState.BinderSites.ReleaseSite.Target(SessionState.BinderSites.ReleaseSite, typeof(Marshal), SessionState.ValueTwo);
                }
                catch
                {
                }
                // Cleared even after a failed release, so a second cleanup never releases the same
                // object again.
                SessionState.ValueTwo = null;
            }
            // Null or empty names skip the cache eviction, and an eviction failure is swallowed.
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    ComObjectCache.RemoveByKey(text);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(RuntimeProbe.zc(720618836) + ex.Message);
        }
    }

    private static class BinderSites
    {
        public static CallSite<Func<CallSite, object, object, object>> NotEqualSite;

        public static CallSite<Func<CallSite, object, bool>> IsTrueSite;

        public static CallSite<Action<CallSite, Type, object>> ReleaseSite;
    }
}
