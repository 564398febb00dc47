using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OfficeStandIn;
using Xunit;

// Workbook and host data (ComObjectCache, CallSiteHost) on the Office stand-in. Each test starts
// behind the Windows-only search for a running instance: the application it would have found is
// kept with ComObjectCache.AddEntry, as the lookups keep what they find.
public class OfficeDataTests : IDisposable
{
    // Member ids as the program reaches them.
    const int ActiveSheet = 720600091, ActiveWorkbook = 720600622, Worksheets = 720585331, UsedRange = 720600165,
        Rows = 720600181, Columns = 720600142, Count = 720600124, Cells = 720600156, Value = 720600144, Name = 720587885,
        Index = 720587468, RangeAt = 720599541, Address = 720591688, Row = 720597080, Column = 720597074,
        MergeCells = 720597751, MergeArea = 720597719, Formula = 720600999, FormulaSet = 720600629, Selection = 720598517,
        Parent = 720598143, Book = 720600486, Workbooks = 720600462, FullName = 720600310, Hwnd = 720586298,
        Run = 720598573, ConvertFormula = 720600029, FormulaConverted = 720599874, Documents = 720574476,
        VbProject = 720600478, ActiveDocument = 720520527, FirstSetting = 720599560, SecondSetting = 720598678;

    // Result keys.
    const int Ok = 720600887, Message = 720600837, Written = 720600653, Failed = 720600670, Skipped = 720599460,
        SheetKey = 720599724, AddressKey = 720599740, RowCountKey = 720598248, ColumnCountKey = 720598257,
        ShownRowsKey = 720598235, ShownColumnsKey = 720598056, TruncatedKey = 720598074, ValuesKey = 720591931,
        OutputKey = 720598791, NameKey = 720596405, FileKey = 720598969, WorkbookKey = 720598095, ValueKey = 720590695;

    /// <summary>
    /// Member and key names are reached through their ids, as the program reaches them, so the
    /// tests never spell them out.
    /// </summary>
    static string Z(int id) => RuntimeProbe.zc(id);

    readonly string folder = Path.Combine(Path.GetTempPath(), "officedata-" + Guid.NewGuid().ToString("N"));
    readonly string bookPath;
    readonly SheetModel data = new SheetModel("Data", 1);
    readonly SheetModel other = new SheetModel("Other", 2);
    readonly OfficeObject book;
    readonly OfficeObject app;
    readonly OfficeObject project = new OfficeObject();
    readonly ComObjectCache.WindowInfo window;

    public OfficeDataTests()
    {
        Directory.CreateDirectory(folder);
        bookPath = Path.Combine(folder, "Book.xlsm");
        // Fills B2:D5 with row × 10 + column, counted from the top-left cell. B2 holds 11, D3
        // holds 23 and D5 holds 43.
        for (int r = 1; r <= 4; r++)
            for (int c = 1; c <= 3; c++)
                data.Put(r + 1, c + 1, r * 10 + c);
        // The used range must be set to match the filled cells. Several reads below fall back to
        // it.
        data.Sheet.With(Z(UsedRange), data.Range(2, 2, 5, 4));
        other.Put(1, 1, "x");
        other.Sheet.With(Z(UsedRange), other.Range(1, 1, 1, 1));
        OfficeObject sheets = new OfficeObject().WithItem("Data", data.Sheet).WithItem("Other", other.Sheet);
        // Members some lookups reach by id and others by plain name are set both ways through
        // Both.
        book = Both(new OfficeObject(), Name, "Name", "Book.xlsm").With(Z(FullName), bookPath).With("FullName", bookPath)
            .With(Z(Worksheets), sheets).With("Worksheets", sheets).With(Z(ActiveSheet), data.Sheet).With(Z(VbProject), project);
        data.Sheet.With(Z(Book), book);
        OfficeObject books = new OfficeObject().WithItem("Book.xlsm", book);
        // Handle 4242 is the one the handle lookups match. The selection is C3:D4.
        app = new OfficeObject().With(Z(ActiveSheet), data.Sheet).With(Z(ActiveWorkbook), book).With("ActiveWorkbook", book)
            .With(Z(Workbooks), books).With("Workbooks", books).With(Z(Documents), books).With(Z(Hwnd), 4242).With("Hwnd", 4242)
            .With(Z(Selection), data.Range(3, 3, 4, 4)).With(Z(ActiveDocument), book).With(Z(Name), "App");
        window = new ComObjectCache.WindowInfo(app, book);
        // The cache is static. Dispose removes this entry so it does not reach other tests.
        ComObjectCache.AddEntry(bookPath, window);
    }

