using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using soldador;
using Xunit;

// Each test runs SyncService as Program.Main does (Run on its own thread) with the pipe name
// "ProgramTest" and the ports of the settings (sync 18765, MCP 8766 under the tests' empty HOME),
// and talks to it through real pipe clients (4-byte little-endian length + UTF-8 JSON) and real
// WebSocket clients. The log is read from Console.Out.
public class ServiceTests : IDisposable
{
    private const string Host = "ProgramTest";
    /// <summary>
    /// Pipe.Next reads this key, so it is computed once for every frame comparison.
    /// </summary>
    private static readonly string Type = K(720590447);
    private readonly Log log = new Log();
    private readonly TextWriter originalOut;
    private readonly List<IDisposable> clients = new List<IDisposable>();
    private readonly string dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
    private SyncService service;
    private Thread runThread;

    public ServiceTests()
    {
        Logger.Initialize(2048);
        this.originalOut = Console.Out;
        // The service log is read from Console.Out, so the capture is swapped in before any
        // service starts. Dispose puts the original writer back.
        Console.SetOut(this.log);
        Directory.CreateDirectory(this.dir);
    }

    public void Dispose()
    {
        // Clients are closed first, then the service is asked to stop.
        foreach (IDisposable client in this.clients) client.Dispose();
        if (this.service != null)
        {
            this.service.RequestShutdown();
            // The join is bounded so a Run that never returns cannot hang the test run. Dispose
            // still follows.
            this.runThread.Join(10000);
            this.service.Dispose();
        }
        // The health probe is static and may still be in its pass; let it end inside this test.
        FieldInfo probe = typeof(SyncService).GetField("probeRunning", BindingFlags.NonPublic | BindingFlags.Static);
        SpinWait.SpinUntil(() => (int)probe.GetValue(null) == 0, 5000);
        // SessionState is static and shared by all tests. Every field a test may set is reset so
        // the next test starts empty.
        Connections().Clear();
        SessionState.SetModuleManager(null);
        SessionState.ActiveProject = null;
        SessionState.SetProjectId(null);
        SessionState.SetDocumentPath(null);
        Console.SetOut(this.originalOut);
        Directory.Delete(this.dir, true);
    }

    private static string K(int id) => RuntimeProbe.zc(id);

