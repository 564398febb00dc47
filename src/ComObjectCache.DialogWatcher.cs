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
        /// <summary>
        /// Set by the creator of the watcher; Poll itself reads only processId, Results and
        /// isRunning.
        /// </summary>
        public object target;

        public Microsoft.Vbe.Interop.VBE Vbe;

        public uint processId;

        public ConcurrentQueue<AlertInfo> Results;

        /// <summary>
        /// Cleared from another thread; volatile makes each loop turn read the current value, so
        /// clearing it ends Poll after the current pass and its sleep.
        /// </summary>
        public volatile bool isRunning;

        /// <summary>
        /// UTC ticks, stamped after every pass even when the search threw, so a reader can tell the
        /// thread is still looping.
        /// </summary>
        public long lastPollTicks;

        public void Poll()
        {
            while (this.isRunning)
            {
                // Any exception from one search is swallowed so that a single failed pass never
                // ends the thread; the next pass comes 100 ms later.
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
                // With a 100 ms pause, clearing isRunning stops the thread within about one search
                // plus 100 ms.
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Call sites of RunMacro, created on first use.
    /// </summary>
    private static class BinderSiteCache
    {
        /// <summary>
        /// Each field holds one dynamic call site. Reusing a site keeps the binding it cached, so
        /// the runtime binder does its work once per receiver type instead of on every call.
        /// </summary>
        public static CallSite<Func<CallSite, object, object, object>> InstanceEqualsSite;
        public static CallSite<Func<CallSite, object, bool>> InstanceIsTrueSite;
        public static CallSite<Func<CallSite, object, object>> GetFirstSettingSite;
        public static CallSite<Func<CallSite, object, bool>> FirstSettingToBoolSite;
        public static CallSite<Func<CallSite, object, object>> GetSecondSettingSite;
        public static CallSite<Func<CallSite, object, bool>> SecondSettingToBoolSite;
        public static CallSite<Func<CallSite, object, bool, object>> SwitchOffFirstSettingSite;
        public static CallSite<Func<CallSite, object, bool, object>> SwitchOffSecondSettingSite;
        public static CallSite<Func<CallSite, object, object>> GetWorkbooksSite;
        public static CallSite<Func<CallSite, object, IEnumerable>> WorkbooksToEnumerableSite;
        public static CallSite<Func<CallSite, object, object, object>> WorkbookNotEqualsSite;
        public static CallSite<Func<CallSite, object, bool>> WorkbookIsTrueSite;
        public static CallSite<Func<CallSite, object, object>> GetWorkbookNameSite;
        public static CallSite<Func<CallSite, object, object>> GetWatchTargetSite;
        public static CallSite<Func<CallSite, object, object>> GetVbeSite;
        public static CallSite<Func<CallSite, object, Microsoft.Vbe.Interop.VBE>> ToVbeSite;
        public static CallSite<Func<CallSite, object, object>> GetWindowHandleSite;
        public static CallSite<Func<CallSite, object, int>> WindowHandleToIntSite;
        public static CallSite<Action<CallSite, object, string, string>> PreRunSite;
        public static CallSite<Action<CallSite, Type, object, Microsoft.Vbe.Interop.VBE>> HandleOpenDialogSite;
        public static CallSite<Action<CallSite, object, string, object[]>> RunWithArgumentsSite;
        public static CallSite<Action<CallSite, object, string>> RunSite;
        public static CallSite<Action<CallSite, object, string, string>> LogAlertSite;
        public static CallSite<Action<CallSite, object, string>> PostRunSite;
        public static CallSite<Func<CallSite, object, bool, object>> RestoreFirstSettingSite;
        public static CallSite<Func<CallSite, object, bool, object>> RestoreSecondSettingSite;
    }
}
