using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeStandIn;
using soldador;
using Xunit;

// The MCP server on 127.0.0.1 at a free port, reached by real HTTP requests over TCP. Paths,
// methods and keys are hidden strings (digits here). HttpListener's paths always begin with "/",
// so the digit paths only match in the TCP fallback, which takes the path as the request line
// gives it: the JSON-RPC tests start that fallback, as Start does when HttpListener is missing.
// The tools work on an Office stand-in kept by ComObjectCache (where the Windows-only search for
// a running instance keeps what it finds) and on the VBE stand-in.
public class McpTests : IDisposable
{
    // Office members as the program reaches them.
    const int ActiveSheet = 720600091, ActiveWorkbook = 720600622, Worksheets = 720585331, UsedRange = 720600165,
        Rows = 720600181, Columns = 720600142, Count = 720600124, Cells = 720600156, Value = 720600144, Name = 720587885,
        Index = 720587468, RangeAt = 720599541, Address = 720591688, Row = 720597080, Column = 720597074, Formula = 720600999,
        Selection = 720598517, Parent = 720598143, Book = 720600486, Workbooks = 720600462, FullName = 720600310,
        Hwnd = 720586298, Run = 720598573, Documents = 720574476, MergeCells = 720597751;

    const int RpcPath = 720573106, MessagePath = 720573399, SsePath = 720572624, GetMethod = 720585808,
        MethodKey = 720570573, ParamsKey = 720570587, Initialize = 720570414, ListTools = 720570425, CallToolMethod = 720570376,
        Notification = 720570395, NameKey = 720596405, ArgumentsKey = 720579043, ContentKey = 720577032, TextKey = 720597730,
        IsErrorKey = 720579424, Ok = 720600887;

    /// <summary>
    /// Turns an id into the program's own string, so test and program always use the same text.
    /// </summary>
    static string Z(int id) => StringDecoder.zc(id);

    readonly int port;
    readonly McpServer server;
    readonly string folder = Path.Combine(Path.GetTempPath(), "mcp-" + Guid.NewGuid().ToString("N"));
    readonly string bookPath;
    readonly SheetModel data = new SheetModel("Data", 1);
    readonly SheetModel other = new SheetModel("Other", 2);
    readonly OfficeObject book;
    readonly OfficeObject app;
    readonly VBE vbe = new VBE();
    readonly VBProject project;
    readonly List<object[]> runs = new List<object[]>();

    public McpTests()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so the server can bind it; the
        // port is only known free at the moment of the probe.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new McpServer(null, port);