    public void Dispose()
    {
        ComObjectCache.RemoveByKey(bookPath);
        Directory.Delete(folder, true);
    }

    /// <summary>A formula as the program recognizes one: the hidden prefix, then the body.</summary>
    static string F(string body) => Z(720600924) + body;

    static OfficeObject Both(OfficeObject o, int id, string plain, object value) => o.With(Z(id), value).With(plain, value);

    // ---- 1. Locate ----

    [Fact]
    public void KeptWorkbookIsFoundByPathAndWindowHandleAndAsFirstValid()
    {
        // The path lookup ignores case.
        Assert.Same(window, ComObjectCache.ResolveFile(bookPath.ToUpperInvariant()));
        Assert.Same(window, ComObjectCache.FromHandle(new IntPtr(4242)));
        string emptyPath = Path.Combine(folder, "Gone.xlsm");
        // An entry with neither application nor book is skipped by FindFirstValidEntry.
        ComObjectCache.AddEntry(emptyPath, new ComObjectCache.WindowInfo(null, null));
        try
        {
            Assert.Same(window, ComObjectCache.FindFirstValidEntry());
            // Not kept: the running-object table (ole32) is searched next, fails here, and the
            // lookups answer null.
            Assert.Null(ComObjectCache.ResolveFile(emptyPath));
            Assert.Null(ComObjectCache.FromHandle(new IntPtr(77)));
        }
        finally
        {
            // Removed in finally, because a failed assertion would otherwise leave it in the
            // shared cache.
            ComObjectCache.RemoveByKey(emptyPath);
        }
    }

    [Fact]
    public void SessionCleanupForgetsTheKeptWorkbook()
    {
        // Cleanup forgets the entry kept for the session's document path. The path is reset
        // afterwards so later tests do not inherit it.
        SessionState.SetDocumentPath(bookPath);
        try
        {
            SessionState.CleanupResources();
        }
        finally
        {
            SessionState.SetDocumentPath(null);
        }
        Assert.Null(ComObjectCache.ResolveFile(bookPath));
    }

    [Fact]
    public void HostDocumentAndContextAreFoundByPathAndWindowHandle()
    {
        // The document found is the book's project. GetObject also ignores case in the path.
        Assert.Same(project, CallSiteHost.FindDocument(bookPath));
        Assert.Same(project, CallSiteHost.GetObject(Path.Combine(folder, "BOOK.xlsm")));

        CallSiteHost.HostContext byPath = CallSiteHost.FindHostContext(bookPath);
        Assert.True(byPath.IsPresent());
        Assert.Same(book, byPath.Secondary);
        Assert.Equal("Book.xlsm", byPath.Name);

        CallSiteHost.HostContext byHandle = CallSiteHost.FindByWindowHandle(new IntPtr(4242));
        Assert.Same(book, byHandle.Secondary);
        // An unknown handle gives null, not an empty context.
        Assert.Null(CallSiteHost.FindByWindowHandle(new IntPtr(77)));
    }

    [Fact]
    public void ActiveHostContextIsTheKeptApplicationsActiveDocument()
    {
        // The active object (ole32) and the foreground window (user32) are not there, so the scan
        // of the running instances offers the kept application, with or without the preference.
        Assert.Same(book, CallSiteHost.ResolveHostContext(true).Secondary);
        Assert.Same(book, CallSiteHost.ResolveHostContext(false).Secondary);
    }

