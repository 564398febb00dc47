/*
 * Runs a Fleck WebSocket server that keeps a table of client sessions, sends SyncMessage objects
 * to the first active session, and raises listener callbacks for status changes, incoming
 * messages, joins and leaves. Timing and address settings are read once in the constructor. Start
 * then launches three background loops that share one cancellation token: a heartbeat and timeout
 * loop, a drainer for the bounded retry queue, and a one-second connection monitor. A session is
 * live when its IsActive flag is set, and socket callbacks, failed sends and both loops write that
 * flag. Stop cancels the loops, closes and forgets every session and disposes the server.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Fleck;
using Newtonsoft.Json;
using soldador;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// WebSocket2‑服务端（Fleck 版）
/// </summary>
internal sealed class SyncServer2
{
    // ---------- 字段 ----------
    private WebSocketServer _wsServer;                     // Fleck 的服务器实例
    /// <summary>
    /// Volatile because the background loops read it on pool threads while Start and Stop write it.
    /// Each loop exits once it is false or the token is cancelled.
    /// </summary>
    private volatile bool _isRunning;                      // 运行开关
    /// <summary>
    /// A new one is created on every Start. Its token is shared by all three loops, and Stop
    /// cancels it to break their Task.Delay waits.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    // 所有在线连接（键为连接的真正 ID）
    private readonly ConcurrentDictionary<string, ClientSession> _connections
        = new ConcurrentDictionary<string, ClientSession>();

    // 待发送消息队列（当没有可用连接或发送失败时）
    private readonly ConcurrentQueue<QueuedMessage> _messageQueue
        = new ConcurrentQueue<QueuedMessage>();

    private readonly object _lockObject = new object();

    // 配置
    private string _listenAddress;
    private int _listenPort;
    /// <summary>
    /// These three values come from the timing section of the JSON file, or from SetDefaultConfig
    /// (3000, 10000 and 3). HeartbeatLoop is the only reader.
    /// </summary>
    private int _heartbeatInterval;      // 毫秒
    private int _connectionTimeout;      // 毫秒
    private int _maxRetryAttempts;

    // 连接状态属性
    private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;

    // ---------- 对外事件 ----------
    public void AddStatusListener(Action<ConnectionStatus> handler)
    {
        // Delegates are immutable, so the loop builds a combined list from a snapshot and
        // publishes it with CompareExchange. If another thread replaced the field in between, the
        // exchange returns a different value and the loop retries with a fresh snapshot. Adding
        // the same handler twice makes it run twice.
        Action<ConnectionStatus> original;
        Action<ConnectionStatus> combined;
        do
        {
            original = this.StatusChanged;
            combined = (Action<ConnectionStatus>)System.Delegate.Combine(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<ConnectionStatus>>(ref this.StatusChanged, combined, original) != original);
    }

    public void RemoveStatusListener(Action<ConnectionStatus> handler)
    {
        // This is the same lock-free retry as in the add methods. Delegate.Remove drops the last
        // occurrence of the handler and leaves the list unchanged when the handler is absent.
        Action<ConnectionStatus> original;
        Action<ConnectionStatus> combined;
        do
        {
            original = this.StatusChanged;
            combined = (Action<ConnectionStatus>)System.Delegate.Remove(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<ConnectionStatus>>(ref this.StatusChanged, combined, original) != original);
    }
    /// <summary>
    /// Invoked only from UpdateConnectionStatus, and only when the status actually changes.
    /// </summary>
    private Action<ConnectionStatus> StatusChanged;   // 连接状态改变

    public void AddMessageListener(Action<string, SyncMessage> handler)
    {
        Action<string, SyncMessage> original;
        Action<string, SyncMessage> combined;
        do
        {
            original = this.MessageReceived;
            combined = (Action<string, SyncMessage>)System.Delegate.Combine(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<string, SyncMessage>>(ref this.MessageReceived, combined, original) != original);
    }

    public void RemoveMessageListener(Action<string, SyncMessage> handler)
    {
        Action<string, SyncMessage> original;
        Action<string, SyncMessage> combined;
        do
        {
            original = this.MessageReceived;
            combined = (Action<string, SyncMessage>)System.Delegate.Remove(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<string, SyncMessage>>(ref this.MessageReceived, combined, original) != original);
    }
    /// <summary>
    /// Raised by HandleMessage for every message that deserializes. It carries the message's own
    /// ProjectId, and it fires whether or not the sending socket has a session in the table.
    /// </summary>
    private Action<string, SyncMessage> MessageReceived;         // 收到对端消息

    public void AddJoinListener(Action<string> handler)
    {
        Action<string> original;
        Action<string> combined;
        do
        {
            original = this.ConnectionEstablished;
            combined = (Action<string>)System.Delegate.Combine(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<string>>(ref this.ConnectionEstablished, combined, original) != original);
    }

    public void RemoveJoinListener(Action<string> handler)
    {
        Action<string> original;
        Action<string> combined;
        do
        {
            original = this.ConnectionEstablished;
            combined = (Action<string>)System.Delegate.Remove(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<string>>(ref this.ConnectionEstablished, combined, original) != original);
    }
    /// <summary>
    /// Raised only when a known session sends CONNECT with a non-empty ProjectId, and it receives
    /// that project id.
    /// </summary>
    private Action<string> ConnectionEstablished;      // 对端握手成功

    public void AddLeaveListener(Action<string> handler)
    {
        Action<string> original;
        Action<string> combined;
        do
        {
            original = this.ConnectionDropped;
            combined = (Action<string>)System.Delegate.Combine(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<string>>(ref this.ConnectionDropped, combined, original) != original);
    }

    public void RemoveLeaveListener(Action<string> handler)
    {
        Action<string> original;
        Action<string> combined;
        do
        {
            original = this.ConnectionDropped;
            combined = (Action<string>)System.Delegate.Remove(original, handler);
        }
        while ((object)System.Threading.Interlocked.CompareExchange<Action<string>>(ref this.ConnectionDropped, combined, original) != original);
    }
    /// <summary>
    /// Raised by RemoveConnection with the session's ProjectId, which is still null if the client
    /// closed before sending CONNECT. Sessions that ConnectionMonitor drops after a send exception
    /// leave without this event.
    /// </summary>
    private Action<string> ConnectionDropped;          // 对端断开连接

    // 获取当前连接状态
    public ConnectionStatus GetStatus()
    {
        // Returns the last value set by UpdateConnectionStatus. Right after Start this is
        // Connected, even before any client joins.
        return _connectionStatus;
    }

    // 更新连接状态
    private void UpdateConnectionStatus(ConnectionStatus newStatus)
    {
        // Repeated reports of the same status are silent, so listeners see only transitions.
        if (_connectionStatus != newStatus)
        {
            _connectionStatus = newStatus;
            StatusChanged?.Invoke(newStatus);
        }
    }

    // ---------- 状态查询 ----------
    public bool HasClients()
    {
        // Only sessions still flagged active are counted. Sessions that HeartbeatLoop has marked
        // inactive stay in the dictionary but are ignored here, in CountClients and by
        // GetFirstConnection.
        return _connections.Values.Any(c => c.IsActive);
    }

    public bool IsRunning()
    {
        return _isRunning;
    }

    public int CountClients()
    {
        return _connections.Values.Count(c => c.IsActive);
    }

    // ---------- 构造 ----------
    public SyncServer2()
    {
        // Configuration is read only here, and Start reuses these values, so later edits to the
        // files reach only a new instance.
        LoadConfig();
    }

    private void LoadConfig()
    {
        // A null LocalAddress falls back to a fixed string, while LocalPort is copied as is. Any
        // exception, including one from ConfigLoader itself, lands in SetDefaultConfig, which then
        // fills whatever address and port are still unset.
        try
        {
            ServerConfig config = ConfigLoader.LoadConfigFromDefaultLocation();
            this._listenAddress = config.LocalAddress ?? RuntimeProbe.GetString(720624224);
            this._listenPort = config.LocalPort;
            string cfgPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory, RuntimeProbe.GetString(720619732));
            if (File.Exists(cfgPath))
            {
                // The timing settings come from a separate JSON file beside the assembly. A
                // missing section or file, or any parse or cast error, leads to SetDefaultConfig,
                // which keeps the address and port just read from ServerConfig.
                dynamic dyn = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(cfgPath));
                if (dyn?[RuntimeProbe.GetString(720631499)] != null)
                {
                    // A missing key yields null and takes the literal default. For example, a
                    // section holding only the interval key set to 5000 gives 5000, 10000 and 3.
                    this._heartbeatInterval = (int)(dyn[RuntimeProbe.GetString(720631499)][RuntimeProbe.GetString(720629029)] ?? 3000);
                    this._connectionTimeout = (int)(dyn[RuntimeProbe.GetString(720631499)][RuntimeProbe.GetString(720629005)] ?? 10000);
                    this._maxRetryAttempts = (int)(dyn[RuntimeProbe.GetString(720631499)][RuntimeProbe.GetString(720629018)] ?? 3);
                }
                else
                {
                    SetDefaultConfig();
                }
            }
            else
            {
                SetDefaultConfig();
            }
        }
        catch (Exception)
        {
            SetDefaultConfig();
        }
    }

    private void SetDefaultConfig()
    {
        // An address or port already read is kept, and a port of 0 becomes 18765. The three timing
        // values are always overwritten.
        this._listenAddress = this._listenAddress ?? RuntimeProbe.GetString(720624224);
        this._listenPort = this._listenPort != 0 ? this._listenPort : 18765;
        this._heartbeatInterval = 3000;
        this._connectionTimeout = 10000;
        this._maxRetryAttempts = 3;
    }

    // ---------- 启动 ----------
    public void Start()
    {
        // A second Start while running is ignored, so the loops are never launched twice.
        if (_isRunning)
            return;

        try
        {
            _cancellationTokenSource = new CancellationTokenSource();

            // The configured address is compared in lower case against one fixed value and
            // replaced by another bind string on a match. Otherwise it is used unchanged, and
            // either way it is formatted with the port into the listen URL.
            string bindAddress = this._listenAddress.ToLower() == RuntimeProbe.GetString(720624224) ? RuntimeProbe.GetString(720631300) : this._listenAddress;
            string url = string.Format(RuntimeProbe.GetString(720631316), bindAddress, this._listenPort);

            _wsServer = new WebSocketServer(url, true);
            // The callback only wires handlers onto each new socket, so a session appears later,
            // when OnOpen fires.
            _wsServer.Start(socket => ConfigureSocket(socket)); // 监听回调

            _isRunning = true;
            // Status becomes Connected as soon as the listener is up. The first HeartbeatLoop tick
            // calls CheckConnectionStatus and turns it to Disconnected if no client is active by
            // then.
            UpdateConnectionStatus(ConnectionStatus.Connected);

            // 启动后台任务
            Task.Run(() => HeartbeatLoop(_cancellationTokenSource.Token));
            // The tasks are neither awaited nor stored. They end on their own once Stop cancels
            // the token or clears _isRunning.
            Task.Run(() => MessageQueueProcessor(_cancellationTokenSource.Token));
            Task.Run(() => ConnectionMonitor(_cancellationTokenSource.Token));
        }
        catch (Exception ex)
        {
            // IsRunning stays false; the reason is logged, as SyncServer does.
            Logger.Info("启动WebSocket服务器失败: " + ex);
            UpdateConnectionStatus(ConnectionStatus.Disconnected);
        }
    }

    // ---------- 停止 ----------
    public void Stop()
    {
        if (!_isRunning)
            return;

        // Cancelling first makes each loop leave its delay through OperationCanceledException
        // rather than start another pass over sessions that are being closed.
        _cancellationTokenSource?.Cancel();
        _isRunning = false;

        // 关闭所有客户端连接
        foreach (var conn in _connections.Values)
        {
            try { conn.Socket?.Close(); }
            catch { /* 忽略关闭异常 */ }
        }
        // _messageQueue is left as is, so after a later Start the drainer still tries any queued
        // message younger than 30 seconds.
        _connections.Clear();

        _wsServer?.Dispose();
        UpdateConnectionStatus(ConnectionStatus.Disconnected);
    }

    // ---------- 发送 ----------
    public void Dispatch(SyncMessage message)
    {
        // A null message is dropped without queueing.
        if (message == null)
            return;

        // With no active session the message is queued, and the drainer sends it if a client
        // becomes active within 30 seconds.
        if (!HasClients())
        {
            EnqueueMessage(message);
            return;
        }

        // All messages go to one client: the first active session in dictionary enumeration order.
        // They are never broadcast. A message whose immediate send fails is queued.
        var conn = GetFirstConnection();
        // When Send throws, SendMessageToConnection marks the session inactive, so the queued copy
        // goes to the next active session, if there is one.
        if (conn == null || !SendMessageToConnection(conn, message))          // 先尝试立即发送
            EnqueueMessage(message);
    }

    /// <summary>
    /// 便捷方法：发送同步请求
    /// </summary>
    public void PublishChange(string projectId, List<string> changedFiles, List<string> changedFolders)
    {
        // Unlike the other Publish methods, this returns without queueing when no client is
        // active, so a change published while nobody is connected is not kept.
        if (!HasClients()) return;
        var payload = SyncMessage.CreateSyncRequest(projectId, SyncSender.VBE, changedFiles, changedFolders);
        Dispatch(payload);
    }

    /// <summary>
    /// 便捷方法：发送冲突检测信息
    /// </summary>
    public void PublishConflicts(string projectId, List<ConflictEntry> conflicts)
    {
        SyncMessage msg = SyncMessage.CreateConflictDetect(projectId, conflicts);
        Dispatch(msg);
    }

    // 便捷方法：发送同步响应
    public void PublishSyncResponse(string projectId, bool success, string message)
    {
        SyncMessage msg = SyncMessage.CreateSyncResponse(projectId, success, message);
        Dispatch(msg);
    }

    // 便捷方法：发送确认信息
    public void PublishConfirm(string projectId, bool success, string message)
    {
        SyncMessage msg = SyncMessage.CreateConfirm(projectId, success, message);
        Dispatch(msg);
    }

    // 便捷方法：向首个在线客户端发送同步请求
    public SyncResult RequestSync(string filePath, bool fullSync)
    {
        SyncResult res = new SyncResult
        {
            Success = false,
            Errors = new List<string>(),
            Output = new List<string>()
        };
        try
        {
            ClientSession conn = GetFirstConnection();
            if (conn == null)
            {
                res.Message = RuntimeProbe.GetString(720630346);
                return res;
            }
            // The request details are serialized into Data as a JSON string, and the timestamp is
            // local time formatted with a string from RuntimeProbe.
            string payload = JsonConvert.SerializeObject(new
            {
                Action = RuntimeProbe.GetString(720629116),
                FilePath = filePath,
                FullSync = fullSync,
                Timestamp = DateTime.Now.ToString(RuntimeProbe.GetString(720597293))
            });
            // ProjectId comes from the chosen session, so it is null if that client has not yet
            // sent CONNECT.
            SyncMessage request = new SyncMessage
            {
                Type = SyncMessageType.SYNC_REQUEST,
                ProjectId = conn.ProjectId,
                Data = payload
            };
            // Success here only means the request was handed to Dispatch, which may have queued it
            // instead of sending it.
            Dispatch(request);
            res.Success = true;
            // The text depends only on whether filePath is empty. Otherwise the path sits between
            // two fixed strings.
            res.Message = System.String.IsNullOrEmpty(filePath) ? RuntimeProbe.GetString(720628878) : RuntimeProbe.GetString(720629062) + filePath + RuntimeProbe.GetString(720628905);
        }
        catch (Exception ex)
        {
            res.Message = RuntimeProbe.GetString(720629199) + ex.Message;
        }
        return res;
    }

    // ---------- 内部实现 ----------
    private void ConfigureSocket(IWebSocketConnection socket)
    {
        // All handlers key the session by the connection Guid as a string, so open, close and
        // message events find the same entry.
        socket.OnOpen = () => AddConnection(socket);

        socket.OnClose = () => RemoveConnection(socket);

        socket.OnMessage = (data) => HandleMessage(socket, data);

        socket.OnError = (ex) => HandleError(socket, ex);
    }

    /// <summary>
    /// Each tick waits _heartbeatInterval ms, then checks every active session for silence longer
    /// than _connectionTimeout. Such ticks are counted in RetryCount, and the session is
    /// deactivated when the count reaches _maxRetryAttempts. Every other active session gets a
    /// heartbeat carrying the current status.
    /// </summary>
    private async Task HeartbeatLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _isRunning)
        {
            try
            {
                await Task.Delay(_heartbeatInterval, token);

                foreach (var conn in _connections.Values.Where(c => c.IsActive))
                {
                    try
                    {
                        if ((DateTime.Now - conn.LastActiveTime).TotalMilliseconds > _connectionTimeout)
                        {
                            // Trace with defaults, for a session last active at 0 s. The tick near
                            // 12 s exceeds 10000 ms (RetryCount 1), 15 s gives 2, and at 18 s the
                            // count reaches 3, so the session is deactivated with no heartbeat
                            // sent. Any incoming message or successful monitor probe resets the
                            // count, so this path is reached only by sessions the monitor does not
                            // refresh.
                            if (++conn.RetryCount >= _maxRetryAttempts)
                            {
                                conn.IsActive = false;
                                continue;
                            }
                        }

                        var heartbeat = new SyncMessage
                        {
                            Type = SyncMessageType.HEARTBEAT,
                            ProjectId = conn.ProjectId,
                            Status = GetStatus()
                        };

                        conn.Socket?.Send(heartbeat.Serialize());
                    }
                    catch (Exception)
                    {
                        // A send exception only deactivates the session. It stays in the
                        // dictionary but receives no further heartbeats.
                        conn.IsActive = false;
                    }
                }

                // Run after every pass, so the status follows the active set even when no socket
                // event fired.
                CheckConnectionStatus();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* 忽略其他异常 */ }
        }
    }

    private async Task MessageQueueProcessor(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _isRunning)
        {
            try
            {
                // The queue is polled every 100 ms rather than signalled.
                await Task.Delay(100, token);

                while (_messageQueue.TryDequeue(out var item))
                {
                    if (token.IsCancellationRequested) break;

                    // Age is measured from the first enqueue, and retries keep that timestamp, so
                    // 30 seconds is the total lifetime.
                    if ((DateTime.Now - item.GetQueuedAt()).TotalSeconds > 30)
                        continue; // 超过30 s 丢弃

                    var conn = GetFirstConnection();
                    if (conn == null)
                    {
                        _messageQueue.Enqueue(item);   // 没有可用连接时放回队列并退出
                        break;
                    }

                    // Attempts go 0, 1, 2, 3 on successive failures, and a failure at 3 drops the
                    // item, so the drainer tries at most four sends. When the queue holds only
                    // this item, the retries happen back to back within one pass.
                    if (!SendMessageToConnection(conn, item.GetMessage()))
                    {
                        if (item.GetAttempts() < 3)
                        {
                            item.SetAttempts(item.GetAttempts() + 1);
                            _messageQueue.Enqueue(item);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* 忽略其他异常 */ }
        }
    }

    private async Task ConnectionMonitor(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _isRunning)
        {
            try
            {
                await Task.Delay(1_000, token);      // 固定 1 秒

                foreach (var conn in _connections.Values.Where(c => c.IsActive))
                {
                    try
                    {
                        // Only sockets Fleck reports as available are probed. A successful send
                        // counts as proof of life and resets LastActiveTime and RetryCount, which
                        // keeps HeartbeatLoop's timeout from firing for these sessions.
                        if (conn.Socket != null && conn.Socket.IsAvailable)
                        {
                            var hb = new SyncMessage
                            {
                                Type = SyncMessageType.HEARTBEAT,
                                ProjectId = conn.ProjectId
                            };
                            conn.Socket.Send(hb.Serialize());

                            conn.IsActive = true;
                            conn.LastActiveTime = DateTime.Now;
                            conn.RetryCount = 0;

                            CheckConnectionStatus();
                        }
                    }
                    catch
                    {
                        // The session is removed outright, without clearing IsActive or raising
                        // ConnectionDropped.
                        _connections.TryRemove(conn.ConnId, out _);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* 忽略其他异常 */ }
        }
    }

    private void EnqueueMessage(SyncMessage message)
    {
        // When 1000 or more messages wait, the oldest is discarded first, so a burst keeps the
        // newest ones.
        if (_messageQueue.Count >= 1_000)
            _messageQueue.TryDequeue(out _);

        QueuedMessage item = new QueuedMessage();
        item.SetMessage(message);
        item.SetQueuedAt(DateTime.Now);
        item.SetAttempts(0);
        _messageQueue.Enqueue(item);
    }

    private bool SendMessageToConnection(ClientSession conn, SyncMessage message)
    {
        try
        {
            // A missing socket or an inactive session returns false without trying to send.
            if (conn?.Socket == null || !conn.IsActive)
                return false;

            string json = message.Serialize();
            conn.Socket.Send(json);
            return true;
        }
        catch (Exception)
        {
            // Once marked inactive, the session is skipped by GetFirstConnection, so later sends
            // move on to another session.
            conn.IsActive = false;
            return false;
        }
    }

    private ClientSession GetFirstConnection()
    {
        // ConcurrentDictionary gives no insertion order, so the chosen session is whichever active
        // one enumerates first, not necessarily the oldest.
        return _connections.Values.FirstOrDefault(c => c.IsActive);
    }

    private void CheckConnectionStatus()
    {
        // Sets Connected when at least one session is active. It sets Disconnected only when none
        // is active and the status was Connected.
        bool hasValid = _connections.Values.Any(c => c.IsActive);

        if (hasValid && _connectionStatus != ConnectionStatus.Connected)
            UpdateConnectionStatus(ConnectionStatus.Connected);
        else if (!hasValid && _connectionStatus == ConnectionStatus.Connected)
            UpdateConnectionStatus(ConnectionStatus.Disconnected);
    }

    /// <summary>
    /// 计算字符串 UTF-8 字节的 MD5，返回十六进制文本。
    /// </summary>
    public static string ComputeMd5Hex(string input)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            // The string is hashed as UTF-8. A null input throws from GetBytes.
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hash = md5.ComputeHash(bytes);
            var sb = new System.Text.StringBuilder();
            foreach (var b in hash)
                sb.Append(b.ToString(RuntimeProbe.GetString(720630387)));
            return sb.ToString();
        }
    }

    public static string ComputeHash(string input)
    {
        // Same result as ComputeMd5Hex for the same input.
        return ComputeMd5Hex(input);
    }

    public static ExportManifest ReadExportManifest(string directory)
    {
        // A fixed file name is joined to the directory. A null directory throws from Path.Combine,
        // which runs outside the try.
        string metaPath = Path.Combine(directory, RuntimeProbe.GetString(720585540));
        if (!File.Exists(metaPath)) return null;
        try
        {
            string json = File.ReadAllText(metaPath);
            return JsonConvert.DeserializeObject<ExportManifest>(json);
        }
        catch (Exception)
        {
            // A read or parse failure returns null, the same as a missing file.
            return null;
        }
    }

    // ---------- 内部事件处理 ----------
    private void HandleMessage(IWebSocketConnection socket, string data)
    {
        try
        {
            // A null result is ignored. Every exception in this method, including one thrown by a
            // listener, is swallowed by the catch.
            SyncMessage msg = SyncMessage.Deserialize(data);
            if (msg is null) return;

            string connId = socket.ConnectionInfo.Id.ToString();
            // Any valid message from a known socket refreshes LastActiveTime and resets
            // RetryCount, so regular client traffic keeps the session from timing out.
            if (_connections.TryGetValue(connId, out var conn))
            {
                conn.LastActiveTime = DateTime.Now;
                conn.RetryCount = 0;

                // 处理连接请求
                if (msg.Type == SyncMessageType.CONNECT && !string.IsNullOrEmpty(msg.ProjectId))
                {
                    conn.ProjectId = msg.ProjectId;
                    conn.WorkspacePath = msg.WorkspacePath;
                    UpdateConnectionStatus(ConnectionStatus.Connected);
                    // 触发连接建立事件
                    ConnectionEstablished?.Invoke(msg.ProjectId);
                }
                else if (msg.Type == SyncMessageType.HEARTBEAT)
                {
                    // 心跳消息，更新连接状态
                    UpdateConnectionStatus(ConnectionStatus.Connected);
                }
            }

            // This call sits outside the lookup, so messages from sockets without a session still
            // reach listeners.
            MessageReceived?.Invoke(msg.ProjectId, msg);
        }
        catch (Exception)
        {
            // 忽略解析错误
        }
    }

    /// <summary>
    /// Socket errors leave the session untouched. Its state is changed only by OnClose, failed
    /// sends and the background loops.
    /// </summary>
    private void HandleError(IWebSocketConnection socket, Exception ex)
    {
        // 忽略错误
    }

    private void AddConnection(IWebSocketConnection socket)
    {
        string connId = socket.ConnectionInfo.Id.ToString();
        ClientSession conn = new ClientSession();
        conn.ConnId = connId;
        conn.Socket = socket;
        conn.ConnectedTime = DateTime.Now;
        conn.LastActiveTime = DateTime.Now;
        conn.RetryCount = 0;
        conn.IsActive = true;
        // The indexer replaces any entry with the same id instead of failing. The session starts
        // active with no ProjectId until CONNECT arrives.
        _connections[connId] = conn;
    }

    private void RemoveConnection(IWebSocketConnection socket)
    {
        string connId = socket.ConnectionInfo.Id.ToString();
        ClientSession conn;
        if (_connections.TryRemove(connId, out conn))
        {
            // Clearing the flag stops any thread still holding this session, such as the drainer
            // mid-pass, from sending to it.
            conn.IsActive = false;
            // 触发客户端断开连接事件
            ConnectionDropped?.Invoke(conn.ProjectId);
            // Status drops to Disconnected only when no other active session remains.
            if (!HasClients())
                UpdateConnectionStatus(ConnectionStatus.Disconnected);
        }
    }

    // ---------- 连接信息 ----------
    private sealed class ClientSession
    {
        public string ConnId { get; set; }
        public IWebSocketConnection Socket { get; set; }
        public string ProjectId { get; set; }
        public string WorkspacePath { get; set; }
        public DateTime ConnectedTime { get; set; }
        public DateTime LastActiveTime { get; set; }
        public int RetryCount { get; set; }
        /// <summary>
        /// Volatile so that writes from socket callbacks, the loops and failed sends are seen by
        /// readers on other threads.
        /// </summary>
        public volatile bool IsActive;
    }

    // ---------- 队列项 ----------
    private sealed class QueuedMessage
    {
        /// <summary>
        /// The queued message, its first-enqueue time and its retry count. EnqueueMessage sets the
        /// count to 0, and MessageQueueProcessor advances it.
        /// </summary>
        private SyncMessage _message;
        private DateTime _queuedAt;
        private int _attempts;

        public SyncMessage GetMessage()
        {
            return _message;
        }

        public void SetMessage(SyncMessage message)
        {
            _message = message;
        }

        public DateTime GetQueuedAt()
        {
            return _queuedAt;
        }

        public void SetQueuedAt(DateTime queuedAt)
        {
            _queuedAt = queuedAt;
        }

        public int GetAttempts()
        {
            return _attempts;
        }

        public void SetAttempts(int attempts)
        {
            _attempts = attempts;
        }
    }
}
