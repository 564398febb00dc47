using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class CallSiteHost
{
    /// <summary>
    /// Keyed by member name; entries are added on first use and never removed.
    /// </summary>
    private static readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> lateBoundReaders =
        new Dictionary<string, CallSite<Func<CallSite, object, object>>>();

    /// <summary>
    /// Returns null for a blank path, when nothing matches, or when any COM step fails; callers
    /// cannot tell these cases apart.
    /// </summary>
    internal static object FindByPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        string normalized = PathResolver.NormalizePath(path);
        try
        {
            object app = GetActiveOfficeObject();
            if (app != null)
            {
                string foundName = null;
                // The active instance is tried first; only if it yields nothing readable are all
                // running instances scanned.
                object document = FindWorkbook(app, normalized, out foundName);
                if (document != null)
                {
                    try
                    {
                        return ReadLateBoundMember(document, RuntimeProbe.zc(720600478));
                    }
                    catch
                    {
                    }
                }
            }
            // Every level has its own catch so one broken instance or item is skipped without
            // ending the scan.
            object nameMatch = null;
            foreach (Tuple<object, string> entry in GetRunningObjects())
            {
                try
                {
                    object owner = entry.Item1;
                    IEnumerable items = (dynamic)ReadLateBoundMember(owner, RuntimeProbe.zc(720574476));
                    foreach (object item in items)
                    {
                        try
                        {
                            string fullName = null;
                            try
                            {
                                fullName = ReadLateBoundMember(item, RuntimeProbe.zc(720600310)) as string;
                            }
                            catch
                            {
                            }
                            // Items with no readable name cannot be compared and are skipped.
                            if (string.IsNullOrEmpty(fullName))
                            {
                                continue;
                            }
                            // An exact normalized match or a same-file-name match both count, so a
                            // file opened from a different folder with the same name can also be
                            // returned; an exact match wins over the first same-name item.
                            if (PathResolver.NormalizePath(fullName) == normalized)
                            {
                                try
                                {
                                    return ReadLateBoundMember(item, RuntimeProbe.zc(720600478));
                                }
                                catch
                                {
                                }
                            }
                            else if (nameMatch == null && PathResolver.HaveSameFileName(fullName, normalized))
                            {
                                nameMatch = item;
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
            }
            if (nameMatch != null)
            {
                return ReadLateBoundMember(nameMatch, RuntimeProbe.zc(720600478));
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Falls back from the active instance to a scan of running instances; returns null only when
    /// no candidate yields a context or an outer failure occurs.
    /// </summary>
    internal static HostContext ResolveHostContext(bool preferForeground)
    {
        try
        {
            try
            {
                object app = GetActiveOfficeObject();
                if (app != null)
                {
                    HostContext context = CreateHostContext(app, null, null, RuntimeProbe.zc(720520352));
                    if (context != null)
                    {
                        return context;
                    }
                }
            }
            catch
            {
            }
            // Stays zero when foreground matching is off or the call fails, and a zero handle
            // never matches below.
            IntPtr foreground = IntPtr.Zero;
            if (preferForeground)
            {
                try
                {
                    foreground = GetForegroundWindow();
                }
                catch
                {
                }
            }
            HostContext first = null;
            HostContext foregroundMatch = null;
            foreach (Tuple<object, string> entry in GetRunningObjects())
            {
                try
                {
                    object candidate = entry.Item1;
                    string label = entry.Item2;
                    int handle = 0;
                    try
                    {
                        // A missing or unreadable handle leaves it at zero, which excludes this
                        // candidate from foreground matching but still lets it be the first
                        // fallback.
                        handle = (int)(dynamic)ReadLateBoundMember(candidate, RuntimeProbe.zc(720586298));
                    }
                    catch
                    {
                    }
                    IntPtr window = handle != 0 ? new IntPtr(handle) : IntPtr.Zero;
                    object member = null;
                    string memberName = null;
                    try
                    {
                        member = ReadLateBoundMember(candidate, RuntimeProbe.zc(720520527));
                        memberName = (member == null ? null : ReadLateBoundMember(member, RuntimeProbe.zc(720587885))) as string;
                    }
                    catch
                    {
                    }
                    // The member and its name may both be null here if reading them failed; the
                    // candidate is still offered for a context.
                    HostContext context = BuildHostContext(candidate, member, memberName, label);
                    if (context == null)
                    {
                        continue;
                    }
                    // The first candidate yielding a context is kept so there is a result even
                    // when no window is in front.
                    if (first == null)
                    {
                        first = context;
                    }
                    if (preferForeground && window != IntPtr.Zero && foreground == window)
                    {
                        foregroundMatch = context;
                        // The scan stops at the first foreground match; without it, later
                        // candidates would still be queried for nothing.
                        break;
                    }
                }
                catch
                {
                }
            }
            // With preferForeground false this is always the first context found.
            return foregroundMatch ?? first;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static object ReadLateBoundMember(object target, string memberName)
    {
        CallSite<Func<CallSite, object, object>> site;
        lock (lateBoundReaders)
        {
            if (!lateBoundReaders.TryGetValue(memberName, out site))
            {
                // The binder is created once per member name and reused, so repeated reads of the
                // same member skip rebinding; the cache is shared across threads, hence the lock.
                site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(CallSiteHost),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                lateBoundReaders[memberName] = site;
            }
        }
        // The site is invoked outside the lock, so only the cache lookup and insert are
        // serialized, not the COM call itself.
        return site.Target(site, target);
    }
}