    // ---- 2. Read ----

    [Fact]
    public void UsedRangeGridIsCappedByTheCaller()
    {
        // Caps of 2 rows and 10 columns against a 4 × 3 used range give a 2 × 3 grid, 11 to 23.
        // RowIndex and ColumnIndex are positions within the grid: cell [1][2] is 2,3, not its
        // sheet position 3,4.
        DataTable grid = ComObjectCache.BuildGrid(window, 2, 10, false);
        Assert.Equal("Data", grid.SheetName);
        Assert.Equal(1, grid.SheetIndex);
        Assert.Equal(2, grid.RowCount);
        Assert.Equal(3, grid.ColumnCount);
        Assert.Equal(new object[] { 11, 12, 13, 21, 22, 23 }, grid.Cells.SelectMany(r => r.Select(c => c.Value)));
        Assert.Equal(2, grid.Cells[1][2].RowIndex);
        Assert.Equal(3, grid.Cells[1][2].ColumnIndex);

        // Reads the named sheet's used range rather than the active sheet's.
        DataTable named = ComObjectCache.ReadTable(window, "Other", 5, 5);
        Assert.Equal("Other", named.SheetName);
        Assert.Equal("x", named.Cells[0][0].Value);
    }

    [Fact]
    public void SelectionGridGivesNamesAndCountsWhileCellsFallToNull()
    {
        Dictionary<string, object> grid = ComObjectCache.BuildGrid(window);
        Assert.Equal("Book.xlsm", grid[Z(WorkbookKey)]);
        Assert.Equal("Data", grid[Z(SheetKey)]);
        Assert.Equal("$C$3:$D$4", grid[Z(AddressKey)]);
        // The selection C3:D4 spans 2 rows.
        Assert.Equal(2, grid[Z(RowCountKey)]);
        Assert.Equal(false, grid[Z(TruncatedKey)]);
        // Each value is added through List.Add reached by a hidden name, which does not bind: the
        // cell's catch adds null.
        Assert.All((List<List<object>>)grid[Z(ValuesKey)], row => Assert.Equal(new object[] { null, null }, row));
    }

    [Fact]
    public void PagedGridReadsARangeOfANamedBookAndSheet()
    {
        // The book and sheet are named in the address. The address comes back absolute, with B2:C3
        // holding 11, 12, 21 and 22.
        Dictionary<string, object> grid = ComObjectCache.BuildPagedGrid(window, "[Book.xlsm]Data!B2:C3");
        Assert.Equal("Data", grid["sheet"]);
        Assert.Equal("$B$2:$C$3", grid["range"]);
        Assert.Equal(false, grid["truncated"]);
        Assert.Equal(new List<List<object>> { new List<object> { 11, 12 }, new List<object> { 21, 22 } }, grid["values"]);
        // Row 3, column 4 is D3, which holds 23.
        Assert.Equal(23, ComObjectCache.ReadCell(window, 3, 4));
    }

    [Fact]
    public void RecordsAndEntriesDescribeTheOpenBook()
    {
        var books = (List<Dictionary<string, object>>)ComObjectCache.ExtractRecords(window);
        Assert.Equal(bookPath, Assert.Single(books)[Z(FileKey)]);

        var info = (Dictionary<string, object>)ComObjectCache.ReadWorkbookInfo(window);
        Assert.Equal(new object[] { "Book.xlsm", bookPath, "Data" }, new[] { info[Z(WorkbookKey)], info[Z(FileKey)], info[Z(SheetKey)] });

        var sheets = (List<Dictionary<string, object>>)ComObjectCache.ExpandRecords(window);
        Assert.Equal(new object[] { "Data", "Other" }, sheets.Select(s => s[Z(SheetKey)]));
        // A sheet is described by its used range.
        Assert.Equal("$B$2:$D$5", sheets[0][Z(AddressKey)]);

        List<ComObjectCache.ResultEntry> entries = ComObjectCache.ReadEntries(window);
        Assert.Equal(new object[] { "Book.xlsm", "Data", "$C$3:$D$4" }, entries.Select(e => e.First()));
        // Each entry pairs two values: book name with path, sheet with used range, and selection
        // with its cell count (2 × 2 = 4).
        Assert.Equal(new object[] { bookPath, "$B$2:$D$5", 4 }, entries.Select(e => e.Second()));
    }

