/*
 * Tracks pause state, queued and recently written paths, and runs the polling loop that keeps a
 * watched VBA project in sync with its host. Counted pauses (BeginPause/EndPause) and timed pauses
 * (PauseFor) share pauseCount, archiveInProgress and pauseUntil under pathLock, and IsPauseActive
 * reads and expires them. Each MonitorLoop pass checks the Ctrl key, skips while paused or inside
 * an ExclusiveScope, resolves the project through VbaModuleManager, and stops after repeated
 * misses when no host process remains. Between these checks it waits out error dialogs, then runs
 * the sync steps. CheckProjectFileWrite compares the file's write time with lastModifiedTime under
 * fileLock and backs up on a newer write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using soldador;

internal sealed partial class ProjectWatcher
{
    /// <summary>
    /// Each call raises pauseCount and needs a matching EndPause; pauseUntil is set to MaxValue so
    /// the time check in IsPauseActive can never end a counted pause. Two BeginPause calls followed
    /// by one EndPause leave the count at 1, still paused.
    /// </summary>
    public void BeginPause()
    {
        object lockObject = pathLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            pauseCount++;
            archiveInProgress = true;
            pauseUntil = DateTime.MaxValue;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    public void EndPause()
    {
        object lockObject = pathLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            // Clamping at zero lets an EndPause with no matching BeginPause do no harm. Reaching
            // zero clears the flag and the time, which also cancels a timed pause that is still
            // running.
            pauseCount = Math.Max(0, pauseCount - 1);
            if (pauseCount == 0)
            {
                archiveInProgress = false;
                pauseUntil = DateTime.MinValue;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    public void PauseFor(int milliseconds)
    {
        object lockObject = pathLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            archiveInProgress = true;
            // A timed pause sets no count; it ends by itself once the clock passes this time, or
            // sooner through EndPause or ResetPause. A counted pause keeps its endless time.
            if (pauseCount == 0)
            {
                // A zero or negative milliseconds value gives a deadline at or before now, so the
                // next IsPauseActive call ends the pause at once.
                pauseUntil = DateTime.Now.AddMilliseconds(milliseconds);
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    public void SetEnabled(bool value)
    {
        enabled = value;
    }

    public bool IsEnabled()
    {
        return enabled;
    }

    /// <summary>
    /// Null or empty paths are dropped before the lock is taken; queueLock guards queuedPaths only
    /// and is separate from pathLock.
    /// </summary>
    public void QueuePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        object lockObject = queueLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            queuedPaths.Add(path);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    /// <summary>
    /// Overwrites any earlier stamp, so recording a path again restarts its five-second window in
    /// WasRecentlyRecorded.
    /// </summary>
    private void RecordPath(string path)
    {
        object lockObject = recentLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            fileTimestamps[path] = DateTime.Now;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    public bool WasRecentlyRecorded(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        object lockObject = recentLock;
        bool lockTaken = false;
        bool result = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            DateTime dateTime;
            if (fileTimestamps.TryGetValue(path, out dateTime))
            {
                // A path recorded 3 s ago returns true; one recorded 6 s ago returns false and its
                // entry is removed, so stale entries are dropped only when they are queried.
                if ((DateTime.Now - dateTime).TotalSeconds < 5.0)
                {
                    result = true;
                }
                else
                {
                    fileTimestamps.Remove(path);
                }
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
        return result;
    }

    /// <summary>
    /// Ends any pause at once but leaves pauseCount as it is, so a later EndPause still decrements
    /// it.
    /// </summary>
    public void ResetPause()
    {
        object lockObject = pathLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            archiveInProgress = false;
            pauseUntil = DateTime.MinValue;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    private bool IsPauseActive()
    {
        object lockObject = pathLock;
        bool lockTaken = false;
        bool result;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            if (!archiveInProgress)
            {
                result = false;
            }
            else
            {
                // Only a timed pause can reach its deadline here, since counted pauses hold
                // MaxValue; the flag is cleared under the same lock so later calls take the quick
                // path.
                if (DateTime.Now >= pauseUntil)
                {
                    archiveInProgress = false;
                    // Returning from inside the try still runs the finally block, so the lock is
                    // released.
                    return false;
                }
                result = true;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
        return result;
    }

    /// <summary>
    /// Reads a count from the host object by reflection and treats any nonzero value as a live
    /// host. If that read fails or yields null, it looks for processes under one of two names
    /// chosen from the current process name. An error in the fallback returns true, which keeps
    /// MonitorLoop from disconnecting.
    /// </summary>
    private bool HasHostProcess()
    {
        try
        {
            dynamic hostInfo = hostObject.GetType().InvokeMember(RuntimeProbe.zc(720586280), BindingFlags.GetProperty, null, hostObject, null);
            if (hostInfo != null)
            {
                return (int)hostInfo.GetType().InvokeMember(RuntimeProbe.zc(720586298), BindingFlags.GetProperty, null, hostInfo, null) != 0;
            }
        }
        catch
        {
        }
        try
        {
            string currentName;
            using (Process current = Process.GetCurrentProcess())
            {
                currentName = current.ProcessName;
            }
            Process[] hosts = Process.GetProcessesByName(currentName.ToUpperInvariant().Contains(RuntimeProbe.zc(720586255)) ? RuntimeProbe.zc(720586255) : RuntimeProbe.zc(720586269));
            bool found = hosts.Length != 0;
            // GetProcessesByName returns Process objects the caller must dispose; the count is
            // taken first.
            foreach (Process process in hosts)
            {
                process.Dispose();
            }
            return found;
        }
        catch
        {
            return true;
        }
    }

    private bool HasRecentActivity()
    {
        // Within five seconds of lastSeenAt the loop polls every 250 ms; otherwise it waits
        // baseDelay.
        return (DateTime.Now - lastSeenAt).TotalMilliseconds < 5000.0;
    }

    private int GetPollDelay()
    {
        if (!HasRecentActivity())
        {
            return baseDelay;
        }
        return 250;
    }

    private void UpdateKeyAndWindowState()
    {
        try
        {
            // 17 is the Win32 virtual-key code for Ctrl, and the high bit 0x8000 of
            // GetAsyncKeyState means the key is down now.
            bool ctrlDown = (GetAsyncKeyState(17) & 0x8000) != 0;
            // ctrlWasDown holds the Ctrl state from the last poll, so a refresh fires only when
            // Ctrl goes down, not on every poll while it is held.
            if (ctrlDown && !ctrlWasDown)
            {
                IntPtr hostWindow = IntPtr.Zero;
                // Any reflection failure leaves the handle at zero, so no refresh happens unless
                // the host window is known and in the foreground.
                try
                {
                    object window = hostObject.GetType().InvokeMember(RuntimeProbe.zc(720586346), BindingFlags.GetProperty, null, hostObject, null);
                    dynamic handle = window.GetType().InvokeMember(RuntimeProbe.zc(720586257), BindingFlags.GetProperty, null, window, null);
                    hostWindow = new IntPtr(handle);
                }
                catch
                {
                }
                if (hostWindow != IntPtr.Zero && GetForegroundWindow() == hostWindow)
                {
                    RefreshProject();
                }
            }
            ctrlWasDown = ctrlDown;
        }
        catch (Exception)
        {
        }
    }

    private void MonitorLoop()
    {
        Dictionary<string, string> knownCode = new Dictionary<string, string>();
        BindingFlags ownMethodFlags = BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // The delay is fixed at the start of each pass, so a change in activity takes effect on
        // the next pass.
        while (isRunning)
        {
            int delay = GetPollDelay();
            try
            {
                UpdateKeyAndWindowState();
                // Paused or scoped passes sleep without touching failureCount, so time spent
                // paused never counts toward a disconnect.
                if (IsPauseActive() || ExclusiveScope.IsInScope())
                {
                    Thread.Sleep(delay);
                    continue;
                }
                if (string.IsNullOrEmpty(projectPath))
                {
                    // With no project path there is nothing to watch, so the watcher stops and the
                    // loop ends.
                    Stop();
                    break;
                }
                // The cached manager is tried first; on a miss a fresh VbaModuleManager is built
                // once in that pass and asked again.
                dynamic project = ((moduleManager != null) ? moduleManager.FindProjectByPath(projectPath) : null);
                if (project == null)
                {
                    moduleManager = new VbaModuleManager(hostObject);
                    project = moduleManager.FindProjectByPath(projectPath);
                }
                if (project == null)
                {
                    if (ExclusiveScope.IsInScope())
                    {
                        Thread.Sleep(delay);
                        continue;
                    }
                    failureCount++;
                    // With a delay of 250, fourteen missed passes just sleep. The fifteenth checks
                    // the host: if it is alive, the count resets and the pass sleeps 500 ms;
                    // otherwise a disconnect carrying the project key is sent and the watcher
                    // stops.
                    if (failureCount < 15)
                    {
                        Thread.Sleep(delay);
                        continue;
                    }
                    if (HasHostProcess())
                    {
                        failureCount = 0;
                        Thread.Sleep(delay * 2);
                        continue;
                    }
                    failureCount = 0;
                    syncServer?.SendMessage(SyncMessage.CreateDisconnect(ComputeProjectKey()));
                    Stop();
                    break;
                }
                // Any found project resets the count, so only consecutive misses lead to a
                // disconnect.
                failureCount = 0;
                // The dialog search is Windows-only; where it fails, the pass goes on as with no
                // dialog, like the key-state check above.
                bool dialogOpen = false;
                try { dialogOpen = NativeWindowFinder.IsErrorDialogOpen(); } catch (Exception) { }
                if (dialogOpen)
                {
                    // syncPending stays set while the dialog is open, so the first pass after it
                    // closes runs TrySyncModules once before the regular steps.
                    syncPending = true;
                    NativeWindowFinder.FindDialog(0u);
                    Thread.Sleep(delay);
                    continue;
                }
                if (syncPending)
                {
                    TrySyncModules();
                    syncPending = false;
                }
                object currentProject = project;
                // The steps named by hidden ids are reached where a method of that shape exists:
                // the selection notice (SendModuleSelection) and the scan (Synchronize, the one
                // method taking a project and the code dictionary, for the active and the idle step
                // alike; the dictionary is shared across passes).
                SendModuleSelection(currentProject);
                Synchronize(currentProject, knownCode);
                // The last hidden step matches no single method here; the call fails and the pass's
                // catch runs.
                GetType().InvokeMember(RuntimeProbe.zc(720586324), ownMethodFlags, null, this, new object[] { currentProject });
            }
            catch (Exception)
            {
            }
            // Reached after both finished and failed passes, because the catch above swallows
            // every error and the loop goes on.
            Thread.Sleep(delay);
        }
    }

    /// <summary>
    /// Matches the timer callback shape; state is passed through to BackupProject unchanged.
    /// </summary>
    private void CheckProjectFileWrite(object state)
    {
        if (string.IsNullOrEmpty(projectPath) || !File.Exists(projectPath))
        {
            return;
        }
        DateTime lastWriteTime;
        object lockObject = fileLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            lastWriteTime = File.GetLastWriteTime(projectPath);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
        // Only a strictly newer write time goes on; an equal time means the file is unchanged
        // since the last backup.
        if (lastWriteTime <= lastModifiedTime)
        {
            return;
        }
        lockObject = fileLock;
        lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            // lastModifiedTime is updated before the backup, so a later tick sees this write as
            // already handled.
            lastModifiedTime = lastWriteTime;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
        // The handler named by a hidden id is BackupProject, the method of that shape; the timer's
        // null state makes it back up this watcher's own project.
        BackupProject(state as string);
    }
}
