/*
 * Reads a two-dimensional grid of cell values, with counts and names, from a COM object reached
 * through a WindowInfo and returns them in a dictionary. BuildGrid makes three member reads from
 * info.Instance to get a target, its parent and a root, then reads row and column counts and caps
 * them at 200 rows and 100 columns. It then reads each cell by row and column index. Every member
 * access runs through late-bound runtime binder call sites, which are cached per member name in
 * static concurrent dictionaries so each name shares one site across calls and threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// Plain member-read sites, keyed by member name; under contention GetOrAdd may run the factory
    /// more than once, but only one site is kept per name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> GridMemberSites =
        new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();

    /// <summary>
    /// Built with ResultIndexed, so the member read here is then indexed through GridIndexSite
    /// rather than returned as is.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> GridIndexedMemberSites =
        new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();

    private static readonly ConcurrentDictionary<string, CallSite<Action<CallSite, List<object>, object>>> GridListSites =
        new ConcurrentDictionary<string, CallSite<Action<CallSite, List<object>, object>>>();

    /// <summary>
    /// One shared site that indexes any object by two int arguments, bound with their compile-time
    /// type int.
    /// </summary>
    private static readonly CallSite<Func<CallSite, object, int, int, object>> GridIndexSite =
        CallSite<Func<CallSite, object, int, int, object>>.Create(
            Binder.GetIndex(CSharpBinderFlags.None, typeof(ComObjectCache), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
            }));

    public static Dictionary<string, object> BuildGrid(WindowInfo info)
    {
        // A null info or null Instance fails here, outside the try, so this exception is not
        // wrapped by the catch further down.
        if (info?.Instance == null)
            throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        var result = new Dictionary<string, object>();
        try
        {
            object target = ReadMember(info.Instance, RuntimeProbe.zc(720598517));
            object parent = ReadMember(target, RuntimeProbe.zc(720598143));
            object root = ReadMember(parent, RuntimeProbe.zc(720600486));

            string rootName = string.Empty;
            // A failed root-name read is swallowed and leaves rootName empty, which also turns off
            // the parent-name prefix below.
            try
            {
                rootName = AsText(ReadMember(root, RuntimeProbe.zc(720587885)));
            }
            catch
            {
            }

            string sourceName = string.Empty;
            try
            {
                if (info.Source != null)
                    sourceName = AsText(ReadMember(info.Source, RuntimeProbe.zc(720587885)));
            }
            catch
            {
            }

            // Each count is a member of a member of target; AsNumber then throws if the value has
            // no implicit conversion to int, and the outer catch handles it.
            int rowCount = AsNumber(ReadMember(ReadMember(target, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124)));
            int columnCount = AsNumber(ReadMember(ReadMember(target, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124)));
            // For example, 350 rows and 40 columns give limits of 200 and 40, and the truncation
            // flag stored below becomes true.
            int rowLimit = Math.Min(rowCount, 200);
            int columnLimit = Math.Min(columnCount, 100);

            result[RuntimeProbe.zc(720598095)] = rootName;

            string parentName = AsText(ReadMember(parent, RuntimeProbe.zc(720587885)));
            // The prefix is added only when both names were read, neither is empty, and they
            // differ.
            if (!string.IsNullOrEmpty(rootName) && !string.IsNullOrEmpty(sourceName) && rootName != sourceName)
                parentName = RuntimeProbe.zc(720598352) + rootName + RuntimeProbe.zc(720598184) + parentName;

            result[RuntimeProbe.zc(720599724)] = parentName;
            result[RuntimeProbe.zc(720599740)] = ReadMember(target, RuntimeProbe.zc(720591688));
            result[RuntimeProbe.zc(720598248)] = rowCount;
            result[RuntimeProbe.zc(720598257)] = columnCount;
            result[RuntimeProbe.zc(720598235)] = rowLimit;
            result[RuntimeProbe.zc(720598056)] = columnLimit;
            result[RuntimeProbe.zc(720598074)] = rowCount > 200 || columnCount > 100;

            var rows = new List<List<object>>();
            // Indexes run from 1 up to each limit inclusive; a count of zero or less produces no
            // rows or no cells.
            for (int row = 1; row <= rowLimit; row++)
            {
                var cells = new List<object>();
                for (int column = 1; column <= columnLimit; column++)
                {
                    try
                    {
                        object cell = ReadIndexedMember(target, RuntimeProbe.zc(720600156), row, column);
                        InvokeOnList(cells, RuntimeProbe.zc(720591181), ReadMember(cell, RuntimeProbe.zc(720600144)));
                    }
                    catch
                    {
                        // A failed cell read becomes null in its place, so the columns of later
                        // cells in the row keep their positions.
                        cells.Add(null);
                    }
                }
                rows.Add(cells);
            }
            result[RuntimeProbe.zc(720591931)] = rows;
        }
        catch (Exception ex)
        {
            // The original message is appended to a prefix, and the exception is kept as
            // InnerException.
            throw new InvalidOperationException(RuntimeProbe.zc(720598104) + ex.Message, ex);
        }
        return result;
    }

    private static object ReadMember(object target, string name)
    {
        // A null target or a member the object lacks makes the dynamic call throw
        // RuntimeBinderException.
        var site = GridMemberSites.GetOrAdd(name, memberName =>
            CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(ComObjectCache), new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                })));
        return site.Target(site, target);
    }

    private static object ReadIndexedMember(object target, string name, int row, int column)
    {
        var site = GridIndexedMemberSites.GetOrAdd(name, memberName =>
            CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.ResultIndexed, memberName, typeof(ComObjectCache), new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                })));
        object member = site.Target(site, target);
        return GridIndexSite.Target(GridIndexSite, member, row, column);
    }

    private static void InvokeOnList(List<object> list, string name, object argument)
    {
        // The list argument is bound as its compile-time type, List<object>, and the other
        // argument by its runtime type.
        var site = GridListSites.GetOrAdd(name, memberName =>
            CallSite<Action<CallSite, List<object>, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, memberName, null, typeof(ComObjectCache), new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                })));
        site.Target(site, list, argument);
    }

    private static string AsText(dynamic value)
    {
        // The dynamic value is converted to string at run time: null gives null, and a non-string
        // value throws RuntimeBinderException.
        return value;
    }

    private static int AsNumber(dynamic value)
    {
        // Only values with an implicit conversion to int succeed; for example, a double or a null
        // throws.
        return value;
    }
}