    [Fact]
    public void FormulasOfARangeOrOfTheUsedRange()
    {
        // Only C2 gets a formula, so B2 reads as null in the result.
        data.Cell(2, 3).With(Z(Formula), F("B2+1"));
        var part = (Dictionary<string, object>)ComObjectCache.ReadFormulas(window, "Data", "B2:C2");
        Assert.Equal(new List<List<object>> { new List<object> { null, F("B2+1") } }, part[Z(720597569)]);

        // With no sheet or range, the active sheet's used range is read: 4 rows.
        var used = (Dictionary<string, object>)ComObjectCache.ReadFormulas(window, null, null);
        Assert.Equal("$B$2:$D$5", used[Z(AddressKey)]);
        Assert.Equal(4, used[Z(ShownRowsKey)]);
    }

    [Fact]
    public void StatisticsReportOfARangeAgainstTheUsedRange()
    {
        // F7:G8 lies outside B2:D5, so there is no overlap and no rows. A range overlapping B2:D5
        // takes another path, checked next.
        Dictionary<string, object> report = ComObjectCache.BuildStatisticsReport(window, "F7:G8");
        Assert.Equal("$F$7:$G$8", report[Z(AddressKey)]);
        Assert.Equal("$B$2:$D$5", report[Z(720597921)]);
        Assert.Null(report[Z(720597902)]);
        Assert.Empty((List<Dictionary<string, object>>)report[Z(720597952)]);
        // Overlapping the used range, the bounds become an address through a hidden format
        // string, whose digits name no range here: the read fails and is wrapped.
        var overlap = Assert.Throws<InvalidOperationException>(() => ComObjectCache.BuildStatisticsReport(window, "A1:C3"));
        Assert.StartsWith(Z(720597661), overlap.Message);
        // A blank range is an argument error, not a wrapped read failure.
        Assert.Throws<ArgumentException>(() => ComObjectCache.BuildStatisticsReport(window, " "));
    }

    [Fact]
    public void MergedAreasInTheRangeAreListedOnce()
    {
        // Merge takes top row, left column, bottom row and right column. B3:C4 lies in the used
        // range, while E1:F1 lies outside it and must not be listed.
        data.Merge(3, 2, 4, 3);
        data.Merge(1, 5, 1, 6);
        // The scan is clipped to the used range B2:D5, whose 4 × 3 = 12 cells are reported. A
        // merged area is reported once, with its top-left value 21 and its 4 cells.
        Dictionary<string, object> found = ComObjectCache.SearchRanges(window, "'Data'!A1:F9");
        Assert.Equal("B2:D5", found[Z(720597902)]);
        var match = Assert.Single((List<Dictionary<string, object>>)found["实际扫描范围"]);
        Assert.Equal("$B$3:$C$4", match["单元格地址"]);
        Assert.Equal(21, match["数据"]);
        Assert.Equal(4, match[Z(720595463)]);
        Assert.Equal(12, found["扫描状态"]);

        // A range wholly outside the used range is an error with zero matches.
        Dictionary<string, object> outside = ComObjectCache.SearchRanges(window, "Data!H8:H9");
        Assert.Equal("error", outside["状态"]);
        Assert.Equal(0, outside["匹配数量"]);
    }

    // ---- 3. Write ----

