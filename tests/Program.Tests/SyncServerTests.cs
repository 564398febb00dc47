using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Vbe.Interop;
using soldador;
using Xunit;

// Each test starts the real SyncServer on the port the settings give (18765 under the tests' empty
// HOME) and talks to it through a real ClientWebSocket.
public class SyncServerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own server, started here and
    /// stopped in Dispose.
    /// </summary>
    private readonly SyncServer server = new SyncServer();
    private readonly List<ClientWebSocket> clients = new List<ClientWebSocket>();
    /// <summary>
    /// Handlers run on server threads. These collections let a test wait, with a bound, for the
    /// next callback.
    /// </summary>
    private readonly BlockingCollection<(string, bool)> changes = new BlockingCollection<(string, bool)>();
    private readonly BlockingCollection<(string, SyncMessage)> received = new BlockingCollection<(string, SyncMessage)>();

    public SyncServerTests()
    {
        this.server.AddConnectionHandler((id, up) => this.changes.Add((id, up)));
        this.server.AddMessageHandler((id, m) => this.received.Add((id, m)));
        this.server.Start();
    }

    public void Dispose()
    {
        this.server.Stop();
        foreach (ClientWebSocket ws in this.clients) ws.Dispose();
        // SessionState is static. It is reset so that one test's bound project does not carry into
        // the next test.
        SessionState.Vbe = null;
        SessionState.ActiveProject = null;
        SessionState.SetProjectId(null);
        SessionState.SetDocumentPath(null);
    }

    private async Task<ClientWebSocket> Connect()
    {
        var ws = new ClientWebSocket();
        // Added before connecting so that Dispose disposes the socket even when the connect fails.
        this.clients.Add(ws);
        int port = ConfigLoader.Load().GetSyncPort();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), Timeout(5000));
        return ws;
    }

    private async Task<ClientWebSocket> Register(string projectId, string hostFilePath = null)
    {
        ClientWebSocket ws = await this.Connect();
        await Send(ws, SyncMessage.CreateConnect(projectId, null, hostFilePath).Serialize());
        // Waits until the server reports the registration, so assertions that follow do not race
        // it.
        Assert.Equal((projectId, true), this.NextChange());
        return ws;
    }

    /// <summary>
    /// Each call makes its own source, so each operation gets its own deadline.
    /// </summary>
    private static CancellationToken Timeout(int ms) => new CancellationTokenSource(ms).Token;

    private static Task Send(ClientWebSocket ws, string text) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, Timeout(5000));

    private static async Task<string> ReceiveText(ClientWebSocket ws, int ms = 5000)
    {
        var buffer = new byte[64 * 1024];
        var text = new StringBuilder();
        CancellationToken token = Timeout(ms);
        WebSocketReceiveResult r;
        // A message can span several frames, so frames are read until EndOfMessage.
        do
        {
            r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            // A Close frame gives null. The Stop test uses this to see that the socket was closed.
            if (r.MessageType == WebSocketMessageType.Close) return null;
            text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
        }
        while (!r.EndOfMessage);
        return text.ToString();
    }

    /// <summary>The next message that is not a heartbeat.</summary>
    private static async Task<SyncMessage> Receive(ClientWebSocket ws)
    {
        // Heartbeats can arrive at any time, so they are skipped.
        while (true)
        {
            SyncMessage m = SyncMessage.Deserialize(await ReceiveText(ws));
            if (m.Type != SyncMessageType.HEARTBEAT) return m;
        }
    }

    private (string, bool) NextChange()
    {
        // The 5 s bound turns a missing callback into a failure instead of a hang.
        Assert.True(this.changes.TryTake(out var change, 5000), "no connection change");
        return change;
    }

    private (string, SyncMessage) NextReceived()
    {
        Assert.True(this.received.TryTake(out var m, 5000), "no message handed to the handlers");
        return m;
    }

    [Fact]
    public async Task StartAcceptsClientsAndStopClosesThemAndFreesThePort()
    {
        Assert.True(this.server.IsRunning());
        Assert.Equal(ConnectionStatus.Connected, this.server.GetStatus());
        ClientWebSocket ws = await this.Register("p1");

        this.server.Stop();

        Assert.False(this.server.IsRunning());
        Assert.False(this.server.HasConnections());
        Assert.Equal(ConnectionStatus.Disconnected, this.server.GetStatus());
        Assert.Null(await ReceiveText(ws));
        this.server.Start();
        Assert.True(this.server.IsRunning());
        // Connecting after the restart shows that Stop released the port.
        await this.Connect();
    }

    [Fact]
    public async Task ConnectRegistersBindsProjectAndFlushesQueue()
    {
        var vbe = new VBE();
        VBProject project = vbe.VBProjects.Add(new VBProject("Book1", "/tmp/Book1.xlsm"));
        SessionState.Vbe = vbe;
        // Sent before any client is connected, so it is queued and flushed when p1 registers.
        this.server.SendSyncPayload("p1", new List<string> { "A.bas" }, null);

        ClientWebSocket ws = await this.Register("p1", "/tmp/Book1.xlsm");

        Assert.Equal(new[] { "p1" }, this.server.GetConnectionIds());
        Assert.Equal("/tmp/Book1.xlsm", this.server.GetConnectionTag("p1"));
        Assert.Equal("p1", SessionState.GetProjectId());
        Assert.Equal("/tmp/Book1.xlsm", SessionState.GetDocumentPath());
        // The host file path in CONNECT picks the VBProject whose file it is and binds it as the
        // active project.
        Assert.Same(project, SessionState.ActiveProject);
        SyncMessage flushed = await Receive(ws);
        Assert.Equal(SyncMessageType.SYNC_REQUEST, flushed.Type);
        Assert.Equal(new[] { "A.bas" }, flushed.ChangedFiles);
        // CONNECT itself is handed to the message handlers as well.
        Assert.Equal(SyncMessageType.CONNECT, this.NextReceived().Item2.Type);
    }

    [Fact]
    public async Task HeartbeatCarriesTheProvidersStatusPerProject()
    {
        // The provider's answer for each project id becomes that project's heartbeat status.
        this.server.SetStatusProvider(id => id == "p1");
        ClientWebSocket ws1 = await this.Register("p1");
        ClientWebSocket ws2 = await this.Register("p2");

        // The wait is longer than the 5 s default because this test relies on a heartbeat
        // arriving.
        var beat1 = SyncMessage.Deserialize(await ReceiveText(ws1, 7000));
        var beat2 = SyncMessage.Deserialize(await ReceiveText(ws2, 7000));

        Assert.Equal((SyncMessageType.HEARTBEAT, "p1", ConnectionStatus.Connected), (beat1.Type, beat1.ProjectId, beat1.Status));
        Assert.Equal((SyncMessageType.HEARTBEAT, "p2", ConnectionStatus.Disconnected), (beat2.Type, beat2.ProjectId, beat2.Status));
    }

    [Fact]
    public async Task MessagesReachHandlersAndUnknownTypesAreDroppedWithoutBreakingTheSocket()
    {
        ClientWebSocket ws = await this.Register("p1");
        // Takes the CONNECT first so that the next message taken is the one under test.
        this.NextReceived();

        await Send(ws, "{\"type\":\"NO_SUCH_TYPE\",\"projectId\":\"p1\"}");
        await Send(ws, "not json");
        await Send(ws, SyncMessage.CreateRunMacro("p1", "Module1.Main").Serialize());

        (string id, SyncMessage m) = this.NextReceived();
        Assert.Equal("p1", id);
        Assert.Equal(SyncMessageType.RUN_MACRO, m.Type);
        Assert.Equal(WebSocketState.Open, ws.State);
        Assert.Equal(new[] { "p1" }, this.server.GetConnectionIds());
    }

    [Fact]
    public async Task SendMessageBroadcastStatusAndSyncPayloadArrive()
    {
        ClientWebSocket ws1 = await this.Register("p1");
        ClientWebSocket ws2 = await this.Register("p2");

        this.server.SendMessage(SyncMessage.CreateExportRequest("p2", "Module1", null, "/w"));
        SyncMessage direct = await Receive(ws2);
        Assert.Equal((SyncMessageType.EXPORT_REQUEST, "p2"), (direct.Type, direct.ProjectId));

        // Broadcast sends raw text to every connection.
        this.server.Broadcast("{\"type\":\"SYNC_START\"}");
        Assert.Equal(SyncMessageType.SYNC_START, (await Receive(ws1)).Type);
        Assert.Equal(SyncMessageType.SYNC_START, (await Receive(ws2)).Type);

        this.server.SendStatusUpdate("p1", ConnectionStatus.Reconnecting, "busy");
        SyncMessage status = await Receive(ws1);
        Assert.Equal((SyncMessageType.STATUS_UPDATE, ConnectionStatus.Reconnecting, "busy"), (status.Type, status.Status, status.Message));

        this.server.SendSyncPayload("p1", new List<string> { "A.bas" }, new List<string> { "B.cls" });
        SyncMessage payload = await Receive(ws1);
        Assert.Equal((SyncMessageType.SYNC_REQUEST, SyncSender.VBE), (payload.Type, payload.Sender));
        Assert.Equal(new[] { "A.bas" }, payload.ChangedFiles);
        Assert.Equal(new[] { "B.cls" }, payload.ChangedFolders);
    }

    [Fact]
    public async Task QueueKeepsTheLast100QueueableMessagesUntilTheProjectRegisters()
    {
        ClientWebSocket other = await this.Register("other");
        // 105 messages are queued but only the last 100 are kept: m5 through m104.
        for (int i = 0; i < 105; i++)
        {
            this.server.SendMessage(SyncMessage.CreateSyncResponse("p1", true, "m" + i));
        }
        // A status update, a heartbeat and a message with no project are not queued. That is why
        // "after" is the next message read once the 100 are drained.
        this.server.SendStatusUpdate("p1", ConnectionStatus.Connected, "not queued");
        this.server.SendMessage(SyncMessage.CreateHeartbeat("p1"));
        this.server.SendMessage(SyncMessage.CreateSyncResponse(null, true, "no project"));

        ClientWebSocket ws = await this.Register("p1");

        var messages = new List<string>();
        for (int i = 0; i < 100; i++) messages.Add((await Receive(ws)).Message);
        Assert.Equal(Enumerable.Range(5, 100).Select(i => "m" + i), messages);
        this.server.SendMessage(SyncMessage.CreateSyncResponse("p1", true, "after"));
        Assert.Equal("after", (await Receive(ws)).Message);
    }

    [Fact]
    public async Task RequestVbeSyncCompletesFromTheResponseWithItsRequestId()
    {
        ClientWebSocket ws = await this.Register("p1");
        // RequestVbeSync blocks until the response arrives, so it runs on a pool thread.
        Task<SyncResult> pending = Task.Run(() => this.server.RequestVbeSync("Module1", true));

        SyncMessage request = await Receive(ws);
        Assert.Equal((SyncMessageType.REQUEST_SYNC_TO_VBE, "p1", "Module1", true), (request.Type, request.ProjectId, request.ModuleName, request.Force));
        Assert.False(string.IsNullOrEmpty(request.RequestId));
        var response = new SyncMessage
        {
            Type = SyncMessageType.REQUEST_SYNC_TO_VBE_RESPONSE, ProjectId = "p1", Success = true, Message = "ok",
            SyncedModules = new List<string> { "Module1" }, SkippedModules = new List<string> { "Sheet1" },
        };
        // A response with another request id must not complete the request; only the matching id
        // does.
        response.RequestId = "other";
        await Send(ws, response.Serialize());
        response.RequestId = request.RequestId;
        await Send(ws, response.Serialize());

        Assert.True(pending.Wait(5000));
        SyncResult result = pending.Result;
        Assert.True(result.IsSuccess());
        Assert.Equal("ok", result.GetMessage());
        Assert.Equal(new[] { "Module1" }, result.GetSyncedModules());
        // Skipped modules are reported as missing modules.
        Assert.Equal(new[] { "Sheet1" }, result.GetMissingModules());
    }

    [Fact]
    public void RequestVbeSyncWithoutClientFailsAtOnce()
    {
        // With no client connected, the call returns a failure straight away instead of waiting.
        SyncResult result = this.server.RequestVbeSync("Module1", false);

        Assert.False(result.IsSuccess());
        Assert.False(string.IsNullOrEmpty(result.GetMessage()));
        Assert.Empty(result.GetMissingModules());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DisconnectOrClosedSocketUnregisters(bool sendDisconnect)
    {
        ClientWebSocket ws1 = await this.Register("p1", "/tmp/Book1.xlsm");
        ClientWebSocket ws2 = await this.Register("p2", "/tmp/Book2.xlsm");

        await this.Drop(ws2, "p2", sendDisconnect);
        Assert.Equal(("p2", false), this.NextChange());
        // Status stays Connected while any connection remains.
        Assert.Equal(ConnectionStatus.Connected, this.server.GetStatus());

        await this.Drop(ws1, "p1", sendDisconnect);
        Assert.Equal(("p1", false), this.NextChange());
        Assert.False(this.server.HasConnections());
        Assert.Equal(ConnectionStatus.Disconnected, this.server.GetStatus());
        // Only the DISCONNECT message is checked to clear the session's project id.
        if (sendDisconnect) Assert.Null(SessionState.GetProjectId());
    }

    private Task Drop(ClientWebSocket ws, string projectId, bool sendDisconnect) => sendDisconnect
        ? Send(ws, SyncMessage.CreateDisconnect(projectId).Serialize())
        : ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, Timeout(5000));
}
