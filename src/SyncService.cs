/*
 * Hosts a long-running process that starts an STA task runner, a message hub, a pipe server, a
 * sync server and an MCP server, then blocks until shutdown is requested. Pipe clients register a
 * document path and client key. The service maps each key to its connection, attaches a connection
 * as the current Vbe, resolves the active project and watches it. Messages from the sync server
 * are forwarded to pipe clients, preferring the connection registered for the message's ProjectId,
 * and sync payloads from pipe clients go back to the sync server unless they answer a pending
 * RequestModuleSync. Ctrl+C, the hub, process exit and Dispose all end in StopServices, which
 * returns early after its first run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json.Linq;
using soldador;

// 负责启动MCP服务、维护客户端连接，并协调同步消息处理
internal sealed class SyncService : IDisposable
{
    /// <summary>
    /// Run blocks on this event until RequestShutdown sets it; it starts unsignaled.
    /// </summary>
    private readonly ManualResetEventSlim shutdownEvent = new ManualResetEventSlim(false);
    /// <summary>
    /// Serializes EnsureEngine, so two callers cannot both find no engine and both create one.
    /// </summary>
    private readonly object engineLock = new object();
    /// <summary>
    /// Guards clientConnections; every read and write of that map in this class takes this lock.
    /// </summary>
    private readonly object connectionLock = new object();
    /// <summary>
    /// Maps a registered client key to its pipe connection id; ForwardToClients looks a message's
    /// ProjectId up here as well. Keys compare case-insensitively, several keys may point at the
    /// same connection, and registering an existing key again overwrites its id.
    /// </summary>
    private readonly Dictionary<string, int> clientConnections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so it is shared across instances: 1 while a health-probe loop owns the work. It is
    /// claimed and released with Interlocked, so only one loop runs at a time.
    /// </summary>
    private static int probeRunning = 0;
    /// <summary>
    /// Set to 1 when a probe is asked for while a loop is already running. The running loop takes
    /// it and runs one more round instead of a second loop starting, so a burst of requests
    /// collapses into one extra probe.
    /// </summary>
    private static int probeRequested = 0;
    private readonly LauncherOptions options;
    private StaTaskRunner staRunner;
    private PipeServer pipeServer;
    private MessageHub messageHub;
    private McpServer mcpServer;
    private SyncServer syncServer;
    private ClientTracker clientTracker;
    private ProjectWatcher projectWatcher;
    /// <summary>
    /// Set by Dispose; once true, OnProcessExit no longer calls StopServices.
    /// </summary>
    private volatile bool disposed;
    /// <summary>
    /// The key and path from the most recent registration with a non-blank key. Both are cleared
    /// when the last pipe client disconnects, and RequestModuleSync prefers them over the
    /// SessionState values.
    /// </summary>
    private string activeClientKey;
    private string activeDocumentPath;
    /// <summary>
    /// Holds at most one waiter for a RequestModuleSync call. The next SYNC_RESPONSE from any pipe
    /// client completes it. A newer request overwrites the slot, so an older waiter can then only
    /// end by timeout.
    /// </summary>
    private volatile TaskCompletionSource<SyncMessage> pendingResponse;
    /// <summary>
    /// Set by the first StopServices call. WatchProject also checks it so that no new watcher
    /// starts during shutdown.
    /// </summary>
    private volatile bool stopped;

    public SyncService(LauncherOptions options)
    {
        this.options = options;
    }

    public void Run()
    {
        Logger.Initialize(2048);
        ServiceLifecycle.Begin();
        // Handlers are hooked before services start, so a Ctrl+C during startup still sets the
        // event and the wait below returns at once.
        AppDomain.CurrentDomain.ProcessExit += this.OnProcessExit;
        Console.CancelKeyPress += this.OnCancelKeyPress;
        try
        {
            this.StartServices();
            Logger.Info(RuntimeProbe.GetString(720619423));
            // Blocks the calling thread until the event is set by Ctrl+C, the hub's shutdown
            // handler or a direct RequestShutdown call.
            this.shutdownEvent.Wait();
            Logger.Info(RuntimeProbe.GetString(720619510));
        }
        finally
        {
            // Runs even if StartServices throws partway through; StopServices uses null checks, so
            // services that were never created are skipped.
            this.StopServices();
            // Closes the lifecycle that Begin opened at the top of Run.
            ServiceLifecycle.End();
        }
    }

    public void RequestShutdown()
    {
        // Only signals the event; the actual stop runs on the thread waiting in Run.
        this.shutdownEvent.Set();
    }

    /// <summary>
    /// Order matters here. The STA runner is registered before anything that may need it. Each
    /// server is published to SessionState right after it starts. The MCP server receives whatever
    /// SessionState.Vbe holds at this moment, which can still be null before any connection is
    /// attached. The client tracker starts last, so GetClientIds sees a running pipe server.
    /// </summary>
    private void StartServices()
    {
        this.staRunner = new StaTaskRunner();
        this.staRunner.Start();
        SessionState.SetContext(this.staRunner);

        this.messageHub = new MessageHub();
        // A shutdown message from the hub ends Run's wait, and an attach message is routed to
        // OnAttachRequest.
        this.messageHub.SetShutdownHandler(new Action(this.RequestShutdown));
        this.messageHub.SetAttachHandler(new Action<JObject>(this.OnAttachRequest));
        this.messageHub.Start();

        this.pipeServer = new PipeServer(this.options.GetHostName());
        // The handlers are subscribed before Start, so connects and messages that arrive right
        // after startup are not missed.
        this.pipeServer.SubscribeClientConnected(new Action<int>(this.OnClientConnected));
        this.pipeServer.SubscribeClientDisconnected(new Action<int>(this.OnClientDisconnected));
        this.pipeServer.SubscribeMessageReceived(new Action<int, JObject>(this.OnPipeMessage));
        this.pipeServer.Start();
        SessionState.SetPipeServer(this.pipeServer);

        this.syncServer = new SyncServer();
        this.syncServer.AddMessageHandler(new Action<string, SyncMessage>(this.OnSyncMessage));
        this.syncServer.AddConnectionHandler(new Action<string, bool>(this.OnSyncConnectionChanged));
        this.syncServer.Start();
        SessionState.SetSyncServer(this.syncServer);

        // Lets the sync server ask whether a client key is currently registered over a pipe.
        this.syncServer.SetStatusProvider(new Func<string, bool>(this.IsClientKnown));

        this.mcpServer = new McpServer(SessionState.Vbe, this.options.GetMcpServerPort());
        this.mcpServer.Start();

        SessionState.SetMcpServer(this.mcpServer);
        SessionState.SetSyncService(this);
        // Creates the shared engine at startup. If that fails, the failure is only logged, and
        // IsVbaReady tries again later.
        this.EnsureEngine();

        // A positive worker port from the options is passed to AttachConnection as a connection
        // id, so Vbe can be set before any pipe client connects; zero or a negative value skips
        // this.
        if (this.options.GetWorkerPort() > 0)
        {
            this.AttachConnection(this.options.GetWorkerPort());
        }

        this.clientTracker = new ClientTracker();
        this.clientTracker.Start(new Func<IEnumerable<int>>(this.GetClientIds));

        // Logs one line that joins the running state of all four components and the MCP port.
        Logger.Info(
            string.Format(RuntimeProbe.GetString(720619475), this.staRunner.IsWorkerAlive()) +
            string.Format(RuntimeProbe.GetString(720619278), this.syncServer.IsRunning()) +
            string.Format(RuntimeProbe.GetString(720619284), this.mcpServer.IsRunning, this.mcpServer.Port) +
            string.Format(RuntimeProbe.GetString(720619337), this.pipeServer.IsRunning()));
    }

    private void StopServices()
    {
        // Run's finally, process exit and Dispose can each reach this method, and only the first
        // call does the work.
        if (this.stopped)
        {
            return;
        }

        this.stopped = true;
        Logger.Info(RuntimeProbe.GetString(720619354));
        // The tracker is disposed first, before the pipe server that its id source reads from is
        // stopped.
        this.clientTracker?.Dispose();

        if (this.syncServer != null)
        {
            // The handler is removed before the sync server stops, so connection changes during
            // its stop no longer reach OnSyncConnectionChanged.
            this.syncServer.RemoveConnectionHandler(new Action<string, bool>(this.OnSyncConnectionChanged));
        }

        this.mcpServer?.Stop();
        // Stops and clears the current watcher; because stopped is already true, no new one can
        // start.
        this.WatchProject(null);
        this.syncServer?.Stop();
        this.pipeServer?.Stop();
        this.messageHub?.Stop();
        this.staRunner?.Stop();

        // The shared slots are emptied only after every server has stopped.
        SessionState.SetEngine(null);
        SessionState.SetMcpServer(null);
        SessionState.SetSyncServer(null);
        SessionState.SetPipeServer(null);
        SessionState.SetContext(null);
        SessionState.Vbe = null;

        Logger.Info(RuntimeProbe.GetString(720619193));
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so a failed attach never breaks the pipe callback that
    /// triggered it. A module manager is created only once. Later attaches change Vbe but keep
    /// the first manager.
    /// </summary>
    private void AttachConnection(int connectionId)
    {
        try
        {
            Logger.Info(string.Format(RuntimeProbe.GetString(720619140), connectionId));
            // GetConnection can return null for an unknown id; in that case only a warning is
            // logged and Vbe keeps its previous value.
            dynamic connection = SessionState.GetConnection(connectionId);
            if (connection != null)
            {
                SessionState.Vbe = connection;
                Logger.Info(string.Format(RuntimeProbe.GetString(720619213), connectionId));

                if (SessionState.GetModuleManager() == null)
                {
                    // A separate try block means a failed manager creation still leaves the newly
                    // set Vbe in place.
                    try
                    {
                        var moduleManager = new VbaModuleManager(connection);
                        SessionState.SetModuleManager(moduleManager);
                        Logger.Info(RuntimeProbe.GetString(720619058));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(RuntimeProbe.GetString(720619111) + ex.Message);
                    }
                }
            }
            else
            {
                Logger.Warn(string.Format(RuntimeProbe.GetString(720619094), connectionId));
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(RuntimeProbe.GetString(720617955) + ex.Message);
        }
    }

    private void OnClientConnected(int connectionId)
    {
        Logger.Info(string.Format(RuntimeProbe.GetString(720617928), connectionId, this.pipeServer.ClientCount()));
        // The pipe server starts before the tracker is created, so a client can connect while
        // clientTracker is still null; the null check covers that.
        this.clientTracker?.TrackClient(connectionId);

        // Every new connection becomes the current Vbe when the session can resolve it, replacing
        // any earlier one.
        this.AttachConnection(connectionId);

        // 向新建立的连接推送当前连接列表快照
        this.PushConnectionSnapshot(connectionId);

        // Each connect asks for a health probe; requests that arrive while a probe is running
        // collapse into one extra round.
        ScheduleHealthProbe();
    }

    /// <summary>
    /// 向所有管道客户端广播连接状态
    /// </summary>
    /// <param name="clientKey">客户端标识</param>
    /// <param name="isConnected">是否已连接</param>
    private void OnSyncConnectionChanged(string clientKey, bool isConnected)
    {
        try
        {
            // Holds a type field, the client key (an empty string when the key is null) and the
            // connected flag.
            var notification = new JObject
            {
                [RuntimeProbe.GetString(720590447)] = RuntimeProbe.GetString(720617779),
                [RuntimeProbe.GetString(720617753)] = clientKey ?? string.Empty,
                [RuntimeProbe.GetString(720617833)] = isConnected
            };

            this.pipeServer?.Broadcast(notification);
        }
        catch (Exception ex)
        {
            // Failures are swallowed so that a broadcast error never breaks the sync server's
            // callback.
            Logger.Warn(RuntimeProbe.GetString(720617849) + ex.Message);
        }
    }

    /// <summary>
    /// 向指定连接推送当前连接列表快照
    /// </summary>
    /// <param name="connectionId">连接 ID</param>
    private void PushConnectionSnapshot(int connectionId)
    {
        // Ids of zero or less are treated as no connection, the same rule ForwardToClients and
        // OnAttachRequest use.
        if (this.pipeServer == null || this.syncServer == null || connectionId <= 0)
        {
            return;
        }

        try
        {
            // A point-in-time list of the sync server's connection ids. The log line below is
            // written only when SendTo reports success.
            var connectionIds = this.syncServer.GetConnectionIds();
            var items = new JArray();
            foreach (var val in connectionIds)
            {
                items.Add(val);
            }

            var snapshot = new JObject
            {
                [RuntimeProbe.GetString(720590447)] = RuntimeProbe.GetString(720617636),
                [RuntimeProbe.GetString(720617615)] = items
            };
            if (this.pipeServer.SendTo(connectionId, snapshot))
            {
                Logger.Info(string.Format(RuntimeProbe.GetString(720617630), connectionId, connectionIds.Count));
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(RuntimeProbe.GetString(720617521) + ex.Message);
        }
    }

    private static void ScheduleHealthProbe()
    {
        // If a loop already owns the work, this only raises the request flag and returns; the
        // running loop then does one more round.
        if (Interlocked.CompareExchange(ref probeRunning, 1, 0) != 0)
        {
            Interlocked.Exchange(ref probeRequested, 1);
            return;
        }

        Task.Run(async () =>
        {
            while (true)
            {
                // The flag is cleared at the start of each round, so any request made during this
                // round causes exactly one more.
                Interlocked.Exchange(ref probeRequested, 0);
                try
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    var config = ConfigLoader.Load();
                    // Falls back to 9877 when the configured port is zero or less. For example, a
                    // configured port of 0 probes 9877, and a configured port of 9000 probes 9000.
                    var port = config.GetHttpLogPort() > 0 ? config.GetHttpLogPort() : 9877;
                    var request = (HttpWebRequest)WebRequest.Create(string.Format(RuntimeProbe.GetString(720585845), port));
                    request.Method = RuntimeProbe.GetString(720585808);
                    // Both the connect and read timeouts are 2 seconds, so one round takes at most
                    // about 2.5 seconds, including the delay.
                    request.Timeout = 2000;
                    request.ReadWriteTimeout = 2000;
                    // GetResponse throws for error statuses, so those reach the catch below; only
                    // an OK status logs success.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            Logger.Info(string.Format(RuntimeProbe.GetString(720618517), port));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged at info level and never rethrown, so the loop always
                    // reaches the release step.
                    Logger.Info(RuntimeProbe.GetString(720618562) + ex.Message);
                }

                // Atomically takes a pending request. A request set just before probeRunning is
                // released is taken by claiming the loop again, so a caller that saw
                // probeRunning == 1 is always served by a loop.
                if (Interlocked.CompareExchange(ref probeRequested, 0, 1) == 1)
                {
                    continue;
                }

                // After the release, a request that arrived in between is checked again. If it is
                // still pending and no other caller has claimed the loop, this loop claims it
                // again and continues. If another caller won the claim, that caller's new loop
                // serves the request and this one exits.
                Interlocked.Exchange(ref probeRunning, 0);
                if (Volatile.Read(ref probeRequested) == 1 && Interlocked.CompareExchange(ref probeRunning, 1, 0) == 0)
                {
                    continue;
                }
                break;
            }
        });
    }

    private void OnClientDisconnected(int connectionId)
    {
        Logger.Info(string.Format(RuntimeProbe.GetString(720617594), connectionId, this.pipeServer.ClientCount()));
        this.clientTracker?.UntrackClient(connectionId);

        // 找到并移除该连接对应的客户端映射
        List<string> clientKeys;
        // Keys are collected first and removed afterwards, because a Dictionary cannot be changed
        // while it is being enumerated. Every key mapped to this connection is dropped.
        lock (this.connectionLock)
        {
            clientKeys = new List<string>();
            foreach (var kvp in this.clientConnections)
            {
                if (kvp.Value == connectionId)
                {
                    clientKeys.Add(kvp.Key);
                }
            }

            foreach (var key in clientKeys)
            {
                this.clientConnections.Remove(key);
            }
        }

        // The active key and path are cleared only when no pipe client remains. While others are
        // still connected, they keep their values even if they came from this connection.
        if (this.pipeServer.ClientCount() == 0)
        {
            this.activeClientKey = null;
            this.activeDocumentPath = null;
        }

        // 推送连接断开状态
        foreach (var key in clientKeys)
        {
            try
            {
                // Status updates are sent outside the lock, one for each removed key. Each failure
                // is logged separately, so one bad key does not stop the rest.
                this.syncServer?.SendStatusUpdate(key, ConnectionStatus.Disconnected, RuntimeProbe.GetString(720618429));
            }
            catch (Exception ex)
            {
                Logger.Warn(RuntimeProbe.GetString(720618478) + key + RuntimeProbe.GetString(720575940) + ex.Message);
            }
        }
    }

    private void OnPipeMessage(int connectionId, JObject message)
    {
        // A missing type becomes an empty string, which falls through to the unknown-type log at
        // the end.
        var messageType = message.Value<string>(RuntimeProbe.GetString(720590447)) ?? string.Empty;
        if (messageType == RuntimeProbe.GetString(720618285))
        {
            this.HandleInfoMessage(connectionId, message);
        }
        else if (messageType == RuntimeProbe.GetString(720618301))
        {
            this.HandleRegister(connectionId, message);
        }
        else if (messageType == RuntimeProbe.GetString(720618254))
        {
            this.HandleSyncPayload(connectionId, message);
        }
        else
        {
            Logger.Info(string.Format(RuntimeProbe.GetString(720618257), connectionId, messageType));
        }
    }

    private void HandleInfoMessage(int connectionId, JObject message)
    {
        // A missing text field is logged as an empty string.
        var text = message.Value<string>(RuntimeProbe.GetString(720618332)) ?? string.Empty;
        Logger.Info(string.Format(RuntimeProbe.GetString(720618320), connectionId, text));
    }

    private void HandleRegister(int connectionId, JObject message)
    {
        // Either value can be null. A blank key skips the mapping, the status update and the
        // probe, but a document path is still processed below.
        var documentPath = message.Value<string>(RuntimeProbe.GetString(720618133));
        var clientKey = message.Value<string>(RuntimeProbe.GetString(720617753));
        Logger.Info(string.Format(RuntimeProbe.GetString(720618214), connectionId, documentPath, clientKey));

        if (!string.IsNullOrWhiteSpace(clientKey))
        {
            this.activeClientKey = clientKey;
            this.activeDocumentPath = documentPath;

            lock (this.connectionLock)
            {
                // The indexer overwrites any earlier connection stored under the same
                // case-insensitive key.
                this.clientConnections[clientKey] = connectionId;
            }

            try
            {
                this.syncServer?.SendStatusUpdate(clientKey, ConnectionStatus.Connected, null);
            }
            catch (Exception ex)
            {
                Logger.Warn(RuntimeProbe.GetString(720617991) + clientKey + RuntimeProbe.GetString(720575940) + ex.Message);
            }

            ScheduleHealthProbe();
        }

        // Resolves the document project in order: through the existing module manager by path,
        // then by attaching this connection if nothing is attached yet, then by looking the
        // document up directly. The direct lookup can also supply Vbe and the module manager
        // when they are still missing.
        if (!string.IsNullOrWhiteSpace(documentPath))
        {
            SessionState.SetDocumentPath(documentPath);
            // The project id is set from clientKey even when that key is null or blank.
            SessionState.SetProjectId(clientKey);
            if (SessionState.Vbe != null)
            {
                try
                {
                    var moduleManager = SessionState.GetModuleManager() as VbaModuleManager;
                    if (moduleManager != null)
                    {
                        var project = moduleManager.FindProjectByPath(documentPath);
                        if (project != null)
                        {
                            SessionState.ActiveProject = project;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(RuntimeProbe.GetString(720618058) + ex.Message);
                }
            }

            // A connection is attached only when no Vbe exists yet, so an existing attachment is
            // not replaced by the registering connection.
            if (SessionState.Vbe == null)
            {
                Logger.Info(string.Format(RuntimeProbe.GetString(720633263), connectionId));
                this.AttachConnection(connectionId);
            }

            // The direct lookup runs only if ActiveProject is still null at this point.
            if (SessionState.ActiveProject == null)
            {
                try
                {
                    object document = CallSiteHost.FindDocument(documentPath);
                    if (document != null)
                    {
                        SessionState.ActiveProject = document;
                        Logger.Info(RuntimeProbe.GetString(720633130) + documentPath);

                        if (SessionState.Vbe == null)
                        {
                            try
                            {
                                // Reads a property of the document late-bound by name through
                                // reflection; a non-null result becomes Vbe.
                                dynamic project = document.GetType().InvokeMember(RuntimeProbe.GetString(720598747), BindingFlags.GetProperty, null, document, null);
                                if (project != null)
                                {
                                    SessionState.Vbe = project;
                                    Logger.Info(RuntimeProbe.GetString(720632999));

                                    if (SessionState.GetModuleManager() == null)
                                    {
                                        SessionState.SetModuleManager(new VbaModuleManager(project));
                                        Logger.Info(RuntimeProbe.GetString(720633060));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn(RuntimeProbe.GetString(720632845) + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(RuntimeProbe.GetString(720632906) + ex.Message);
                }
            }

            // Restarts watching for this path. If Vbe is still null, the call only stops the
            // previous watcher.
            this.WatchProject(documentPath);
        }
    }

    private void HandleSyncPayload(int connectionId, JObject message)
    {
        // A null or empty payload is logged and dropped without reaching the sync server.
        var payload = message.Value<string>(RuntimeProbe.GetString(720633743));
        if (string.IsNullOrEmpty(payload))
        {
            Logger.Warn(string.Format(RuntimeProbe.GetString(720633757), connectionId));
            return;
        }

        try
        {
            // 解析消息
            var syncMessage = SyncMessage.Deserialize(payload);
            if (syncMessage != null)
            {
                // 检查是否是待处理的响应
                if (syncMessage.Type == SyncMessageType.SYNC_RESPONSE)
                {
                    // Only a SYNC_RESPONSE can complete a waiter. When no waiter exists, the
                    // response falls through and is relayed like any other message.
                    if (this.TryCompletePending(syncMessage))
                    {
                        Logger.Info(string.Format(RuntimeProbe.GetString(720633642), connectionId));
                        return;
                    }
                }

                // Successfully parsed messages go to the sync server through SendMessage, not
                // through Broadcast.
                this.syncServer?.SendMessage(syncMessage);
            }
            else
            {
                // 如果不是同步协议消息，直接广播原始消息
                this.syncServer?.Broadcast(payload);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(RuntimeProbe.GetString(720633665) + ex.Message);
        }
    }

    private bool TryCompletePending(SyncMessage message)
    {
        // The slot is read once into a local, so a concurrent clear or replacement cannot turn it
        // null between the check and the completion.
        var pending = this.pendingResponse;
        if (pending == null)
        {
            return false;
        }

        // Only this waiter is taken off the slot; a newer request's waiter stays.
        Interlocked.CompareExchange(ref this.pendingResponse, null, pending);
        // TrySetResult does not throw if the waiter is already completed. The method still returns
        // true, so the response is consumed whenever a waiter was present.
        pending.TrySetResult(message);
        return true;
    }

    private void OnSyncMessage(string sender, SyncMessage message)
    {
        // HEARTBEAT is dropped. CONNECT and DISCONNECT are logged with the sender and then
        // forwarded. FILE_OPERATION and the listed request types are forwarded unchanged, and any
        // other type is only logged.
        switch (message.Type)
        {
            case SyncMessageType.HEARTBEAT:
                break;
            case SyncMessageType.CONNECT:
                Logger.Info(RuntimeProbe.GetString(720633480) + sender);

                this.ForwardToClients(message);
                break;
            case SyncMessageType.DISCONNECT:
                Logger.Info(RuntimeProbe.GetString(720633595) + sender);

                this.ForwardToClients(message);
                break;
            case SyncMessageType.FILE_OPERATION:
                this.ForwardToClients(message);
                break;
            case SyncMessageType.SYNC_REQUEST:
            case SyncMessageType.CONFLICT_RESOLVE:
            case SyncMessageType.EXPORT_REQUEST:
            case SyncMessageType.MODULE_SELECT:
            case SyncMessageType.MODULE_REQUEST:
            case SyncMessageType.RUN_MACRO:
            case SyncMessageType.GET_SELECTION_PROMPT:
            case SyncMessageType.CHECK_MODULE_EXISTS:
            case SyncMessageType.START_AI_PROGRAMMING:
            case SyncMessageType.GET_MODULE_CONTENT:
            case SyncMessageType.REQUEST_SYNC_TO_VBE:
                // 转发给客户端
                this.ForwardToClients(message);
                break;
            default:
                Logger.Info(string.Format(RuntimeProbe.GetString(720633386), message.Type, sender));
                break;
        }
    }

    private void ForwardToClients(SyncMessage syncMessage)
    {
        try
        {
            // 构造消息JSON
            var message = new JObject
            {
                [RuntimeProbe.GetString(720590447)] = RuntimeProbe.GetString(720633459),
                [RuntimeProbe.GetString(720633743)] = syncMessage.Serialize()
            };

            // With no pipe clients connected, the message is dropped after a warning; nothing is
            // queued.
            if (this.pipeServer == null || this.pipeServer.ClientCount() == 0)
            {
                Logger.Warn(string.Format(RuntimeProbe.GetString(720633428), syncMessage.Type));
                return;
            }

            // 1. 优先：按项目ID找到对应的连接并发送
            var connectionId = 0;
            if (!string.IsNullOrEmpty(syncMessage.ProjectId))
            {
                lock (this.connectionLock)
                {
                    // TryGetValue leaves connectionId at 0 when the ProjectId is not registered,
                    // and 0 means there is no target.
                    this.clientConnections.TryGetValue(syncMessage.ProjectId, out connectionId);
                }
            }

            if (connectionId > 0)
            {
                // If the targeted send fails, the method continues to the fallbacks below.
                if (this.pipeServer.SendTo(connectionId, message))
                {
                    Logger.Info(string.Format(RuntimeProbe.GetString(720632197), syncMessage.Type, connectionId, syncMessage.ProjectId));
                    return;
                }

                Logger.Warn(string.Format(RuntimeProbe.GetString(720632282), syncMessage.Type, connectionId));
            }

            // 2. 回退：如果只有一个连接，发送给该连接
            var clientCount = this.pipeServer.ClientCount();
            if (clientCount == 1)
            {
                foreach (var id in this.pipeServer.ClientIds())
                {
                    // If the send to the single client fails, the loop ends and the message is
                    // broadcast.
                    if (this.pipeServer.SendTo(id, message))
                    {
                        Logger.Info(string.Format(RuntimeProbe.GetString(720632073), syncMessage.Type, id));
                        return;
                    }
                }
            }

            // 3. 最后回退：广播给所有客户端
            Logger.Warn(string.Format(RuntimeProbe.GetString(720632148), clientCount, syncMessage.Type));
            this.pipeServer.Broadcast(message);
        }
        catch (Exception ex)
        {
            Logger.Warn(string.Format(RuntimeProbe.GetString(720632031), syncMessage.Type, ex.Message));
        }
    }

    private void OnAttachRequest(JObject request)
    {
        // Ids of zero or less are only logged and are not attached.
        var connectionId = request.Value<int>(RuntimeProbe.GetString(720625249));
        Logger.Info(string.Format(RuntimeProbe.GetString(720631856), connectionId));
        if (connectionId > 0)
        {
            this.AttachConnection(connectionId);
        }
    }

    private void EnsureEngine()
    {
        lock (this.engineLock)
        {
            // Once an engine exists, later calls return without creating another.
            if (SessionState.GetEngine() != null)
            {
                return;
            }

            try
            {
                // If construction fails, the failure is only logged and the engine stays null, so
                // IsVbaReady tries again on its next call.
                var engine = new WorkbookSession(null, null, RuntimeProbe.GetString(720631909), null, RuntimeProbe.GetString(720631922), 7);
                SessionState.SetEngine(engine);
                Logger.Info(RuntimeProbe.GetString(720631875));
            }
            catch (Exception ex)
            {
                Logger.Warn(RuntimeProbe.GetString(720632764) + ex.Message);
            }
        }
    }

    /// <summary>
    /// Serves as the watcher's can-sync check. It creates the engine lazily and returns false when
    /// no engine can be made or when IsReady throws.
    /// </summary>
    internal bool IsVbaReady()
    {
        var engine = SessionState.GetEngine();
        if (engine == null)
        {
            this.EnsureEngine();
            engine = SessionState.GetEngine();
        }

        if (engine == null)
        {
            return false;
        }

        try
        {
            return engine.IsReady();
        }
        catch (Exception ex)
        {
            Logger.Warn(RuntimeProbe.GetString(720632721) + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Serves as the watcher's completed handler: it logs a warning and, if an engine exists, calls
    /// its ReadPath.
    /// </summary>
    internal void ReportVbaError()
    {
        Logger.Warn(RuntimeProbe.GetString(720632820));
        SessionState.GetEngine()?.ReadPath();
    }

    internal void BindVbaCallbacks(ProjectWatcher watcher)
    {
        // A null watcher is ignored, and no callbacks are bound.
        if (watcher == null)
        {
            return;
        }

        watcher.SetCanSyncCheck(new Func<bool>(this.IsVbaReady));
        watcher.SetCompletedHandler(new Action(this.ReportVbaError));
    }

    /// <summary>
    /// Stops the watcher of the previous project; for a document path on an attached VBE, starts
    /// one that mirrors that project into its export folder and tells the sync server's clients.
    /// </summary>
    private void WatchProject(string documentPath)
    {
        // The old watcher is always stopped, even when no new one is started below.
        this.projectWatcher?.Stop();
        this.projectWatcher = null;
        if (documentPath == null || SessionState.Vbe == null || this.stopped)
        {
            return;
        }

        // The export folder is derived from the document path, and the watcher reports to the
        // current sync server.
        var watcher = new ProjectWatcher(SessionState.Vbe, documentPath, PathResolver.GetExportPath(documentPath), null, this.syncServer);
        this.BindVbaCallbacks(watcher);
        watcher.Start();
        this.projectWatcher = watcher;
    }

    /// <summary>
    /// Blocks the caller until a pipe client answers or 25 seconds pass. Every early exit returns a
    /// result with Success false and a message saying why.
    /// </summary>
    internal SyncResult RequestModuleSync(string moduleName, bool force)
    {
        var result = new SyncResult();
        result.SetSuccess(false);
        result.SetSyncedModules(new List<string>());
        result.SetMissingModules(new List<string>());

        try
        {
            // Values from the latest registration take precedence, and the SessionState values are
            // used only when those are null.
            var projectId = this.activeClientKey ?? SessionState.GetProjectId();
            var documentPath = this.activeDocumentPath ?? SessionState.GetDocumentPath();

            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(documentPath))
            {
                result.SetMessage(RuntimeProbe.GetString(720632785));
                return result;
            }

            if (this.pipeServer == null || this.pipeServer.ClientCount() == 0)
            {
                result.SetMessage(RuntimeProbe.GetString(720632700));
                return result;
            }

            var exportPath = PathResolver.GetExportPath(documentPath);
            if (string.IsNullOrEmpty(exportPath) || !Directory.Exists(exportPath))
            {
                result.SetMessage(RuntimeProbe.GetString(720632657) + exportPath);
                return result;
            }

            // The manifest is read from the export folder; a missing or empty module list ends the
            // request.
            var manifest = SyncServer.ReadHostFileInfo(exportPath);
            if (manifest?.Modules == null || manifest.Modules.Count == 0)
            {
                result.SetMessage(RuntimeProbe.GetString(720632496));
                return result;
            }

            var moduleFiles = new List<string>();
            // A named module is matched case-insensitively on Name, and the first match is used. A
            // missing file for that module fails the whole request.
            if (!string.IsNullOrEmpty(moduleName))
            {
                var moduleInfo = manifest.Modules.Values.FirstOrDefault(m => string.Equals(m.Name, moduleName, StringComparison.OrdinalIgnoreCase));
                if (moduleInfo == null)
                {
                    result.SetMessage(RuntimeProbe.GetString(720632525) + moduleName);
                    return result;
                }
                if (!File.Exists(Path.Combine(exportPath, moduleInfo.File)))
                {
                    result.SetMessage(RuntimeProbe.GetString(720632534) + moduleInfo.File);
                    return result;
                }
                moduleFiles.Add(moduleInfo.File);
            }
            else
            {
                // Without a name, files that exist are collected and the names of the others go to
                // MissingModules. For example, three modules with one file missing send two files
                // and list one missing name.
                foreach (var moduleInfo in manifest.Modules.Values)
                {
                    if (File.Exists(Path.Combine(exportPath, moduleInfo.File)))
                    {
                        moduleFiles.Add(moduleInfo.File);
                    }
                    else
                    {
                        result.GetMissingModules().Add(moduleInfo.Name);
                    }
                }
            }

            if (moduleFiles.Count == 0)
            {
                result.SetMessage(RuntimeProbe.GetString(720632369));
                return result;
            }

            // The Timestamp is in Unix milliseconds, and ChangedFolders is always empty.
            var request = new SyncMessage()
            {
                Type = SyncMessageType.SYNC_REQUEST,
                ProjectId = projectId,
                Sender = SyncSender.VSCode,
                ChangedFiles = moduleFiles,
                ChangedFolders = new List<string>(),
                Force = force,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            // The slot is filled before the request is forwarded, so a fast response cannot arrive
            // before its waiter exists.
            var pending = new TaskCompletionSource<SyncMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.pendingResponse = pending;

            Logger.Info(string.Format(RuntimeProbe.GetString(720632344), moduleFiles.Count, projectId));

            // ForwardToClients swallows its own errors, so a dropped or failed send shows up here
            // only as the timeout.
            this.ForwardToClients(request);

            if (!pending.Task.Wait(25000))
            {
                // Clearing on timeout means a late response is no longer treated as this request's
                // answer; a newer request's waiter stays.
                Interlocked.CompareExchange(ref this.pendingResponse, null, pending);
                result.SetMessage(string.Format(RuntimeProbe.GetString(720631195), 25000));
                return result;
            }

            // When the response has no message, a fixed success or failure text is used instead.
            var response = pending.Task.Result;
            result.SetSuccess(response.Success);
            result.SetMessage(response.Message ?? (response.Success ? RuntimeProbe.GetString(720631081) : RuntimeProbe.GetString(720631240)));
            // The synced list reports the requested files, not the response contents, as names
            // without an extension; for example, Module1.bas becomes Module1.
            result.SetSyncedModules(moduleFiles.Select(name => Path.GetFileNameWithoutExtension(name)).ToList());

            Logger.Info(string.Format(RuntimeProbe.GetString(720631054), result.IsSuccess(), result.GetMessage()));
        }
        catch (Exception ex)
        {
            // On an exception, the slot is cleared unconditionally, including any waiter of a
            // newer request.
            this.pendingResponse = null;
            Logger.Warn(RuntimeProbe.GetString(720631121) + ex.Message);
            result.SetMessage(RuntimeProbe.GetString(720630920) + ex.Message);
        }

        return result;
    }

    private void OnProcessExit(object sender, EventArgs e)
    {
        // Skipped after Dispose, because Dispose has already run StopServices.
        if (!this.disposed)
        {
            Logger.Info(RuntimeProbe.GetString(720630929));

            this.StopServices();
        }
    }

    private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
    {
        // Cancelling keeps the process alive, so Run's finally can stop the services in order.
        e.Cancel = true;

        Logger.Info(RuntimeProbe.GetString(720631038));

        this.RequestShutdown();
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        // Drops the waiter reference; a RequestModuleSync call that is already blocked still waits
        // until its timeout.
        this.pendingResponse = null;
        this.StopServices();
        // The event is disposed only after StopServices has returned.
        this.shutdownEvent.Dispose();
    }

    private bool IsClientKnown(string clientKey)
    {
        // Blank keys are never known; other keys are checked case-insensitively under the
        // connection lock.
        if (string.IsNullOrWhiteSpace(clientKey))
        {
            return false;
        }

        lock (this.connectionLock)
        {
            return this.clientConnections.ContainsKey(clientKey);
        }
    }

    private IEnumerable<int> GetClientIds()
    {
        // Returns an empty array when there is no pipe server, so the tracker always receives a
        // sequence.
        return this.pipeServer?.ClientIds() ?? Array.Empty<int>();
    }
}
