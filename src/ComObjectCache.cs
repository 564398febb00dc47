/*
 * Reads a grid of cell data from the object held by a WindowInfo into a DataTable through
 * late-bound member access. BuildGrid follows a chain of member reads from window.Instance, caps
 * the grid size by the caller's limits and visits each position row by row. GetComMember and
 * InvokeComMember perform each read or parameterless call through a runtime binder call site,
 * which GetSite caches in a static dictionary under one lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// Keyed by an operation prefix plus member name; entries are never removed, so the dictionary
    /// grows with each distinct binding used.
    /// </summary>
    private static readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> memberSites =
        new Dictionary<string, CallSite<Func<CallSite, object, object>>>();

    private static readonly object memberSitesLock = new object();

    internal static DataTable BuildGrid(WindowInfo window, int rows, int cols, bool preview)
    {
        // Fails before any late-bound access when there is no window or instance.
        if (window?.Instance == null) throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        DataTable result = new DataTable();
        try
        {
            object worksheet = GetComMember(window.Instance, RuntimeProbe.zc(720600091));
            result.SetSheetName((string)(dynamic)GetComMember(worksheet, RuntimeProbe.zc(720587885)));
            result.SetSheetIndex((int)(dynamic)GetComMember(worksheet, RuntimeProbe.zc(720587468)));
            object usedRange = GetComMember(worksheet, RuntimeProbe.zc(720600165));

            // Each dimension is the smaller of a count read through two member lookups and the
            // caller's limit: a reported 250 with rows = 100 gives 100, while a zero or negative
            // limit leaves the loops empty.
            int maxRows = (int)Math.Min((dynamic)GetComMember(GetComMember(usedRange, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124)), rows);
            int maxCols = (int)Math.Min((dynamic)GetComMember(GetComMember(usedRange, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124)), cols);
            result.SetRowCount(maxRows);
            result.SetColumnCount(maxCols);

            for (int r = 1; r <= maxRows; r++)
            {
                List<Cell> rowCells = new List<Cell>();
                for (int c = 1; c <= maxCols; c++)
                {
                    try
                    {
                        // ResultIndexed makes the [r, c] lookup apply to the member's result; r
                        // and c start at 1.
                        object cell = ((dynamic)GetComMember(usedRange, RuntimeProbe.zc(720600156), true))[r, c];
                        Cell gridCell = new Cell();
                        gridCell.SetRowIndex(r);
                        gridCell.SetColumnIndex(c);
                        gridCell.SetValue(GetComMember(cell, RuntimeProbe.zc(720600144)));
                        // Each optional read has its own try, so one failure leaves only that
                        // setter uncalled.
                        if (preview)
                        {
                            try { gridCell.SetFormula((string)(dynamic)GetComMember(cell, RuntimeProbe.zc(720600999))); } catch { }
                            try { gridCell.SetColumnText((string)(dynamic)GetComMember(cell, RuntimeProbe.zc(720601013))); } catch { }
                            try { gridCell.SetFormatName((string)(dynamic)GetComMember(GetComMember(cell, RuntimeProbe.zc(720586219)), RuntimeProbe.zc(720587885))); } catch { }
                            try { gridCell.SetRowNumber((double?)(dynamic)GetComMember(GetComMember(cell, RuntimeProbe.zc(720586219)), RuntimeProbe.zc(720585985))); } catch { }
                            try { gridCell.SetRowFlag((bool)(dynamic)GetComMember(GetComMember(cell, RuntimeProbe.zc(720586219)), RuntimeProbe.zc(720586010))); } catch { }
                            try { gridCell.SetCommentText((string)(dynamic)InvokeComMember(GetComMember(GetComMember(cell, RuntimeProbe.zc(720600986)), RuntimeProbe.zc(720600966)), RuntimeProbe.zc(720600571))); } catch { }
                            try { gridCell.SetNoteText((string)(dynamic)InvokeComMember(GetComMember(GetComMember(cell, RuntimeProbe.zc(720586219)), RuntimeProbe.zc(720600966)), RuntimeProbe.zc(720600571))); } catch { }
                        }
                        rowCells.Add(gridCell);
                    }
                    catch
                    {
                        // A failed read still yields a placeholder with a null value, so each row
                        // list keeps maxCols entries in column order.
                        Cell empty = new Cell();
                        empty.SetRowIndex(r);
                        empty.SetColumnIndex(c);
                        empty.SetValue(null);
                        rowCells.Add(empty);
                    }
                }
                result.GetCells().Add(rowCells);
            }
        }
        catch (Exception ex)
        {
            // Failures outside the per-cell handling, such as a dimension read, are rewrapped with
            // a prefixed message and the original as inner exception.
            throw new InvalidOperationException(RuntimeProbe.zc(720601067) + ex.Message, ex);
        }

        return result;
    }

    private static object GetComMember(object target, string name, bool resultIndexed = false)
    {
        // The prefix keeps plain and result-indexed reads of one name in separate entries, since
        // their binders differ.
        string key = (resultIndexed ? "get[]:" : "get:") + name;
        CallSite<Func<CallSite, object, object>> site = GetSite(key, () =>
            Binder.GetMember(
                resultIndexed ? CSharpBinderFlags.ResultIndexed : CSharpBinderFlags.None,
                name,
                typeof(ComObjectCache),
                new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        return site.Target(site, target);
    }

    private static object InvokeComMember(object target, string name)
    {
        // The invoke: prefix keeps method calls apart from property reads of the same name.
        CallSite<Func<CallSite, object, object>> site = GetSite("invoke:" + name, () =>
            Binder.InvokeMember(
                CSharpBinderFlags.None,
                name,
                null,
                typeof(ComObjectCache),
                new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        return site.Target(site, target);
    }

    private static CallSite<Func<CallSite, object, object>> GetSite(string key, Func<CallSiteBinder> createBinder)
    {
        // Lookup and insertion share one lock, so concurrent callers never create two sites for
        // one key; the binder factory runs only on a miss.
        lock (memberSitesLock)
        {
            CallSite<Func<CallSite, object, object>> site;
            if (!memberSites.TryGetValue(key, out site))
            {
                site = CallSite<Func<CallSite, object, object>>.Create(createBinder());
                memberSites[key] = site;
            }
            return site;
        }
    }
}