    /// <summary>Where SessionState keeps the VBE objects it found for connection ids.</summary>
    private static Dictionary<int, object> Connections() =>
        (Dictionary<int, object>)typeof(SessionState).GetField("connections", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    private void Start(params string[] args)
    {
        // Host comes first and caller arguments follow. The pipe clients connect to this same
        // name.
        this.service = new SyncService(new LauncherOptions(new[] { "--host", Host }.Concat(args).ToArray()));
        // A background thread does not keep the test process alive if Run is still blocked.
        this.runThread = new Thread(this.service.Run) { IsBackground = true };
        this.runThread.Start();
        // Start returns only after this line is logged, up to 10 s, so tests do not connect before
        // the servers listen.
        this.log.WaitFor(K(720619423));
    }

    private Pipe ConnectPipe(string name = Host)
    {
        var pipe = new Pipe(name);
        this.clients.Add(pipe);
        return pipe;
    }

    private Editor ConnectEditor(string projectId)
    {
        var editor = new Editor();
        this.clients.Add(editor);
        editor.Send(SyncMessage.CreateConnect(projectId, null, null).Serialize());
        // Sending the connect frame is not enough. The test waits until the sync server lists the
        // project, or later messages could be routed before it is known.
        Assert.True(SpinWait.SpinUntil(() => ((SyncServer)SessionState.GetSyncServer()).IsConnected(projectId), 5000));
        return editor;
    }

    private static JObject Register(Pipe pipe, string documentPath, string clientKey)
    {
        var message = new JObject { [Type] = K(720618301), [K(720618133)] = documentPath, [K(720617753)] = clientKey };
        pipe.Send(message);
        return message;
    }

    private static JObject Payload(string payload) => new JObject { [Type] = K(720618254), [K(720633743)] = payload };

    private static SyncMessage Forwarded(JObject frame)
    {
        Assert.Equal(K(720633459), (string)frame[Type]);
        return SyncMessage.Deserialize((string)frame[K(720633743)]);
    }

    private static void SendToHub(JObject command)
    {
        // The hub pipe name holds the current process id, so the command reaches the service in
        // this process.
        using (var hub = new Pipe("Program-hub-" + Process.GetCurrentProcess().Id))
        {
            hub.Send(command);
            // No reply is read. The pause gives the hub time to handle the command before the pipe
            // closes.
            Thread.Sleep(300);
        }
    }

    [Theory]
    [InlineData("hub")]
    [InlineData("request")]
    [InlineData("process exit")]
    public async Task StartRunsEveryPartAndStopsOnce(string stop)
    {
        this.Start();

        // The four pieces form the start of one log line. A count of exactly 1 shows every part
        // was started once.
        Assert.Equal(1, this.log.Count(K(720619475) + K(720619278) + K(720619284) + K(720619337)));
        Assert.Same(this.service, SessionState.GetSyncService());
        Assert.True(SessionState.GetContext().IsWorkerAlive());
        Assert.True(SessionState.GetPipeServer().IsRunning());
        Assert.True(((SyncServer)SessionState.GetSyncServer()).IsRunning());
        var mcp = (McpServer)SessionState.GetMcpServer();
        Assert.True(mcp.IsRunning);
        Assert.Equal(8766, mcp.Port);
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
        {
            HttpResponseMessage answer = await http.GetAsync("http://127.0.0.1:8766/");
            // Any status of 200 or above passes. The check is only that the MCP port answers HTTP.
            Assert.True((int)answer.StatusCode >= 200);
        }
        this.ConnectPipe();
        this.ConnectEditor("p1");

        if (stop == "hub")
        {
            SendToHub(new JObject { [Type] = "shutdown" });
        }
        else if (stop == "request")
        {
            this.service.RequestShutdown();
        }
        else
        {
            // The process's exit event runs the handlers registered with it; Run stays blocked, as
            // it would until the process ends.
            var exit = (EventHandler)typeof(AppDomain).GetField("ProcessExit", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            // Only handlers whose target is this service run, so other ProcessExit subscribers are
            // left alone.
            foreach (EventHandler handler in exit.GetInvocationList().Where(h => h.Target == this.service))
            {
                handler(AppDomain.CurrentDomain, EventArgs.Empty);
            }
            // The exit handler logs once but leaves Run blocked, so RequestShutdown is still
            // needed to end it.
            Assert.Equal(1, this.log.Count(K(720630929)));
            this.service.RequestShutdown();
        }

        Assert.True(this.runThread.Join(10000), "Run did not return");
        // Every stop path must log each stop line exactly once. A second shutdown would raise
        // these counts.
        Assert.Equal(1, this.log.Count(K(720619354)));
        Assert.Equal(1, this.log.Count(K(720619193)));
        Assert.Equal(1, this.log.Count(K(720619510)));
        Assert.Null(SessionState.GetPipeServer());
        Assert.Null(SessionState.GetSyncServer());
        // With the pipe server gone, connecting times out after 300 ms.
        Assert.Throws<TimeoutException>(() => new Pipe(Host, 300));
        using (var http = new HttpClient())
        {
            await Assert.ThrowsAnyAsync<Exception>(() => http.GetAsync("http://127.0.0.1:8766/"));
        }
    }

    [Fact]
    public void PipeClientGetsSnapshotAndItsKeysGoDisconnectedWhenItLeaves()
    {
        this.Start();
        Editor editor = this.ConnectEditor("p1");
        Pipe pipe = this.ConnectPipe();
        // A new pipe client first receives a snapshot listing the connected editors.
        JObject snapshot = pipe.Next(K(720617636));
        Assert.Equal(new[] { "p1" }, snapshot[K(720617615)].ToObject<string[]>());
        Register(pipe, null, "p1");
        // p2 has no editor. After the pipe leaves, only p1 is reported disconnected.
        Register(pipe, null, "p2");
        Assert.Equal(ConnectionStatus.Connected, editor.Next(SyncMessageType.STATUS_UPDATE).Status);

        pipe.Dispose();

        SyncMessage update = editor.Next(SyncMessageType.STATUS_UPDATE);
        Assert.Equal(ConnectionStatus.Disconnected, update.Status);
        Assert.Equal("p1", update.ProjectId);
        this.log.WaitFor(K(720617594));
        Assert.Equal(0, SessionState.GetPipeServer().ClientCount());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RegisterMapsTheKeyTellsTheEditorAndResolvesTheProject(bool vbeHeld)
    {
        string document = Path.Combine(this.dir, "Book1.xlsm");
        var vbe = new VBE();
        VBProject project = vbe.VBProjects.Add(new VBProject("VBAProject", document));
        if (vbeHeld)
        {
            // Putting a VBE under connection 1 makes register reuse it instead of attaching its
            // own.
            Connections()[1] = vbe;
        }
        this.Start();
        Editor editor = this.ConnectEditor("p1");
        Editor other = this.ConnectEditor("p2");
        Pipe pipe = this.ConnectPipe();

        Register(pipe, document, "p1");

        SyncMessage update = editor.Next(SyncMessageType.STATUS_UPDATE);
        Assert.Equal(ConnectionStatus.Connected, update.Status);
        // With a held VBE, the wait is for the active project. Without one, it is for the second
        // occurrence of this log line.
        Assert.True(SpinWait.SpinUntil(() => vbeHeld ? SessionState.ActiveProject != null : this.log.Count(K(720617955)) == 2, 5000));
        Assert.Equal(document, SessionState.GetDocumentPath());
        Assert.Equal("p1", SessionState.GetProjectId());
        if (vbeHeld)
        {
            Assert.Same(vbe, SessionState.Vbe);
            Assert.IsType<VbaModuleManager>(SessionState.GetModuleManager());
            Assert.Same(project, SessionState.ActiveProject);
            Assert.Equal(0, this.log.Count(K(720633263)));
        }
        else
        {
            // Nothing attached: the register attaches its own connection, whose running-object
            // table lookup needs Windows and fails here, then the document lookup finds nothing.
            Assert.Equal(1, this.log.Count(K(720633263)));
            Assert.Null(SessionState.Vbe);
            Assert.Null(SessionState.ActiveProject);
        }
        // The other editor's first message is the raw broadcast, not p1's status.
        pipe.Send(Payload("marker"));
        Assert.Equal("marker", other.NextText());
    }

    [Fact]
    public void InfoIsLoggedAndPayloadsGoToTheirEditorOrRawToAll()
    {
        this.Start();
        Editor editor = this.ConnectEditor("p1");
        Editor other = this.ConnectEditor("p2");
        Pipe pipe = this.ConnectPipe();
        pipe.Next(K(720617636));
        // A JSON array instead of an object must not stop the reader. The info frame after it is
        // still handled.
        pipe.SendRaw("[1,2]");
        pipe.Send(new JObject { [Type] = K(720618285), [K(720618332)] = "hello" });
        this.log.WaitFor(K(720618320));

        // A payload that parses as a SyncMessage goes only to the editor of its project.
        pipe.Send(Payload(SyncMessage.CreateConfirm("p1", true, "done").Serialize()));
        SyncMessage confirm = editor.Next(SyncMessageType.CONFIRM);
        Assert.Equal("done", confirm.Message);

        // A payload that does not parse goes raw to every editor.
        pipe.Send(Payload("not a sync message"));
        Assert.Equal("not a sync message", editor.NextText());
        Assert.Equal("not a sync message", other.NextText());
    }

    [Fact]
    public void EditorMessagesReachTheRegisteredAddInElseTheOnlyOneElseAll()
    {
        this.Start();
        Pipe a = this.ConnectPipe();
        a.Next(K(720617636));
        Pipe b = this.ConnectPipe();
        b.Next(K(720617636));
        Editor editor = this.ConnectEditor("p1");
        foreach (Pipe pipe in new[] { a, b })
        {
            // Every pipe client is told the editor connected and also receives the forwarded
            // CONNECT.
            JObject change = pipe.Next(K(720617779));
            Assert.Equal("p1", (string)change[K(720617753)]);
            Assert.True((bool)change[K(720617833)]);
            Assert.Equal(SyncMessageType.CONNECT, Forwarded(pipe.Next(K(720633459))).Type);
        }
        Register(a, null, "p1");
        editor.Next(SyncMessageType.STATUS_UPDATE);

        // RUN_MACRO reaches only a. EXPORT_END is forwarded to neither pipe, since a's next
        // forwarded frame is EXPORT_REQUEST. EXPORT_REQUEST for the unregistered p9 goes to both.
        editor.Send(new SyncMessage { Type = SyncMessageType.RUN_MACRO, ProjectId = "p1", ModuleName = "M" }.Serialize());
        editor.Send(new SyncMessage { Type = SyncMessageType.EXPORT_END, ProjectId = "p1" }.Serialize());
        editor.Send(new SyncMessage { Type = SyncMessageType.EXPORT_REQUEST, ProjectId = "p9" }.Serialize());

        Assert.Equal(SyncMessageType.RUN_MACRO, Forwarded(a.Next(K(720633459))).Type);
        Assert.Equal(SyncMessageType.EXPORT_REQUEST, Forwarded(a.Next(K(720633459))).Type);
        Assert.Equal(SyncMessageType.EXPORT_REQUEST, Forwarded(b.Next(K(720633459))).Type);

        a.Dispose();
        this.log.WaitFor(K(720617594));
        // With a gone, b is the only pipe, so p1's messages fall to it.
        editor.Send(new SyncMessage { Type = SyncMessageType.MODULE_REQUEST, ProjectId = "p1" }.Serialize());
        Assert.Equal(SyncMessageType.MODULE_REQUEST, Forwarded(b.Next(K(720633459))).Type);

        editor.Dispose();
        // When the editor closes, the remaining pipe gets a change with the connected flag false.
        JObject gone = b.Next(K(720617779));
        Assert.Equal("p1", (string)gone[K(720617753)]);
        Assert.False((bool)gone[K(720617833)]);
    }

    [Theory]
    [InlineData("hub")]
    [InlineData("worker")]
    public void AttachSetsTheConnectionsVbeAndItsModuleManager(string by)
    {
        var vbe = new VBE();
        Connections()[7] = vbe;
        if (by == "worker")
        {
            this.Start("--worker-port", "7");
        }
        else
        {
            this.Start();
            // An entry in the connections table alone does not attach. Only the attach command or
            // --worker-port does.
            Assert.Null(SessionState.Vbe);
            SendToHub(new JObject { [Type] = "attach", [K(720625249)] = 7 });
            this.log.WaitFor(K(720619058));
        }

        Assert.Same(vbe, SessionState.Vbe);
        Assert.IsType<VbaModuleManager>(SessionState.GetModuleManager());
    }

    [Fact]
    public void HealthProbeIsCoalescedAndItsResultLogged()
    {
        this.Start();
        string failed = K(720618562);

        this.ConnectPipe();
        this.log.WaitFor(failed);
        // No further probe runs by itself: 1.5 s later there is still one failure.
        Thread.Sleep(1500);
        Assert.Equal(1, this.log.Count(failed));

        for (int i = 0; i < 3; i++)
        {
            this.ConnectPipe();
        }
        Thread.Sleep(2500);
        // Three connects in quick succession add one or two probes, never three.
        Assert.InRange(this.log.Count(failed) - 1, 1, 2);
    }

    [Fact]
    public async Task RequestModuleSyncSendsTheFilesAndReturnsTheResponse()
    {
        string document = Path.Combine(this.dir, "Book1.xlsm");
        string export = PathResolver.GetExportPath(document);
        Directory.CreateDirectory(Path.Combine(export, "modules"));
        File.WriteAllText(Path.Combine(export, "modules", "Module1.bas"), "Sub A()\r\nEnd Sub\r\n");
        File.WriteAllText(Path.Combine(export, "export_list.json"), new JObject
        {
            ["Modules"] = new JObject
            {
                ["Module1"] = new JObject { ["Name"] = "Module1", ["File"] = "modules/Module1.bas" },
                ["Module2"] = new JObject { ["Name"] = "Module2", ["File"] = "modules/Module2.bas" }
            }
        }.ToString());
        this.Start();
        // Before any add-in registers, a sync request returns this message.
        Assert.Equal(K(720632785), this.service.RequestModuleSync(null, false).Message);
        Pipe pipe = this.ConnectPipe();
        Register(pipe, document, "p1");
        // Register is handled asynchronously, so the test waits for the document path to be set.
        Assert.True(SpinWait.SpinUntil(() => SessionState.GetDocumentPath() == document, 5000));

        // RequestModuleSync blocks until the add-in answers, so it runs on another task while the
        // test plays the add-in.
        Task<SyncResult> pending = Task.Run(() => this.service.RequestModuleSync(null, true));
        SyncMessage request = Forwarded(pipe.Next(K(720633459)));
        Assert.Equal(SyncMessageType.SYNC_REQUEST, request.Type);
        Assert.Equal("p1", request.ProjectId);
        Assert.True(request.Force);
        // Only files that exist are sent. Module2 is listed but has no file, so it is reported
        // missing.
        Assert.Equal(new[] { "modules/Module1.bas" }, request.ChangedFiles);
        pipe.Send(Payload(new SyncMessage { Type = SyncMessageType.SYNC_RESPONSE, ProjectId = "p1", Success = true, Message = "ok" }.Serialize()));

        SyncResult result = await pending;
        Assert.True(result.IsSuccess());
        Assert.Equal("ok", result.GetMessage());
        Assert.Equal(new[] { "Module1" }, result.SyncedModules);
        Assert.Equal(new[] { "Module2" }, result.GetMissingModules());
        Assert.Equal(K(720632525) + "Nope", this.service.RequestModuleSync("Nope", false).Message);

        pipe.Dispose();
        this.log.WaitFor(K(720617594));
        // Once the only add-in leaves, sync fails with this message.
        SyncResult alone = this.service.RequestModuleSync(null, false);
        Assert.False(alone.IsSuccess());
        Assert.Equal(K(720632700), alone.Message);
    }

    [Theory]
    [InlineData("--host X --mcp-port 9000 --worker-port 3", "X|9000|3")]
    [InlineData("", "Program|0|0")]
    [InlineData("--mcp-port", null)]
    [InlineData("--mcp-port x", null)]
    [InlineData("--verbose", null)]
    public void LauncherOptionsReadTheCommandLine(string line, string expected)
    {
        // RemoveEmptyEntries turns an empty line into no arguments, which yields the defaults.
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (expected == null)
        {
            // A flag without a value, a non-numeric port and an unknown flag all throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new LauncherOptions(args));
            return;
        }
        var options = new LauncherOptions(args);
        Assert.Equal(expected, $"{options.GetHostName()}|{options.GetMcpServerPort()}|{options.GetWorkerPort()}");
    }

    /// <summary>Collects what is written to the console, line by line.</summary>
    private sealed class Log : TextWriter
    {
        private readonly StringBuilder text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (this.text) this.text.Append(value);
        }

        public override void Write(string value)
        {
            lock (this.text) this.text.Append(value);
        }

        private string[] Lines()
        {
            // Lines are split on \n only. A trailing \r stays but does not affect Contains.
            lock (this.text) return this.text.ToString().Split('\n');
        }

        /// <summary>Lines whose message (after the level) starts with the text.</summary>
        public int Count(string start) => this.Lines().Count(l => l.Contains("] " + start));

        public void WaitFor(string start) =>
            Assert.True(SpinWait.SpinUntil(() => this.Count(start) > 0, 10000), "not logged: " + start);
    }

    /// <summary>An add-in: a pipe client with the server's framing, reading on its own thread.</summary>
    private sealed class Pipe : IDisposable
    {
        private readonly NamedPipeClientStream stream;
        private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

        public Pipe(string name, int timeout = 5000)
        {
            this.stream = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            this.stream.Connect(timeout);
            new Thread(this.Read) { IsBackground = true }.Start();
        }

        public void Send(JObject message) => this.SendRaw(message.ToString());

        public void SendRaw(string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            // The length prefix is in machine byte order, little-endian on x86 and x64, which
            // matches the server's 4-byte framing.
            this.stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            this.stream.Write(body, 0, body.Length);
            this.stream.Flush();
        }

        /// <summary>The next message of the type, skipping others.</summary>
        public JObject Next(string type)
        {
            while (true)
            {
                Assert.True(this.received.TryTake(out JObject message, 5000), "no pipe message " + type);
                if ((string)message[ServiceTests.Type] == type) return message;
            }
        }

        public void Dispose() => this.stream.Dispose();

        private void Read()
        {
            try
            {
                var header = new byte[4];
                // A short header read, as at end of stream, ends the loop.
                while (this.stream.Read(header, 0, 4) == 4)
                {
                    var body = new byte[BitConverter.ToInt32(header, 0)];
                    // Read may return fewer bytes than asked, so it loops until the body is full.
                    for (int n = 0; n < body.Length;) n += this.stream.Read(body, n, body.Length - n);
                    this.received.Add(JObject.Parse(Encoding.UTF8.GetString(body)));
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>A code editor: a WebSocket client of the sync server, reading on its own task.</summary>
    private sealed class Editor : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public Editor()
        {
            int port = ConfigLoader.Load().GetSyncPort();
            // The port comes from the same settings the service loads.
            this.socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait(5000);
            Task.Run(this.Read);
        }

        public void Send(string text) =>
            this.socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);

        /// <summary>The next text that is not a heartbeat.</summary>
        public string NextText()
        {
            while (true)
            {
                Assert.True(this.received.TryTake(out string text, 5000), "no editor message");
                // Heartbeats are skipped. Text that does not parse comes back null and is returned
                // as is.
                if (SyncMessage.Deserialize(text)?.Type != SyncMessageType.HEARTBEAT) return text;
            }
        }

        public SyncMessage Next(SyncMessageType type)
        {
            while (true)
            {
                SyncMessage message = SyncMessage.Deserialize(this.NextText());
                if (message?.Type == type) return message;
            }
        }

        public void Dispose()
        {
            try
            {
                this.socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(2000);
            }
            catch (Exception)
            {
            }
            this.socket.Dispose();
        }

        private async Task Read()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult r;
                    // A message can arrive in several frames. They are appended until
                    // EndOfMessage.
                    do
                    {
                        r = await this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        // A close frame ends reading.
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    }
                    while (!r.EndOfMessage);
                    this.received.Add(text.ToString());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