    [Theory]
    [InlineData("value")]
    [InlineData("formula")]
    [InlineData("list")]
    [InlineData("rows")]
    public void RangeIsWrittenInEachForm(string form)
    {
        // The conversion replaces B2 with R2C2, so a formula that reaches the cell must have
        // passed through it.
        app.WithMethod(Z(ConvertFormula), a => ((string)a[0]).Replace("B2", "R2C2"));
        // The arguments are positional, and each case fills exactly one of them. The list 1 to 4
        // fills A1:B2 row by row, leaving 4 in B2.
        Dictionary<string, object> result = ComObjectCache.WriteRange(window, "Other!A1:B2", null,
            form == "value" ? 7 : null,
            form == "formula" ? F("B2*2") : null,
            form == "list" ? new List<object> { 1, 2, 3, 4 } : null,
            null,
            form == "rows" ? new List<IList<object>> { new List<object> { 1, 2 }, new List<object> { 3, 4 } } : null,
            null);
        Assert.Equal(true, result[Z(Ok)]);
        Assert.Equal(4, result[Z(Written)]);
        Assert.Equal("Other", result[Z(SheetKey)]);
        Assert.Equal("$A$1:$B$2", result[Z(AddressKey)]);
        OfficeObject last = other.Cell(2, 2);
        if (form == "formula")
            Assert.Equal(F("R2C2*2"), last.GetValue(Z(FormulaConverted)));
        else
            Assert.Equal(form == "value" ? 7 : 4, last.GetValue(Z(Value)));
    }

    [Fact]
    public void WriteCountsWrittenFailedAndSkippedCells()
    {
        // F1:G2 on Data. The cell set throws for its cell 2,2, which is G2.
        OfficeObject range = data.Range(1, 6, 2, 7);
        OfficeObject cellSet = (OfficeObject)range.GetValue(Z(Cells));
        cellSet.WithIndexer(i => (int)i[0] == 2 && (int)i[1] == 2 ? throw new InvalidOperationException("locked") : data.Cell((int)i[0], 5 + (int)i[1]));
        // Any address resolves to this prepared range, so the write meets the throwing cell.
        data.Sheet.With(Z(RangeAt), new OfficeObject().WithIndexer(i => range));

        // The formulas map to F1, G1, F2 and G2. The blank at G1 is skipped, G2 throws and counts
        // as failed, and F1 and F2 are written: 2, 1, 1.
        Dictionary<string, object> result = ComObjectCache.WriteRange(window, "F1:G2", null, null, null, null,
            new List<string> { F("1"), " ", F("2"), F("3") }, null, null);
        Assert.Equal(true, result[Z(Ok)]);
        Assert.Equal(new object[] { 2, 1, 1 }, new[] { result[Z(Written)], result[Z(Failed)], result[Z(Skipped)] });
        Assert.Equal(F("2"), data.Cell(2, 6).GetValue(Z(FormulaSet)));
    }

    [Theory]
    [InlineData("none", 720600916)]
    [InlineData("both", 720600831)]
    [InlineData("short list", 720599224)]
    [InlineData("too many cells", 720599336)]
    [InlineData("formula without prefix", 720599848)]
    [InlineData("bad target", 720599532)]
    public void WriteRefusesInputAsTheCodeRefusesIt(string input, int message)
    {
        // A1:B2600 holds 2 × 2600 = 5200 cells; "()" is no address at all.
        string target = input == "too many cells" ? "A1:B2600" : input == "bad target" ? "()" : "A1:B2";
        Dictionary<string, object> result = ComObjectCache.WriteRange(window, target, null,
            input == "both" || input == "too many cells" || input == "bad target" ? 5 : null,
            input == "both" ? F("1") : null,
            input == "short list" ? new List<object> { 1 } : null,
            input == "formula without prefix" ? new List<string> { F("1"), "2", F("3"), F("4") } : null,
            null, null);
        Assert.Equal(false, result[Z(Ok)]);
        Assert.StartsWith(Z(message), (string)result[Z(Message)]);
        Assert.Equal(0, result[Z(Written)]);
        // No refusal may write anything, so A1 stays empty.
        Assert.Null(data.Cell(1, 1).GetValue(Z(Value)));
    }

