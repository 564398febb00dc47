/*
 * Reads a block of cells from a running Excel instance through late-bound dynamic calls and
 * returns it as a dictionary of metadata plus a row-major list of values. TryParseQuery splits a
 * query, which may be wrapped in parentheses, into sheet text and range text. BuildPagedGrid
 * parses its raw range argument on its own. It finds the workbook and worksheet, falls back to the
 * active ones when none is named, and limits how much it copies. ResetStatusBar is a separate
 * helper that gives the status bar back to Excel.
 */
using System;
using System.Collections.Generic;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// Setting StatusBar to false hands the status bar text back to Excel, and any failure while
    /// doing so is ignored.
    /// </summary>
    internal static void ResetStatusBar(object app)
    {
        try
        {
            dynamic excelApp = app;
            excelApp.StatusBar = false;
        }
        catch { }
    }

    public static Dictionary<string, object> BuildPagedGrid(WindowInfo window, string range)
    {
        // These argument checks sit outside the try, so they throw as they are and are not wrapped
        // as "Failed to read range".
        if (window?.Instance == null) throw new InvalidOperationException("Excel app not ready");
        if (string.IsNullOrWhiteSpace(range)) throw new ArgumentException("Range cannot be empty", nameof(range));

        var result = new Dictionary<string, object>();

        try
        {
            string workbookName = null;
            string sheetName = null;
            string rangeToProcess = range;
            if (range.Contains("!"))
            {
                // Splitting with a limit of 2 keeps any later '!' in the range, so "'My
                // Sheet'!A1!B2" gives sheet My Sheet and range A1!B2.
                var parts = range.Split(new[] { '!' }, 2);
                var sheetPart = parts[0].Trim().Trim('\'', '"');
                rangeToProcess = parts[1].Trim();
                // In "[Book]Sheet" form the bracketed part becomes workbookName and the rest
                // becomes sheetName; without brackets the whole prefix is treated as a worksheet
                // name.
                if (sheetPart.StartsWith("[") && sheetPart.Contains("]"))
                {
                    var bracketEnd = sheetPart.IndexOf("]");
                    workbookName = sheetPart.Substring(1, bracketEnd - 1);
                    sheetName = sheetPart.Substring(bracketEnd + 1);
                }
                else
                {
                    sheetName = sheetPart;
                }
            }

            dynamic app = window.Instance;
            dynamic workbook = null;
            dynamic targetSheet = null;

            if (!string.IsNullOrEmpty(workbookName))
            {
                try
                {
                    // An unknown workbook name makes the indexer throw; swallowing it leaves
                    // workbook null so the error below names the missing workbook.
                    workbook = app.Workbooks[workbookName];
                }
                catch { }

                if (workbook == null)
                {
                    throw new InvalidOperationException($"Sheet '{workbookName}' not found");
                }
            }
            else
            {
                workbook = app.ActiveWorkbook;
            }

            if (!string.IsNullOrEmpty(sheetName))
            {
                targetSheet = workbook.Worksheets[sheetName];
            }
            else
            {
                targetSheet = workbook.ActiveSheet;
            }

            var targetRange = targetSheet.Range[rangeToProcess];

            int rowCount = targetRange.Rows.Count;
            int colCount = targetRange.Columns.Count;
            // The copy stops at 200 rows by 100 columns, while the counts report the full size. A
            // 350x40 range gives shownRows 200, shownColumns 40 and truncated true.
            int shownRows = Math.Min(rowCount, 200);
            int shownColumns = Math.Min(colCount, 100);

            result["sheet"] = targetSheet.Name;
            result["range"] = targetRange.Address;
            result["rowCount"] = rowCount;
            result["columnCount"] = colCount;
            result["shownRows"] = shownRows;
            result["shownColumns"] = shownColumns;
            result["truncated"] = rowCount > 200 || colCount > 100;

            var values = new List<List<object>>();

            for (int row = 1; row <= shownRows; row++)
            {
                var rowValues = new List<object>();
                for (int col = 1; col <= shownColumns; col++)
                {
                    try
                    {
                        // Cells indices are 1-based and relative to the range's top-left cell. A
                        // cell that fails to read becomes null, so every row keeps the same
                        // length.
                        var cell = targetRange.Cells[row, col];
                        rowValues.Add(cell.Value);
                    }
                    catch
                    {
                        rowValues.Add(null);
                    }
                }
                values.Add(rowValues);
            }

            result["values"] = values;
        }
        catch (Exception ex)
        {
            // Every failure inside the try, including the workbook lookup error above, is rethrown
            // with this prefix and keeps the original as its inner exception.
            throw new InvalidOperationException("Failed to read range: " + ex.Message, ex);
        }

        return result;
    }

    public static bool TryParseQuery(string query, out string sheetName, out string range)
    {
        sheetName = null;
        range = null;

        if (string.IsNullOrWhiteSpace(query)) return false;

        var trimmed = query.Trim();
        // Only one outer pair of parentheses is removed, so "(Sheet1!A1:C3)" gives sheet Sheet1
        // and range A1:C3.
        if (trimmed.StartsWith("(") && trimmed.EndsWith(")"))
        {
            trimmed = trimmed.Substring(1, trimmed.Length - 2);
        }

        if (string.IsNullOrWhiteSpace(trimmed)) return false;

        // Unlike BuildPagedGrid, this does not split off a [Book] prefix, so it stays inside
        // sheetName.
        if (trimmed.Contains("!"))
        {
            var parts = trimmed.Split(new[] { '!' }, 2);
            sheetName = parts[0].Trim().Trim('\'', '"');
            range = parts[1].Trim();
        }
        else
        {
            range = trimmed;
        }

        // A query with nothing after '!', such as "Sheet1!", returns false here even though
        // sheetName has already been set.
        return !string.IsNullOrWhiteSpace(range);
    }
}
