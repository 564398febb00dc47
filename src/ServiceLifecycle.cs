using System;
using System.Diagnostics;

/// <summary>
/// Marks the start and the end of a service run in the log, with the process id and how long the
/// run lasted.
/// </summary>
internal static class ServiceLifecycle
{
    private static DateTime startedAt;

    public static void Begin()
    {
        ServiceLifecycle.startedAt = DateTime.UtcNow;
        Logger.Info(string.Format("service starting (process {0})", Process.GetCurrentProcess().Id));
    }

    public static void End()
    {
        Logger.Info(string.Format("service ended after {0:0.0} s", (DateTime.UtcNow - ServiceLifecycle.startedAt).TotalSeconds));
    }
}