    // ---- 4. Run a macro ----

    sealed class MacroApp
    {
        /// <summary>
        /// Each Run records its first and second arguments and both settings as they stood during
        /// the call.
        /// </summary>
        public readonly List<object[]> Calls = new List<object[]>();
        public readonly OfficeObject App;

        public MacroApp(OfficeObject workbooks, Func<object[], object> run)
        {
            // The settings start true and false, so the tests can check that both come back after
            // the run.
            App = new OfficeObject().With(Z(FirstSetting), true).With(Z(SecondSetting), false).With(Z(Workbooks), workbooks);
            App.WithMethod(Z(Run), a =>
            {
                Calls.Add(new[] { a[0], a.Length > 1 ? a[1] : null, App.GetValue(Z(FirstSetting)), App.GetValue(Z(SecondSetting)) });
                return run(a);
            });
        }
    }

    [Fact]
    public void MacroRunsWithItsArgumentsAndOutputAndSettingsComeBack()
    {
        string exportPath = PathResolver.GetExportScriptPath(bookPath);
        Directory.CreateDirectory(Path.GetDirectoryName(exportPath));
        // Stale content must be replaced by the macro's output. Reading "done" shows the output
        // was read after the run.
        File.WriteAllText(exportPath, "stale");
        // The workbook collection holds the book, so the book with the given path is found.
        var macro = new MacroApp(new OfficeObject().WithItem(1, book), a =>
        {
            if ((string)a[0] == Z(720598731))
                File.WriteAllText(exportPath, "done");
            return null;
        });

        Dictionary<string, object> result = ComObjectCache.RunMacro(new ComObjectCache.WindowInfo(macro.App, book), bookPath, "Module1.Report", new List<object> { 1, "two" });
        Assert.Equal(true, result[Z(Ok)]);
        Assert.Equal("done", result[Z(OutputKey)]);
        Assert.False(result.ContainsKey(Z(720597303)));
        // The run: the preliminary call (the short-name separator is hidden, so the whole name),
        // the macro with its arguments (bound as one array), the closing call; both settings off
        // during the run. The open workbook with the given path is found, and the name is
        // qualified with it through a hidden format (its digits here).
        Assert.Equal(new object[] { Z(720598567), "Module1.Report", false, false }, macro.Calls[0]);
        Assert.Equal(Z(720598731), macro.Calls[1][0]);
        Assert.Equal(new object[] { 1, "two" }, macro.Calls[1][1]);
        Assert.Equal(new object[] { false, false }, macro.Calls[1].Skip(2));
        Assert.Equal(Z(720597487), macro.Calls[2][0]);
        Assert.Equal(true, macro.App.GetValue(Z(FirstSetting)));
        Assert.Equal(false, macro.App.GetValue(Z(SecondSetting)));
    }

    [Fact]
    public void FailingMacroIsReportedAndSettingsComeBack()
    {
        var macro = new MacroApp(new OfficeObject(), a => (string)a[0] == "Broken" ? throw new InvalidOperationException("boom") : null);
        // No book is given. The macro's exception text appears in the message, and the settings
        // come back even after a throw.
        Dictionary<string, object> result = ComObjectCache.RunMacro(new ComObjectCache.WindowInfo(macro.App, null), bookPath, "Broken", null);
        Assert.Equal(false, result[Z(Ok)]);
        Assert.StartsWith(Z(720597345), (string)result[Z(Message)]);
        Assert.Contains("boom", (string)result[Z(Message)]);
        Assert.Equal(true, macro.App.GetValue(Z(FirstSetting)));
        Assert.Equal(false, macro.App.GetValue(Z(SecondSetting)));

        // A blank macro name and a missing application are each refused with their own message.
        Dictionary<string, object> blank = ComObjectCache.RunMacro(window, bookPath, " ", null);
        Assert.Equal(Z(720598864), blank[Z(Message)]);
        Assert.Equal(Z(720598806), ComObjectCache.RunMacro(new ComObjectCache.WindowInfo(null, null), bookPath, "M", null)[Z(Message)]);
    }