        Directory.CreateDirectory(folder);
        bookPath = Path.Combine(folder, "Book.xlsm");
        project = vbe.VBProjects.Add(new VBProject("VBAProject", bookPath));
        VBComponent module = project.VBComponents.Add(1);
        module.CodeModule.InsertLines(1, "Sub Report()\r\nEnd Sub");
        // Data holds r * 10 + c at B2:D5, e.g. B2 = 11, C3 = 22, D5 = 43. The tests expect exactly
        // these values and "$B$2:$D$5".
        for (int r = 1; r <= 4; r++)
            for (int c = 1; c <= 3; c++)
                data.Put(r + 1, c + 1, r * 10 + c);
        data.Sheet.With(Z(UsedRange), data.Range(2, 2, 5, 4));
        // The formula tool test reads this cell back.
        data.Cell(2, 3).With(Z(Formula), "=B2+1");
        other.Put(1, 1, "x");
        other.Sheet.With(Z(UsedRange), other.Range(1, 1, 1, 1));
        OfficeObject sheets = new OfficeObject().WithItem("Data", data.Sheet).WithItem("Other", other.Sheet);
        // Members are set both under the program's id and under the plain name, since the program
        // reaches some members one way and some the other.
        book = Both(new OfficeObject(), Name, "Name", "Book.xlsm").With(Z(FullName), bookPath).With("FullName", bookPath)
            .With(Z(Worksheets), sheets).With("Worksheets", sheets).With(Z(ActiveSheet), data.Sheet).With("VBProject", project).With(Z(720600478), project)
            .With("Content", new OfficeObject().With(Z(720587166), "Hello host"));
        data.Sheet.With(Z(Book), book);
        OfficeObject books = new OfficeObject().WithItem("Book.xlsm", book);
        // Hwnd 4242 is the handle the window tests expect to see pinned. Selection C3:D4 is what
        // the selection tool returns.
        app = new OfficeObject().With(Z(ActiveSheet), data.Sheet).With(Z(ActiveWorkbook), book).With("ActiveWorkbook", book).With(Z(Workbooks), books)
            .With("Workbooks", books).With(Z(Documents), books).With(Z(Hwnd), 4242).With(Z(Selection), data.Range(3, 3, 4, 4))
            .WithMethod(Z(Run), RunMacro);
        ComObjectCache.AddEntry(bookPath, new ComObjectCache.WindowInfo(app, book));
    }

    public void Dispose()
    {
        // SessionState is static, so everything a test may set is cleared here to keep it from
        // leaking into the next test.
        server.Stop();
        ComObjectCache.RemoveByKey(bookPath);
        SessionState.Vbe = null;
        SessionState.SetSyncServer(null);
        SessionState.SetSyncService(null);
        SessionState.SetProjectId(null);
        SessionState.SetDocumentPath(null);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Application.Run on the stand-in: records the call; a macro of this workbook
    /// ('Book.xlsm'!Module.Procedure) runs when its module in the VBE project declares the
    /// procedure, as Office runs it, and fails otherwise.
    /// </summary>
    object RunMacro(object[] args)
    {
        // Recorded before any check, so failing runs appear in runs too.
        runs.Add(args);
        string macro = (string)args[0];
        if (!macro.StartsWith("'Book.xlsm'!")) return null;
        // Substring(12) drops "'Book.xlsm'!", which is 12 characters; the rest splits into module
        // and procedure.
        string[] parts = macro.Substring(12).Split('.');
        VBComponent module = project.VBComponents.Cast<VBComponent>().FirstOrDefault(c => c.Name == parts[0]);
        // A missing module gives empty code, so the match below fails and the call throws.
        string code = module == null ? "" : module.CodeModule.Lines[1, module.CodeModule.CountOfLines];
        // \b keeps a procedure "Main" from matching "MainX".
        if (!Regex.IsMatch(code, @"(Sub|Function)\s+" + parts[1] + @"\b")) throw new InvalidOperationException("Cannot run the macro '" + macro + "'");
        return "ran " + parts[1];
    }

    static OfficeObject Both(OfficeObject o, int id, string plain, object value) => o.With(Z(id), value).With(plain, value);

    /// <summary>
    /// Reached by reflection, so renaming the private method breaks every test that calls this.
    /// </summary>
    void StartTcpFallback() =>
        typeof(McpServer).GetMethod("StartTcpListener", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, null);

    /// <summary>
    /// The fallback splits its head at a hidden separator and reads the length from a hidden
    /// header name, so the body is what arrives with the head: the request goes in one write.
    /// Extra header lines go between hidden separators.
    /// </summary>
    TcpClient Open(string method, string path, string body, string headers = "")
    {
        var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
        // Content-Length is the UTF-8 byte count, not the character count, so non-ASCII bodies
        // keep the right length.
        byte[] request = Encoding.UTF8.GetBytes($"{method} {path} HTTP/1.1{headers}\r\nHost: 127.0.0.1:{port}\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}");
        client.GetStream().Write(request, 0, request.Length);
        return client;
    }

    /// <summary>One request; the fallback answers and closes the connection.</summary>
    string Send(string method, string path, string body = "", string headers = "")
    {
        // ReadToEnd ends when the server closes the connection; the 20 s ReceiveTimeout bounds a
        // stalled read.
        using (TcpClient client = Open(method, path, body, headers))
            return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
    }

    static string Body(string response) => response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);

    /// <summary>
    /// The id is always 7, so answers can be checked for echoing it.
    /// </summary>
    static string Request(int method, JObject parameters = null) =>
        new JObject { [Z(MethodKey)] = Z(method), [Z(ParamsKey)] = parameters, ["id"] = 7 }.ToString();

    JObject Rpc(int method, JObject parameters = null) => JObject.Parse(Body(Send("POST", Z(RpcPath), Request(method, parameters))));

    /// <summary>tools/call: the text of the tool result and its error flag.</summary>
    (string Text, bool IsError) Call(int tool, JObject arguments = null)
    {
        JObject result = (JObject)Rpc(CallToolMethod, new JObject { [Z(NameKey)] = Z(tool), [Z(ArgumentsKey)] = arguments ?? new JObject() })["result"];
        return ((string)result[Z(ContentKey)][0][Z(TextKey)], (bool)result[Z(IsErrorKey)]);
    }

    // ---- 1. Protocol ----

    [Fact]
    public void JsonRpcMethodsAnswerAsTheProtocolSays()
    {
        StartTcpFallback();

        JObject init = Rpc(Initialize);
        Assert.Equal(7, (int)init["id"]);
        Assert.Equal(Z(720571272), (string)init["result"][Z(720571298)]);
        Assert.False((bool)init["result"][Z(720571291)][Z(720571364)][Z(720571384)]);

        JArray tools = (JArray)Rpc(ListTools)["result"][Z(720571364)];
        int[] names = { 720571024, 720570884, 720569788, 720569799, 720569568, 720570177, 720570101, 720569982, 720568511, 720568515,
            720569245, 720584655, 720583566, 720583545, 720583213, 720583267, 720582037, 720581997, 720581771, 720582439, 720582350,
            720581003, 720581387, 720581358, 720580010, 720579954, 720579585, 720580541, 720580564, 720580279, 720580304, 720580175 };
        // Assert.Equal compares sequences, so the order of the tools matters as well as the names.
        Assert.Equal(names.Select(Z), tools.Select(t => (string)t[Z(NameKey)]));
        Assert.All(tools, t => Assert.Equal(Z(720578973), (string)t[Z(720578995)][Z(720590447)]));
        // tools[8] is the ninth name; its input properties must come in exactly this order.
        Assert.Equal(new[] { Z(720598969), Z(720597847), Z(720597673) },
            ((JObject)tools[8][Z(720578995)][Z(720578960)]).Properties().Select(p => p.Name));

        // A notification gets a fixed body rather than a JSON-RPC result.
        Assert.Equal(Z(720570491), Body(Send("POST", Z(RpcPath), Request(Notification))));

        JObject unknown = Rpc(1);
        // -32601 is JSON-RPC's method-not-found code; the message ends with the unknown method.
        Assert.Equal(-32601, (int)unknown["error"]["code"]);
        Assert.Equal(7, (int)unknown["id"]);
        Assert.Equal(Z(720570482) + "1", (string)unknown["error"]["message"]);

        // An unparseable body answers -32603 with a null id, since no id could be read.
        JObject broken = JObject.Parse(Body(Send("POST", Z(RpcPath), "{not json")));
        Assert.Equal(-32603, (int)broken["error"]["code"]);
        Assert.Equal(JTokenType.Null, broken["id"].Type);
        Assert.StartsWith(Z(720570453), (string)broken["error"]["message"]);
    }

    // ---- 2. SSE ----

    [Fact]
    public void SseStreamReceivesWhatIsPostedToTheMessageEndpoint()
    {
        StartTcpFallback();
        using (TcpClient stream = Open(Z(GetMethod), Z(SsePath), ""))
        {
            var reader = new StreamReader(stream.GetStream(), Encoding.UTF8);
            // Reads until the terminator or the end of the stream, so a closed stream returns what
            // came instead of looping.
            string head = ReadUntil(reader, "\n\n");
            Assert.Equal(Z(720572453) + "\n\n", head);

            // The POST itself gets only a fixed reply; the JSON-RPC answer travels on the SSE
            // stream.
            Assert.Equal(Z(720573204), Send("POST", Z(MessagePath), Request(Initialize)));

            string eventText = ReadUntil(reader, Z(720573213));
            Assert.StartsWith(Z(720573241), eventText);
            // Strips the event prefix and terminator to leave the JSON.
            JObject posted = JObject.Parse(eventText.Substring(Z(720573241).Length, eventText.Length - Z(720573241).Length - Z(720573213).Length));
            Assert.Equal(Z(720571272), (string)posted["result"][Z(720571298)]);
        }
    }

    static string ReadUntil(StreamReader reader, string end)
    {
        var text = new StringBuilder();
        while (!text.ToString().EndsWith(end, StringComparison.Ordinal))
        {
            int c = reader.Read();
            if (c < 0) break;
            text.Append((char)c);
        }
        return text.ToString();
    }

    // ---- 3. Transports ----

    [Fact]
    public void TcpFallbackRoutesByMethodAndPath()
    {
        StartTcpFallback();
        Assert.True(server.IsRunning);
        Assert.Equal(Z(720572690), Send("OPTIONS", Z(RpcPath)));
        Assert.Equal(Z(720572946), Send("GET", Z(RpcPath)));
        // A path other than the RPC path gets the same answer as a GET.
        Assert.Equal(Z(720572946), Send("POST", "/other", Request(Initialize)));
        string answer = Send("POST", Z(RpcPath), Request(Initialize));
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", answer);
        // The stated Content-Length must equal the UTF-8 byte count of the body.
        Assert.Equal(Encoding.UTF8.GetByteCount(Body(answer)), int.Parse(answer.Split('\n').First(l => l.StartsWith("Content-Length")).Split(':')[1]));
    }

    [Fact]
    public void HttpListenerAnswersPreflightAndUnknownPaths()
    {
        // Start uses HttpListener here; a null LastStartError shows it did not fall back to TCP.
        server.Start();
        Assert.True(server.IsRunning);
        Assert.Null(server.LastStartError);
        using (var http = new HttpClient())
        {
            HttpResponseMessage preflight = http.SendAsync(new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{port}/x")).Result;
            Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
            Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // "/720573106" is not the hidden path "720573106".
            HttpResponseMessage post = http.PostAsync($"http://127.0.0.1:{port}/{Z(RpcPath)}", new StringContent(Request(Initialize))).Result;
            Assert.Equal(HttpStatusCode.NotFound, post.StatusCode);
            Assert.Equal("Not Found", post.Content.ReadAsStringAsync().Result);
            var foreign = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/x") { Content = new StringContent(Request(Initialize)) };
            foreign.Headers.Add("Origin", "http://example.com");
            // A foreign Origin is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, http.SendAsync(foreign).Result.StatusCode);
        }
        server.Stop();
        Assert.False(server.IsRunning);
    }

    [Fact]
    public void TcpFallbackRefusesPagesOfOtherSites()
    {
        StartTcpFallback();
        // The same write is sent twice, differing only in the Origin header.
        string write = Request(CallToolMethod, new JObject { [Z(NameKey)] = Z(720569245), [Z(ArgumentsKey)] = JObject.Parse("{'720572900': 'Other!A1', '720590695': 9}") });
        Assert.StartsWith("HTTP/1.1 403 ", Send("POST", Z(RpcPath), write, Z(720571530) + "Origin: http://example.com" + Z(720571530)));
        // The refused request changed nothing.
        Assert.Equal("x", other.Cell(1, 1).GetValue(Z(Value)));
        Assert.StartsWith("HTTP/1.1 200 ", Send("POST", Z(RpcPath), write, Z(720571530) + "Origin: http://localhost:3000" + Z(720571530)));
        // 9 reads back as long because Newtonsoft parses JSON integers as Int64.
        Assert.Equal(9L, other.Cell(1, 1).GetValue(Z(Value)));
    }

    // ---- 4. Workbook tools ----

    /// <summary>The tool's result as compact JSON (a failure flagged by the tool is asserted absent).</summary>
    string CallOk(int tool, string arguments)
    {
        (string text, bool isError) = Call(tool, JObject.Parse(arguments));
        Assert.False(isError, text);
        return JToken.Parse(text).ToString(Formatting.None);
    }

    [Theory]
    [InlineData(720571024, "{}", "Book.xlsm")]
    [InlineData(720570884, "{'720598969': '*'}", "\"Data\"")]
    [InlineData(720569788, "{}", "$B$2:$D$5")]
    [InlineData(720569799, "{'720569678': 1}", "\"RowCount\":1,\"ColumnCount\":3")]
    [InlineData(720569799, "{'720599724': 'Other'}", "\"Value\":\"x\"")]
    [InlineData(720569568, "{'720572900': 'Data!B2:C3'}", "[[11,12],[21,22]]")]
    [InlineData(720570177, "{}", "$C$3:$D$4")]
    [InlineData(720570101, "{}", "$B$2:$D$5")]
    [InlineData(720568511, "{'720597847': 3, '720597673': 4}", "\"720590695\":23")]
    [InlineData(720568515, "{'720597847': 2, '720597673': 3}", "\"720599740\":\"$C$2\"")]
    [InlineData(720581771, "{'720572900': 'F7:G8'}", "$F$7:$G$8")]
    [InlineData(720582439, "{'720599724': 'Data', '720572900': 'B2:C2'}", "=B2+1")]
    [InlineData(720582350, "{'720572900': 'Data!A1:F9'}", "B2:D5")]
    public void WorkbookReadToolsReturnTheCells(int tool, string arguments, string expected)
    {
        StartTcpFallback();
        // '*' is replaced by the JSON-quoted path, so backslashes in a Windows path stay escaped.
        Assert.Contains(expected, CallOk(tool, arguments.Replace("'*'", JsonConvert.ToString(bookPath))));
    }

    [Fact]
    public void WriteToolChangesTheCells()
    {
        StartTcpFallback();
        // Two cells and two values; 5 comes back as 5L, since JSON integers parse as Int64.
        string result = CallOk(720569245, "{'720572900': 'Other!A1:B1', '720590695': [5, 'six']}");
        Assert.Contains("\"720600887\":true", result);
        Assert.Equal(5L, other.Cell(1, 1).GetValue(Z(Value)));
        Assert.Equal("six", other.Cell(1, 2).GetValue(Z(Value)));
    }

    [Theory]
    [InlineData(720584655, "{'720583142': 'workbook', '720582738': [1, 'two']}")]
    [InlineData(720583566, "{'720582738': [1, 'two']}")]
    [InlineData(720584655, "{'720583142': 'host', '720582837': '*', '720582738': [1, 'two']}")]
    [InlineData(720583545, "{'720582837': '*', '720582738': [1, 'two']}")]
    public void MacroToolsRunTheMacro(int tool, string arguments)
    {
        StartTcpFallback();
        JObject args = JObject.Parse(arguments.Replace("'*'", JsonConvert.ToString(bookPath)).Replace("workbook", Z(720574855)).Replace("host", Z(720582816)));
        // Given with '!', which the tool turns into '.'.
        args[Z(720598816)] = "Module1!Report";
        string result = CallOk(tool, args.ToString());
        Assert.Contains("\"720600887\":true", result);
        // The name with '!' made '.', then qualified with the workbook (a hidden format: its digits).
        Assert.Equal(new object[] { Z(720598567), "Module1.Report" }, runs[0]);
        Assert.Equal(new object[] { Z(720598731), new object[] { 1L, "two" } }, runs[1]);
    }

    // ---- 5. VBE tools and the run-code tool ----

    [Theory]
    [InlineData(true, "非前台")]
    [InlineData(false, "Excel 模式下无 VBE 主窗口")]
    public void VbeWindowStatusTool(bool withVbe, string status)
    {
        StartTcpFallback();
        SessionState.Vbe = withVbe ? vbe : null;
        JObject result = JObject.Parse(Call(720583213).Text);
        // The stand-in VBE has no main window handle: 0, so it is never the foreground window.
        Assert.Equal(0, (int)result[Z(720579276)]);
        Assert.Equal(status, (string)result[Z(720579266)]);
        Assert.False((bool)result[Z(720579119)]);
        Assert.Equal(Z(720579128), (string)result["message"]);
    }

    // user32 resolves here to Mono's small stand-in library, which has SetWindowPos (it accepts any
    // handle) but neither GetWindowPlacement nor FindWindow: the info tools and the VBE's
    // always-on-top report that failure; the others pin the handle the application gives.
    [Theory]
    [InlineData(720583267, "{}", "\"720600887\":false,\"message\":\"GetWindowPlacement")]
    [InlineData(720580304, "{'720582837': '*'}", "\"720600887\":false,\"message\":\"GetWindowPlacement")]
    [InlineData(720581997, "{'720594029': true}", "\"720600887\":false,\"message\":\"FindWindow")]
    [InlineData(720582037, "{'720594029': true}", "\"720600887\":true,\"720579276\":4242,\"720594029\":true")]
    [InlineData(720580175, "{'720582837': '*', '720594029': false}", "\"720600887\":true,\"720579276\":4242,\"720594029\":false")]
    public void WindowToolsGoThroughUser32(int tool, string arguments, string expected)
    {
        StartTcpFallback();
        SessionState.Vbe = vbe;
        // StartsWith on "{" + expected, so the order of the keys is part of the check.
        Assert.StartsWith("{" + expected, CallOk(tool, arguments.Replace("'*'", JsonConvert.ToString(bookPath))));
    }

    [Theory]
    [InlineData("Sub Main()\r\n  x = 1\r\nEnd Sub", null, null, "'Book.xlsm'!720578385.Main", "ran Main")]
    [InlineData("Option Explicit\r\nFunction A()\r\nEnd Function\r\nSub B()\r\nEnd Sub", "Temp", "B", "'Book.xlsm'!Temp.B", "ran B")]
    [InlineData("Sub Main()\r\nEnd Sub", "Temp", "Other", null, "Cannot run the macro ''Book.xlsm'!Temp.Other'")]
    [InlineData("Sub Main()\r\nEnd Sub", "Module1", null, null, "Name conflicts with existing module, project, or object library")]
    public void RunCodeToolRunsTheCodeAsAModuleOfTheProject(string code, string module, string entry, string macro, string outcome)
    {
        StartTcpFallback();
        (string text, bool isError) = Call(720569982, new JObject { [Z(720568638)] = code, [Z(720597474)] = module, [Z(720568679)] = entry });
        if (macro == null)
        {
            Assert.True(isError);
            Assert.Equal(Z(720578187) + outcome, text);
        }
        else
        {
            Assert.False(isError, text);
            JObject result = JObject.Parse(text);
            Assert.Equal(macro, (string)result[Z(720598816)]);
            Assert.Equal(outcome, (string)result[Z(720590695)]);
        }
        // The module is removed again; the project keeps only its own.
        Assert.Equal(new[] { "Module1" }, project.VBComponents.Cast<VBComponent>().Select(c => c.Name));
    }

    [Fact]
    public void BackupToolsArchiveListAndRestoreTheProjects()
    {
        StartTcpFallback();
        SessionState.Vbe = vbe;
        // The export folder is derived from the workbook path.
        string exportPath = PathResolver.GetExportPath(bookPath);

        // Every project: its export folder does not exist yet, so there is nothing to archive and
        // the project is exported.
        JToken first = JArray.Parse(CallOk(720581387, "{}")).Single();
        Assert.True((bool)first[Z(Ok)]);
        Assert.Empty(first["archives"]);
        Assert.True(File.Exists(Path.Combine(exportPath, "export_list.json")));

        // One project by its document: the export is archived, then written anew.
        JObject one = JObject.Parse(CallOk(720580010, new JObject { [Z(720579856)] = bookPath }.ToString()));
        Assert.True((bool)one[Z(Ok)]);
        string archive = (string)one["archives"].Single();
        Assert.Equal(Path.Combine(exportPath, "backups"), Path.GetDirectoryName(archive));
        // The list tool maps each document path to its archives.
        Assert.Equal(archive, (string)JObject.Parse(CallOk(720581358, "{}"))[bookPath].Single());

        // Restore: the archived code comes back into the project.
        CodeModule code = project.VBComponents.Item("Module1").CodeModule;
        code.DeleteLines(1, code.CountOfLines);
        code.InsertLines(1, "Sub Changed()\r\nEnd Sub");
        JObject restored = JObject.Parse(CallOk(720579954, new JObject { [Z(720579800)] = archive }.ToString()));
        Assert.True((bool)restored[Z(Ok)]);
        code = project.VBComponents.Item("Module1").CodeModule;
        Assert.Equal("Sub Report()\r\nEnd Sub", code.Lines[1, code.CountOfLines]);

        // An unknown archive fails through the ok flag, not as a tool error: CallOk asserts no
        // error.
        JObject unknown = JObject.Parse(CallOk(720579954, new JObject { [Z(720579800)] = Path.Combine(folder, "x.zip") }.ToString()));
        Assert.False((bool)unknown[Z(Ok)]);
    }

    // ---- 6. Host tools ----

    [Theory]
    [InlineData(720579585, "{}", "\"720596405\":\"Book.xlsm\"")]
    [InlineData(720580541, "{}", "\"720579276\":4242")]
    [InlineData(720580564, "{'720580471': '720600310'}", "*")]
    [InlineData(720580279, "{'720580327': 5}", "\"Hello\"")]
    public void HostToolsReadTheHostContext(int tool, string arguments, string expected)
    {
        StartTcpFallback();
        JObject args = JObject.Parse(arguments);
        args[Z(720582837)] = bookPath;
        // "*" stands for the JSON-quoted book path.
        Assert.Contains(expected == "*" ? JsonConvert.ToString(bookPath) : expected, CallOk(tool, args.ToString()));
    }

    // ---- 7. Sync ----

    [Fact]
    public async Task SyncToolReachesTheEditorThenTheService()
    {
        StartTcpFallback();
        var sync = new SyncServer();
        sync.Start();
        try
        {
            SessionState.SetSyncServer(sync);
            using (var ws = new ClientWebSocket())
            {
                await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{ConfigLoader.Load().GetSyncPort()}/"), CancellationToken.None);
                await SendWs(ws, SyncMessage.CreateConnect("p1", null, null));
                // Waits up to 5 s (100 × 50 ms) for the server to register the connection, so the
                // tool finds an editor.
                for (int i = 0; i < 100 && !sync.HasConnections(); i++) Thread.Sleep(50);

                // Runs on another task because the call blocks until the editor answers, and this
                // test plays the editor.
                Task<(string Text, bool IsError)> call = Task.Run(() => Call(720581003, new JObject { [Z(720580664)] = "Module1", [Z(720580694)] = true }));
                SyncMessage request;
                // Other messages may arrive first; only the sync request is answered.
                do request = SyncMessage.Deserialize(await ReceiveWs(ws));
                while (request.Type != SyncMessageType.REQUEST_SYNC_TO_VBE);
                Assert.Equal(("Module1", true), (request.ModuleName, request.Force));
                // The response echoes RequestId so the server can match it to the waiting call.
                await SendWs(ws, new SyncMessage
                {
                    Type = SyncMessageType.REQUEST_SYNC_TO_VBE_RESPONSE, ProjectId = "p1", Success = true, Message = "ok", RequestId = request.RequestId,
                    SyncedModules = new List<string> { "Module1" }, SkippedModules = new List<string> { "Sheet1" },
                });

                JObject editor = JObject.Parse((await call).Text);
                Assert.Equal(new object[] { true, "ok", "Module1", "Sheet1", Z(720577194) },
                    new object[] { (bool)editor[Z(Ok)], (string)editor["message"], (string)editor[Z(720577270)][0], (string)editor[Z(720577218)][0], (string)editor[Z(720577082)] });
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
        finally
        {
            sync.Stop();
            SessionState.SetSyncServer(null);
        }

        // With the sync server cleared, the tool falls to the sync service. With no project or
        // document set, it fails.
        SessionState.SetProjectId(null);
        SessionState.SetDocumentPath(null);
        SessionState.SetSyncService(new SyncService(new LauncherOptions(new string[0])));
        JObject service = JObject.Parse(Call(720581003).Text);
        Assert.Equal(new object[] { false, Z(720632785), Z(720577210) }, new object[] { (bool)service[Z(Ok)], (string)service["message"], (string)service[Z(720577082)] });
    }

    /// <summary>
    /// Each send is cancelled after 5 s, so a stalled socket fails the test instead of hanging it.
    /// </summary>
    static Task SendWs(ClientWebSocket ws, SyncMessage message) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.Serialize())), WebSocketMessageType.Text, true, new CancellationTokenSource(5000).Token);

    static async Task<string> ReceiveWs(ClientWebSocket ws)
    {
        // Appends fragments until EndOfMessage; each receive has its own 10 s limit.
        var buffer = new byte[64 * 1024];
        var text = new StringBuilder();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(10000).Token);
            text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
        }
        while (!r.EndOfMessage);
        return text.ToString();
    }

    // ---- 8. Errors ----

    [Theory]
    [InlineData("720568511", "{'720598969': '/nowhere/Other.xlsm'}", false, "720578667/nowhere/Other.xlsm720598149")]
    [InlineData("720568511", "{}", true, "720578628")]
    [InlineData("720579585", "{'720582837': '/nowhere/Other.xlsm'}", false, "720578909/nowhere/Other.xlsm720578748")]
    [InlineData("720579585", "{}", true, "720578711")]
    [InlineData("720584655", "{'720583142': 'other'}", false, "720579059")]
    [InlineData("no_such_tool", "{}", false, "720579170no_such_tool")]
    [InlineData("720580564", "{'720582837': '*', '720580471': ' '}", false, "720579446Member name cannot be empty")]
    public void ErrorsComeBackAsErrorResults(string tool, string arguments, bool noWorkbook, string expected)
    {
        StartTcpFallback();
        // Without the entry, tools that need the workbook find none.
        if (noWorkbook) ComObjectCache.RemoveByKey(bookPath);
        JObject result = (JObject)Rpc(CallToolMethod, new JObject
        {
            [Z(NameKey)] = tool, [Z(ArgumentsKey)] = JObject.Parse(arguments.Replace("'*'", JsonConvert.ToString(bookPath))),
        })["result"];
        // Every case comes back as a tool result flagged as an error, never as a JSON-RPC error.
        Assert.True((bool)result[Z(IsErrorKey)]);
        Assert.StartsWith(expected, (string)result[Z(ContentKey)][0][Z(TextKey)]);
    }
}
