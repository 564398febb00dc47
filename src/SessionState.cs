using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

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

    public static object ValueOne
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
            Logger.gjp(RuntimeProbe.zc(720618836) + ex.Message);
        }
    }

    private static class BinderSites
    {
        public static CallSite<Func<CallSite, object, object, object>> NotEqualSite;

        public static CallSite<Func<CallSite, object, bool>> IsTrueSite;

        public static CallSite<Action<CallSite, Type, object>> ReleaseSite;
    }
}