    // ---- 5. Host tools ----

    [Fact]
    public void HostToolsListDescribeLookUpAndRead()
    {
        // ReadValue with a limit of 5 gives "Hello" and marks the text truncated.
        book.With("Content", new OfficeObject().With(Z(720587166), "Hello host"));
        CallSiteHost.HostContext host = CallSiteHost.FindHostContext(bookPath);

        var documents = (List<Dictionary<string, object>>)CallSiteHost.ExtractEntries(host);
        Assert.Equal("Book.xlsm", Assert.Single(documents)[Z(NameKey)]);

        var described = (Dictionary<string, object>)CallSiteHost.DescribeWindow(host);
        Assert.Equal(new object[] { "Book.xlsm", bookPath, 4242 }, new[] { described[Z(NameKey)], described[Z(FileKey)], described[Z(720579276)] });

        Assert.Equal(bookPath, ((Dictionary<string, object>)CallSiteHost.LookupMember(host, Z(FullName)))[Z(ValueKey)]);
        // Not a member of the document: read from the application; an object is given as text.
        Assert.Equal(4242, ((Dictionary<string, object>)CallSiteHost.LookupMember(host, Z(Hwnd)))[Z(ValueKey)]);
        // An object value is reported as its type's full name.
        Assert.Equal(typeof(OfficeObject).FullName, ((Dictionary<string, object>)CallSiteHost.LookupMember(host, Z(Selection)))[Z(ValueKey)]);
        Assert.Throws<ArgumentException>(() => CallSiteHost.LookupMember(host, " "));

        var text = (Dictionary<string, object>)CallSiteHost.ReadValue(host, 5);
        Assert.Equal("Hello", text[Z(720597730)]);
        Assert.Equal(true, text[Z(TruncatedKey)]);
    }

    [Fact]
    public void HostMacroRunsThroughTheMacroRunner()
    {
        var macro = new MacroApp(new OfficeObject(), a => null);
        // The context is built directly, not looked up, so only the macro runner is exercised.
        CallSiteHost.HostContext host = new CallSiteHost.HostContext(macro.App, book, "Book.xlsm", "kept");
        var result = (Dictionary<string, object>)CallSiteHost.ExecuteAndReport(host, bookPath, "Main", null);
        Assert.Equal(true, result[Z(Ok)]);
        // Calls[0] is the preliminary call; the macro itself is Calls[1].
        Assert.Equal("Main", macro.Calls[1][0]);
        Assert.Equal(true, macro.App.GetValue(Z(FirstSetting)));
    }

    // ---- Faults ----

    [Fact]
    public void ReadFailuresAreWrappedWithTheirCause()
    {
        // An application without members makes the read fail. The message carries row, column and
        // the cause's message.
        var cell = Assert.Throws<InvalidOperationException>(() => ComObjectCache.ReadCell(new ComObjectCache.WindowInfo(new OfficeObject(), null), 2, 3));
        Assert.NotNull(cell.InnerException);
        Assert.Equal(string.Format(Z(720601038), 2, 3, cell.InnerException.Message), cell.Message);
        Assert.Throws<InvalidOperationException>(() => ComObjectCache.ReadTable(window, "Missing", 5, 5));
        Assert.Throws<InvalidOperationException>(() => ComObjectCache.BuildGrid(new ComObjectCache.WindowInfo(null, null), 1, 1, false));
        Assert.Throws<ArgumentException>(() => ComObjectCache.BuildPagedGrid(window, " "));
        // The unknown book's name appears in the message.
        var paged = Assert.Throws<InvalidOperationException>(() => ComObjectCache.BuildPagedGrid(window, "[Nope.xlsm]Data!A1"));
        Assert.Contains("Nope.xlsm", paged.Message);
    }
}
