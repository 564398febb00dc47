/*
 * Writes caller-supplied data into a rectangular worksheet range through late-bound COM calls, and
 * reports the outcome as a dictionary holding a status flag, a message and counters. WriteRange
 * checks its inputs, resolves the workbook, sheet and range, and measures the range. It then
 * checks every supplied list or row set against that shape and walks the cells row by row, writing
 * each one. Every COM access goes through the private helpers at the end, which build C# runtime
 * binder call sites from member names given as strings. All member names and message texts come
 * from RuntimeProbe.zc lookups.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using CSharpBinder = Microsoft.CSharp.RuntimeBinder.Binder;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// 按查询定位工作表区域，并写入单值、公式、扁平列表或按行二维数据；返回写入/失败/跳过计数
    /// </summary>
    public static Dictionary<string, object> WriteRange(WindowInfo window, string target, string sheetName, object value, string formula, IList<object> values, IList<string> formulas, IList<IList<object>> valueRows, IList<IList<string>> formulaRows)
    {
        string okKey = RuntimeProbe.zc(720600887);
        string messageKey = RuntimeProbe.zc(720600837);

        // The result starts with a failed status, an empty message and three zeroed counters, so
        // each early return carries the same keys. The same counter keys are overwritten on
        // success.
        var result = new Dictionary<string, object>
        {
            [okKey] = false,
            [messageKey] = string.Empty,
            [RuntimeProbe.zc(720600653)] = 0,
            [RuntimeProbe.zc(720600670)] = 0,
            [RuntimeProbe.zc(720599460)] = 0
        };

        // A missing window, or one without a COM instance, ends the call before any COM work.
        if (window?.Instance == null)
        {
            result[messageKey] = RuntimeProbe.zc(720600112);
            return result;
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            result[messageKey] = RuntimeProbe.zc(720599435);
            return result;
        }

        // A string value counts only when it has non-whitespace text, so an empty string means "no
        // value" rather than a request to clear cells. A formula counts only when its trimmed
        // start matches the zc marker. Otherwise it is ignored rather than reported.
        bool hasValue = value != null && (!(value is string valueText) || !string.IsNullOrWhiteSpace(valueText));
        bool hasFormula = !string.IsNullOrWhiteSpace(formula) && formula.TrimStart().StartsWith(RuntimeProbe.zc(720600924));
        // Lists and row sets count as present whenever they are non-null, even when empty. An
        // empty one then fails the length check later, since the cell count is at least 1.
        bool hasValueList = values != null;
        bool hasFormulaList = formulas != null;
        bool hasValueRows = valueRows != null;
        bool hasFormulaRows = formulaRows != null;

        // Exactly one mode must be chosen. For example, a value plus a values list gives 2 and is
        // rejected, and nothing at all gives 0.
        int modeCount = (hasValue ? 1 : 0) + (hasFormula ? 1 : 0) + (hasValueList ? 1 : 0) + (hasFormulaList ? 1 : 0) + (hasValueRows ? 1 : 0) + (hasFormulaRows ? 1 : 0);
        if (modeCount == 0)
        {
            result[messageKey] = RuntimeProbe.zc(720600916);
            return result;
        }
        if (modeCount != 1)
        {
            result[messageKey] = RuntimeProbe.zc(720600831);
            return result;
        }

        // From here on, any COM or binder exception is caught and reported as a message carrying
        // the exception text, instead of propagating.
        try
        {
            if (!TryParseQuery(target, out string parsedSheetName, out string address))
            {
                result[messageKey] = RuntimeProbe.zc(720599532);
                return result;
            }

            object application = window.Instance;
            object workbook = GetComMember(application, RuntimeProbe.zc(720600622));

            object sheet;
            // A sheet name parsed from the target wins over the sheetName argument. If neither is
            // given, the sheet is read from a member of the application object itself.
            if (!string.IsNullOrWhiteSpace(parsedSheetName))
            {
                sheet = GetComItem(workbook, RuntimeProbe.zc(720585331), parsedSheetName);
            }
            else if (!string.IsNullOrWhiteSpace(sheetName))
            {
                sheet = GetComItem(workbook, RuntimeProbe.zc(720585331), sheetName);
            }
            else
            {
                sheet = GetComMember(application, RuntimeProbe.zc(720600091));
            }

            object range = GetComItem(sheet, RuntimeProbe.zc(720599541), address);

            int rowCount = 0;
            int columnCount = 0;
            // Each dimension is read on its own, and a failure leaves it at zero. The cell-count
            // check below then turns that into a failure message.
            try
            {
                rowCount = (int)(dynamic)GetComMember(GetComMember(range, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124));
            }
            catch
            {
            }
            try
            {
                columnCount = (int)(dynamic)GetComMember(GetComMember(range, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124));
            }
            catch
            {
            }

            const int maxCellCount = 5000;
            // For example, a 3-row, 4-column range gives 12 cells. A zero in either dimension
            // gives 0 and stops the call, and so does any count above 5000.
            int cellCount = rowCount > 0 && columnCount > 0 ? rowCount * columnCount : 0;
            if (cellCount <= 0)
            {
                result[messageKey] = RuntimeProbe.zc(720599497);
                return result;
            }
            if (cellCount > maxCellCount)
            {
                result[messageKey] = string.Format(RuntimeProbe.zc(720599336), cellCount, maxCellCount);
                return result;
            }

            int written = 0;
            int failed = 0;
            int skipped = 0;

            // All shape checks run before any cell is touched, so a mismatch writes nothing. Flat
            // lists must hold exactly one entry per cell.
            if (hasFormulaList && formulas.Count != cellCount)
            {
                result[messageKey] = string.Format(RuntimeProbe.zc(720599423), formulas.Count, cellCount);
                return result;
            }
            if (hasValueList && values.Count != cellCount)
            {
                result[messageKey] = string.Format(RuntimeProbe.zc(720599224), values.Count, cellCount);
                return result;
            }
            if (hasFormulaRows)
            {
                // Row sets need one row per range row, and each row needs exactly columnCount
                // entries. A null row also fails here, with its 1-based index in the message.
                if (formulaRows.Count != rowCount)
                {
                    result[messageKey] = string.Format(RuntimeProbe.zc(720599289), formulaRows.Count, rowCount);
                    return result;
                }
                for (int i = 0; i < formulaRows.Count; i++)
                {
                    IList<string> formulaRow = formulaRows[i];
                    if (formulaRow == null || formulaRow.Count != columnCount)
                    {
                        result[messageKey] = string.Format(RuntimeProbe.zc(720599094), i + 1, columnCount);
                        return result;
                    }
                }
            }
            if (hasValueRows)
            {
                if (valueRows.Count != rowCount)
                {
                    result[messageKey] = string.Format(RuntimeProbe.zc(720599115), valueRows.Count, rowCount);
                    return result;
                }
                for (int i = 0; i < valueRows.Count; i++)
                {
                    IList<object> valueRow = valueRows[i];
                    if (valueRow == null || valueRow.Count != columnCount)
                    {
                        result[messageKey] = string.Format(RuntimeProbe.zc(720599940), i + 1, columnCount);
                        return result;
                    }
                }
            }

            // Used only to choose the success message.
            bool writesFormulas = hasFormula | hasFormulaList | hasFormulaRows;
            string convertedFormula = null;
            // The conversion is attempted once, not per cell, with the range's top-left cell as
            // the last argument. A failure or a blank result makes the loop fall back to writing
            // the trimmed original text under a different member.
            if (hasFormula)
            {
                try
                {
                    object firstCell = GetComCell(range, RuntimeProbe.zc(720600156), 1, 1);
                    convertedFormula = (dynamic)InvokeComMember(application, RuntimeProbe.zc(720600029), formula.Trim(), 1, -4150, 4, firstCell);
                }
                catch
                {
                    convertedFormula = null;
                }
            }

            if (hasFormulaList)
            {
                // Every non-blank entry must start with the same marker as a single formula. Blank
                // entries pass here and are skipped during writing. The message reports the
                // 0-based list position.
                for (int i = 0; i < formulas.Count; i++)
                {
                    string listFormula = formulas[i];
                    if (!string.IsNullOrWhiteSpace(listFormula) && !listFormula.TrimStart().StartsWith(RuntimeProbe.zc(720600924)))
                    {
                        result[messageKey] = string.Format(RuntimeProbe.zc(720599848), i);
                        return result;
                    }
                }
            }
            if (hasFormulaRows)
            {
                // The row-set check reports a 1-based row and column, unlike the flat-list check.
                for (int i = 0; i < formulaRows.Count; i++)
                {
                    IList<string> formulaRow = formulaRows[i];
                    for (int j = 0; j < formulaRow.Count; j++)
                    {
                        string rowFormula = formulaRow[j];
                        if (!string.IsNullOrWhiteSpace(rowFormula) && !rowFormula.TrimStart().StartsWith(RuntimeProbe.zc(720600924)))
                        {
                            result[messageKey] = string.Format(RuntimeProbe.zc(720599835), i + 1, j + 1);
                            return result;
                        }
                    }
                }
            }

            // Cells are visited row by row with 1-based indices, which map to the flat index
            // (row-1)*columnCount+(column-1). In a 3-column range, row 2 column 1 reads entry 3.
            for (int row = 1; row <= rowCount; row++)
            {
                for (int column = 1; column <= columnCount; column++)
                {
                    // A failure on one cell is counted and the loop moves on. A partial write
                    // therefore still returns success, with failed above zero.
                    try
                    {
                        object cell = GetComCell(range, RuntimeProbe.zc(720600156), row, column);
                        if (hasFormulaList)
                        {
                            string cellFormula = formulas[(row - 1) * columnCount + (column - 1)];
                            // Blank entries leave the cell untouched and count as skipped, not
                            // written.
                            if (string.IsNullOrWhiteSpace(cellFormula))
                            {
                                skipped++;
                                continue;
                            }
                            SetComMember(cell, RuntimeProbe.zc(720600629), cellFormula.Trim());
                        }
                        else if (hasFormulaRows)
                        {
                            string cellFormula = formulaRows[row - 1][column - 1];
                            if (string.IsNullOrWhiteSpace(cellFormula))
                            {
                                skipped++;
                                continue;
                            }
                            SetComMember(cell, RuntimeProbe.zc(720600629), cellFormula.Trim());
                        }
                        else if (hasValueList)
                        {
                            object cellValue = values[(row - 1) * columnCount + (column - 1)];
                            // Null values and whitespace-only strings are skipped. Other values,
                            // including 0 or false, are written as given.
                            if (cellValue == null || (cellValue is string cellText && string.IsNullOrWhiteSpace(cellText)))
                            {
                                skipped++;
                                continue;
                            }
                            SetComMember(cell, RuntimeProbe.zc(720600144), cellValue);
                        }
                        else if (hasValueRows)
                        {
                            object cellValue = valueRows[row - 1][column - 1];
                            if (cellValue == null || (cellValue is string cellText && string.IsNullOrWhiteSpace(cellText)))
                            {
                                skipped++;
                                continue;
                            }
                            SetComMember(cell, RuntimeProbe.zc(720600144), cellValue);
                        }
                        else if (hasFormula)
                        {
                            if (!string.IsNullOrWhiteSpace(convertedFormula))
                            {
                                SetComMember(cell, RuntimeProbe.zc(720599874), convertedFormula);
                            }
                            else
                            {
                                SetComMember(cell, RuntimeProbe.zc(720600629), formula.Trim());
                            }
                        }
                        else
                        {
                            // A single value is written into every cell of the range.
                            SetComMember(cell, RuntimeProbe.zc(720600144), value);
                        }
                        written++;
                    }
                    catch
                    {
                        failed++;
                    }
                }
            }

            result[okKey] = true;
            result[messageKey] = writesFormulas ? RuntimeProbe.zc(720600603) : RuntimeProbe.zc(720600586);
            result[RuntimeProbe.zc(720599724)] = GetComMember(sheet, RuntimeProbe.zc(720587885));
            result[RuntimeProbe.zc(720599740)] = GetComMember(range, RuntimeProbe.zc(720591688));
            // The measured cell count is reported alongside the counters, so written, failed and
            // skipped add up to it.
            result[RuntimeProbe.zc(720599730)] = cellCount;
            result[RuntimeProbe.zc(720600653)] = written;
            result[RuntimeProbe.zc(720600670)] = failed;
            result[RuntimeProbe.zc(720599460)] = skipped;
            return result;
        }
        catch (Exception ex)
        {
            result[messageKey] = RuntimeProbe.zc(720599709) + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Builds binder argument descriptions with no flags and no names. The count includes the
    /// receiver, so a get needs 1, a set needs 2 and a five-argument call needs 6.
    /// </summary>
    private static CSharpArgumentInfo[] PlainArguments(int count)
    {
        var arguments = new CSharpArgumentInfo[count];
        for (int i = 0; i < count; i++)
        {
            arguments[i] = CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null);
        }
        return arguments;
    }

    /// <summary>
    /// A new call site is created on each call. It binds the member by name at run time against the
    /// object's runtime type, with ComObjectCache as the accessibility context.
    /// </summary>
    private static object GetComMember(object target, string name)
    {
        var site = CallSite<Func<CallSite, object, object>>.Create(
            CSharpBinder.GetMember(CSharpBinderFlags.None, name, typeof(ComObjectCache), PlainArguments(1)));
        return site.Target(site, target);
    }

    /// <summary>
    /// Same as GetComMember but with the ResultIndexed flag, so the member comes back in a form
    /// that GetComItem and GetComCell then index by a string key or by a row and column pair.
    /// </summary>
    private static object GetIndexedComMember(object target, string name)
    {
        var site = CallSite<Func<CallSite, object, object>>.Create(
            CSharpBinder.GetMember(CSharpBinderFlags.ResultIndexed, name, typeof(ComObjectCache), PlainArguments(1)));
        return site.Target(site, target);
    }

    private static object GetComItem(object target, string name, string key)
    {
        return ((dynamic)GetIndexedComMember(target, name))[key];
    }

    private static object GetComCell(object target, string name, int row, int column)
    {
        return ((dynamic)GetIndexedComMember(target, name))[row, column];
    }

    /// <summary>
    /// Sets a named property through a call site taking the target and the value. The call site's
    /// return value is discarded.
    /// </summary>
    private static void SetComMember(object target, string name, object value)
    {
        var site = CallSite<Func<CallSite, object, object, object>>.Create(
            CSharpBinder.SetMember(CSharpBinderFlags.None, name, typeof(ComObjectCache), PlainArguments(2)));
        site.Target(site, target, value);
    }

    /// <summary>
    /// Calls a named method with exactly five positional arguments. WriteRange uses it only for the
    /// single-formula conversion.
    /// </summary>
    private static object InvokeComMember(object target, string name, object arg1, object arg2, object arg3, object arg4, object arg5)
    {
        var site = CallSite<Func<CallSite, object, object, object, object, object, object, object>>.Create(
            CSharpBinder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ComObjectCache), PlainArguments(6)));
        return site.Target(site, target, arg1, arg2, arg3, arg4, arg5);
    }
}
