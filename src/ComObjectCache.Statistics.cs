/*
 * Reads a worksheet region through late-bound dynamic calls on the host instance and intersects it
 * with the sheet's used range. It returns a dictionary describing the requested, used and
 * effective ranges, plus one entry per cell. BuildStatisticsReport drives the work, and every
 * member read or call goes through LateGet, LateGetIndexed, LateGetInt or LateInvokeDiscarded,
 * which take cached call sites from GetLateSite. Cells are read only inside the intersection,
 * capped at 50 rows by 100 columns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// Static and shared by every caller, keyed by prefixed member name; entries are only added,
    /// never removed, and the lock in GetLateSite is their only guard.
    /// </summary>
    private static readonly Dictionary<string, CallSite> LateSites = new Dictionary<string, CallSite>();

    /// <summary>
    /// 统计指定区域（可带工作表前缀，如 "'工作表名'!区域"）与已用区域的交集，并收集其中单元格的信息
    /// </summary>
    /// <param name="info">宿主对象</param>
    /// <param name="rangeText">区域地址</param>
    /// <returns>统计结果字典</returns>
    public static Dictionary<string, object> BuildStatisticsReport(WindowInfo info, string rangeText)
    {
        // Both validation checks run before the try block, so these exceptions reach the caller
        // unwrapped, unlike later failures.
        if (info?.Instance == null)
            throw new InvalidOperationException(RuntimeProbe.zc(720597118));

        if (string.IsNullOrWhiteSpace(rangeText))
            throw new ArgumentException(RuntimeProbe.zc(720598398), RuntimeProbe.zc(720597063));

        var result = new Dictionary<string, object>();

        try
        {
            // 检查是否有工作表前缀
            string sheetName = null;
            string address = rangeText;

            if (rangeText.Contains(RuntimeProbe.zc(720598360)))
            {
                // The split limit of 2 means only the first '!' separates the sheet part, so for
                // input 'Data'!A1:C3 the sheet name becomes Data after trimming spaces and quotes,
                // and the address becomes A1:C3.
                string[] parts = rangeText.Split(new[] { '!' }, 2);
                sheetName = parts[0].Trim().Trim('\'', '"');
                address = parts[1].Trim();
            }

            // 获取工作表对象
            object workbook = LateGet(info.Instance, RuntimeProbe.zc(720600622));
            object worksheet;
            if (!string.IsNullOrEmpty(sheetName))
            {
                dynamic sheets = LateGetIndexed(workbook, RuntimeProbe.zc(720585331));
                worksheet = sheets[sheetName];
            }
            else
            {
                worksheet = LateGet(info.Instance, RuntimeProbe.zc(720600091));
            }

            // 已用区域的边界
            object usedRange = LateGet(worksheet, RuntimeProbe.zc(720600165));
            int usedRow = LateGetInt(usedRange, RuntimeProbe.zc(720597080));
            int usedColumn = LateGetInt(usedRange, RuntimeProbe.zc(720597074));
            // The last row is the first row plus the count minus one, so a used range starting at
            // row 3 with 18 rows ends at row 20; the dynamic cast makes the addition bind at run
            // time before converting to int.
            int usedLastRow = usedRow + (dynamic)LateGet(LateGet(usedRange, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124)) - 1;
            int usedLastColumn = usedColumn + (dynamic)LateGet(LateGet(usedRange, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124)) - 1;

            // 请求区域的边界
            dynamic rangeProperty = LateGetIndexed(worksheet, RuntimeProbe.zc(720599541));
            object requestedRange = rangeProperty[address];
            int requestedRow = LateGetInt(requestedRange, RuntimeProbe.zc(720597080));
            int requestedColumn = LateGetInt(requestedRange, RuntimeProbe.zc(720597074));
            int requestedLastRow = requestedRow + (dynamic)LateGet(LateGet(requestedRange, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124)) - 1;
            int requestedLastColumn = requestedColumn + (dynamic)LateGet(LateGet(requestedRange, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124)) - 1;

            // 交集
            int startRow = Math.Max(requestedRow, usedRow);
            int startColumn = Math.Max(requestedColumn, usedColumn);
            int endRow = Math.Min(requestedLastRow, usedLastRow);
            int endColumn = Math.Min(requestedLastColumn, usedLastColumn);

            // When the requested range lies wholly outside the used range, this returns early with
            // a null effective address and an empty cell list, and the bound and count entries are
            // absent.
            if (startRow > endRow || startColumn > endColumn)
            {
                result[RuntimeProbe.zc(720599724)] = LateGet(worksheet, RuntimeProbe.zc(720587885));
                result[RuntimeProbe.zc(720599740)] = LateGet(requestedRange, RuntimeProbe.zc(720591688));
                result[RuntimeProbe.zc(720597921)] = LateGet(usedRange, RuntimeProbe.zc(720591688));
                result[RuntimeProbe.zc(720597902)] = null;
                result[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720597909);
                result[RuntimeProbe.zc(720597952)] = new List<Dictionary<string, object>>();
                return result;
            }

            string effectiveAddress = string.Format(RuntimeProbe.zc(720597972), ToColumnLetters(startColumn), startRow, ToColumnLetters(endColumn), endRow);
            dynamic effectiveRangeProperty = LateGetIndexed(worksheet, RuntimeProbe.zc(720599541));
            object effectiveRange = effectiveRangeProperty[effectiveAddress];
            int rowCount = LateGetInt(LateGet(effectiveRange, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124));
            int columnCount = LateGetInt(LateGet(effectiveRange, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124));

            // 最多收集 50 行 100 列
            int shownRows = Math.Min(rowCount, 50);
            int shownColumns = Math.Min(columnCount, 100);

            result[RuntimeProbe.zc(720599724)] = LateGet(worksheet, RuntimeProbe.zc(720587885));
            result[RuntimeProbe.zc(720599740)] = LateGet(requestedRange, RuntimeProbe.zc(720591688));
            result[RuntimeProbe.zc(720597921)] = LateGet(usedRange, RuntimeProbe.zc(720591688));
            result[RuntimeProbe.zc(720597902)] = effectiveAddress;
            result[RuntimeProbe.zc(720597792)] = startRow;
            result[RuntimeProbe.zc(720597768)] = startColumn;
            result[RuntimeProbe.zc(720597869)] = endRow;
            result[RuntimeProbe.zc(720597883)] = endColumn;
            result[RuntimeProbe.zc(720598248)] = rowCount;
            result[RuntimeProbe.zc(720598257)] = columnCount;
            result[RuntimeProbe.zc(720598235)] = shownRows;
            result[RuntimeProbe.zc(720598056)] = shownColumns;
            // With 120 rows and 30 columns, 50 rows and 30 columns are shown and this flag is
            // true.
            result[RuntimeProbe.zc(720598074)] = rowCount > 50 || columnCount > 100;

            var cells = new List<Dictionary<string, object>>();
            // Row and column are 1-based offsets inside the effective range, and the absolute
            // position adds them to the start bounds, so offset 1 with startRow 3 is row 3.
            for (int row = 1; row <= shownRows; row++)
            {
                for (int column = 1; column <= shownColumns; column++)
                {
                    // A failure on one cell records an error entry at its absolute position and
                    // the loop continues, so one unreadable cell does not abort the report.
                    try
                    {
                        dynamic cellsProperty = LateGetIndexed(effectiveRange, RuntimeProbe.zc(720600156));
                        object cell = cellsProperty[row, column];
                        object cellInfo = BuildSnapshot(cell, startRow + row - 1, startColumn + column - 1);
                        // The add binds on the argument's runtime type, so a value that is not a
                        // list element type throws here and is caught by the per-cell handler.
                        LateInvokeDiscarded(cells, RuntimeProbe.zc(720591181), cellInfo);
                    }
                    catch (Exception ex)
                    {
                        cells.Add(new Dictionary<string, object>
                        {
                            [RuntimeProbe.zc(720597847)] = startRow + row - 1,
                            [RuntimeProbe.zc(720597673)] = startColumn + column - 1,
                            [RuntimeProbe.zc(720597692)] = RuntimeProbe.zc(720597680) + ex.Message
                        });
                    }
                }
            }

            result[RuntimeProbe.zc(720597952)] = cells;
        }
        catch (Exception ex)
        {
            // Any failure after validation is rethrown with its message appended and the original
            // kept as the inner exception.
            throw new InvalidOperationException(RuntimeProbe.zc(720597661) + ex.Message, ex);
        }

        return result;
    }

    /// <summary>
    /// 按名称缓存动态调用点
    /// </summary>
    private static CallSite<T> GetLateSite<T>(string key, Func<CallSiteBinder> createBinder) where T : class
    {
        // The lock covers both the lookup and the insert, so concurrent requests for one key
        // create a single site.
        lock (LateSites)
        {
            CallSite site;
            if (!LateSites.TryGetValue(key, out site))
            {
                site = CallSite<T>.Create(createBinder());
                LateSites[key] = site;
            }
            // This cast succeeds only when the key was first created with the same delegate type
            // T.
            return (CallSite<T>)site;
        }
    }

    /// <summary>
    /// 动态读取成员
    /// </summary>
    private static object LateGet(object target, string name)
    {
        // Cache keys carry a prefix per binder kind ("get:", "indexed:", "discard:"),
        // so one member name used in two ways gets two separate sites. A site created for one
        // delegate type must never be reused under another, or the cast in GetLateSite fails.
        var site = GetLateSite<Func<CallSite, object, object>>("get:" + name, () => Binder.GetMember(CSharpBinderFlags.None, name, typeof(ComObjectCache), new[]
        {
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
        }));
        return site.Target(site, target);
    }

    /// <summary>
    /// 动态读取带索引的成员（结果随后按索引访问）
    /// </summary>
    private static object LateGetIndexed(object target, string name)
    {
        // ResultIndexed tells the binder the value will be indexed next, as the sheet, range and
        // cell lookups in BuildStatisticsReport do.
        var site = GetLateSite<Func<CallSite, object, object>>("indexed:" + name, () => Binder.GetMember(CSharpBinderFlags.ResultIndexed, name, typeof(ComObjectCache), new[]
        {
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
        }));
        return site.Target(site, target);
    }

    /// <summary>
    /// 动态读取成员并转换为整数
    /// </summary>
    private static int LateGetInt(object target, string name)
    {
        dynamic value = LateGet(target, name);
        // The conversion from dynamic to int happens at run time and throws a
        // RuntimeBinderException when the value cannot convert.
        return value;
    }

    /// <summary>
    /// 动态调用列表的方法，忽略返回值
    /// </summary>
    private static void LateInvokeDiscarded(List<Dictionary<string, object>> target, string name, object argument)
    {
        // The list binds by its compile-time type and the argument by its runtime type, and
        // ResultDiscarded drops whatever the call returns.
        var site = GetLateSite<Action<CallSite, List<Dictionary<string, object>>, object>>("discard:" + name, () => Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(ComObjectCache), new[]
        {
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
        }));
        site.Target(site, target, argument);
    }
}
