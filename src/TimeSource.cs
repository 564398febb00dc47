using System;

/// <summary>
/// The clock UsageTracker reads: the local date and time.
/// </summary>
internal static class TimeSource
{
    public static DateTime GetTime()
    {
        return DateTime.Now;
    }
}
