/*
 * Tracks a day-limited allowance counted from a start date, plus named integer counters.
 * GetRemainingDays counts whole days from startDate against allowedDays using TimeSource's clock.
 * It reports 0 when that clock reads earlier than the start date or earlier than the last seen
 * date. UpdateLastSeen records the last seen date used in that second check.
 */
using System;
using System.Collections.Generic;

internal sealed class UsageTracker
{
    internal Dictionary<string, LicenseEntry> entries;

    internal int allowedDays;

    internal DateTime startDate;

    internal DateTime lastSeenDate;

    internal Dictionary<string, int> counters;

    public UsageTracker(Dictionary<string, LicenseEntry> licenseEntries, int days, DateTime start)
    {
        entries = licenseEntries;
        allowedDays = days;
        startDate = start;
        lastSeenDate = start;
        counters = new Dictionary<string, int>();
    }

    /// <summary>
    /// Ignores default(DateTime) and any date up to 2000-01-01. It does not compare with the
    /// current value, so it can move lastSeenDate backwards.
    /// </summary>
    internal void UpdateLastSeen(DateTime date)
    {
        if (date != default(DateTime) && date > new DateTime(2000, 1, 1))
        {
            lastSeenDate = date;
        }
    }

    /// <summary>
    /// Overwrites keys that already exist and keeps keys that are absent from values. A null
    /// dictionary is ignored.
    /// </summary>
    internal void MergeCounters(Dictionary<string, int> values)
    {
        if (values != null)
        {
            foreach (KeyValuePair<string, int> pair in values)
            {
                counters[pair.Key] = pair.Value;
            }
        }
    }

    internal Dictionary<string, int> CloneCounters()
    {
        return new Dictionary<string, int>(counters);
    }

    /// <summary>
    /// A key that has never been set reads as 0.
    /// </summary>
    internal int GetCounter(string key)
    {
        if (!counters.ContainsKey(key))
        {
            return 0;
        }
        return counters[key];
    }

    internal void IncrementCounter(string key)
    {
        if (!counters.ContainsKey(key))
        {
            counters[key] = 0;
        }
        counters[key]++;
    }

    internal int GetRemainingDays()
    {
        DateTime today = TimeSource.GetTime().Date;
        DateTime start = startDate.Date;
        if (today < start)
        {
            VolumeInfo.jgs(RuntimeProbe.zc(720528857));
            return 0;
        }
        if (today < lastSeenDate.Date)
        {
            VolumeInfo.jgs(RuntimeProbe.zc(720528690));
            return 0;
        }
        TimeSpan elapsed = today - start;
        // Both dates are truncated to whole days, so TotalDays is a whole number. For example,
        // with start day D, today D+10 and allowedDays 30, 20 days remain; past the limit the
        // result is clamped to 0.
        int remaining = allowedDays - (int)elapsed.TotalDays;
        return Math.Max(0, remaining);
    }

    internal bool IsValid()
    {
        return GetRemainingDays() <= 0;
    }
}
