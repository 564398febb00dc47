using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// Watches for alert dialogs of the application's process while a macro runs, and queues each
    /// one it finds (its buttons are pressed by NativeWindowFinder). Poll runs on its own thread
    /// until isRunning is cleared.
    /// </summary>
    private sealed class DialogWatcher
    {
        public object target;

        public Microsoft.Vbe.Interop.VBE Vbe;

        public uint processId;

        public ConcurrentQueue<AlertInfo> Results;

        public volatile bool isRunning;

        public long lastPollTicks;

        public void Poll()
        {
            while (this.isRunning)
            {
                try
                {
                    AlertInfo alert = NativeWindowFinder.FindDialog(this.processId);
                    if (alert != null)
                    {
                        this.Results.Enqueue(alert);
                    }
                }
                catch
                {
                }
                this.lastPollTicks = DateTime.UtcNow.Ticks;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Call sites of RunMacro, created on first use.
    /// </summary>
    private static class BinderSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> fiv;
        public static CallSite<Func<CallSite, object, bool>> fiw;
        public static CallSite<Func<CallSite, object, object>> fix;
        public static CallSite<Func<CallSite, object, bool>> fiy;
        public static CallSite<Func<CallSite, object, object>> fiz;
        public static CallSite<Func<CallSite, object, bool>> fja;
        public static CallSite<Func<CallSite, object, bool, object>> fjb;
        public static CallSite<Func<CallSite, object, bool, object>> fjc;
        public static CallSite<Func<CallSite, object, object>> fjg;
        public static CallSite<Func<CallSite, object, IEnumerable>> fjh;
        public static CallSite<Func<CallSite, object, object, object>> fji;
        public static CallSite<Func<CallSite, object, bool>> fjj;
        public static CallSite<Func<CallSite, object, object>> fjk;
        public static CallSite<Func<CallSite, object, object>> fjl;
        public static CallSite<Func<CallSite, object, object>> fjo;
        public static CallSite<Func<CallSite, object, Microsoft.Vbe.Interop.VBE>> fjp;
        public static CallSite<Func<CallSite, object, object>> fjq;
        public static CallSite<Func<CallSite, object, int>> fjr;
        public static CallSite<Action<CallSite, object, string, string>> fjs;
        public static CallSite<Action<CallSite, Type, object, Microsoft.Vbe.Interop.VBE>> fju;
        public static CallSite<Action<CallSite, object, string, object[]>> fjv;
        public static CallSite<Action<CallSite, object, string>> fjw;
        public static CallSite<Action<CallSite, object, string, string>> fjx;
        public static CallSite<Action<CallSite, object, string>> fjy;
        public static CallSite<Func<CallSite, object, bool, object>> fjz;
        public static CallSite<Func<CallSite, object, bool, object>> fka;
    }
}
