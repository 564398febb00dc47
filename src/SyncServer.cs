/*
 * Runs a Fleck WebSocket server that registers clients by the project id in their CONNECT message,
 * sends SyncMessage objects to them and reports status and connection changes through handler
 * delegates. Start opens the listener, OnClientConnected wires each socket's callbacks, and a
 * heartbeat loop pings registered clients every 5000 ms. OnMessageReceived changes the shared maps
 * under syncRoot, then flushes queued messages and raises handlers after releasing the lock.
 * SendMessage delivers to a connected target, or else queues most message types per client id
 * until that id connects. RequestVbeSync blocks on a TaskCompletionSource keyed by request id
 * until a matching response arrives or 25000 ms pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using soldador;

/// <summary>
/// The three client-keyed dictionaries are read and written under syncRoot, while handler delegates
/// are swapped with compare-and-swap loops so registering a handler takes no lock.
/// </summary>
internal sealed class SyncServer
{
	/// <summary>
	/// A socket enters this map only after it sends CONNECT with a non-empty ProjectId. A second
	/// CONNECT with the same id replaces the earlier socket.
	/// </summary>
	private readonly Dictionary<string, IWebSocketConnection> connections = new Dictionary<string, IWebSocketConnection>();

	/// <summary>
	/// Holds the HostFilePath from CONNECT, and only when one was sent, so a lookup can miss even
	/// for a connected client.
	/// </summary>
	private readonly Dictionary<string, string> connectionTags = new Dictionary<string, string>();

	private WebSocketServer server;

	/// <summary>
	/// Guards Start and Stop against repeated calls, so a second Start while listening does
	/// nothing.
	/// </summary>
	private bool isRunning;

	private readonly object syncRoot = new object();

	/// <summary>
	/// Start replaces it and Stop cancels it, which ends the running HeartbeatLoop.
	/// </summary>
	private CancellationTokenSource heartbeatCancellation;

	private string bindAddress;

	private int port;

	private int webSocketPort;

	private int heartbeatInterval;

	/// <summary>
	/// Changed only through SetStatus, which raises statusChanged on real transitions only.
	/// </summary>
	private ConnectionStatus status;

	private Action<ConnectionStatus> statusChanged;

	private Action<string, SyncMessage> messageReceived;

	/// <summary>
	/// When set, heartbeats report a per-client status from it. When null, they carry the
	/// server-wide status.
	/// </summary>
	private Func<string, bool> statusProvider;

	/// <summary>
	/// Raised with true on CONNECT and with false on DISCONNECT, socket close, Stop and
	/// DisconnectAll.
	/// </summary>
	private Action<string, bool> connectionChanged;

	/// <summary>
	/// Concurrent because the waiting caller and the socket callback thread touch it without
	/// syncRoot. Each entry leaves on a response or on timeout.
	/// </summary>
	private readonly ConcurrentDictionary<string, TaskCompletionSource<SyncResult>> pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<SyncResult>>();

	/// <summary>
	/// Keys ignore case, so ids that differ only in letter case share one queue. Each queue is
	/// capped at 100 payloads.
	/// </summary>
	private readonly Dictionary<string, Queue<string>> pendingMessages = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);

	public SyncServer()
	{
		// Settings are read once per instance, so later config changes need a new instance.
		LoadConfiguration();
	}

	/// <summary>
	/// Combines the handler onto a snapshot and swaps it in only if the field still holds that
	/// snapshot. If another thread changed the field in between, CompareExchange returns the newer
	/// value and the loop retries with it, so no concurrent add is lost.
	/// </summary>
	public void AddStatusHandler(Action<ConnectionStatus> handler)
	{
		Action<ConnectionStatus> action = statusChanged;
		while (true)
		{
			Action<ConnectionStatus> action2 = action;
			Action<ConnectionStatus> value = (Action<ConnectionStatus>)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange(ref statusChanged, value, action2);
			if (action == action2)
			{
				break;
			}
		}
	}

	/// <summary>
	/// Same retry loop as AddStatusHandler. Removing a handler that is not registered leaves the
	/// list unchanged, and the loop ends after one pass.
	/// </summary>
	public void RemoveStatusHandler(Action<ConnectionStatus> handler)
	{
		Action<ConnectionStatus> action = statusChanged;
		while (true)
		{
			Action<ConnectionStatus> action2 = action;
			Action<ConnectionStatus> value = (Action<ConnectionStatus>)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange(ref statusChanged, value, action2);
			if (action == action2)
			{
				break;
			}
		}
	}

	/// <summary>
	/// Same lock-free pattern, applied to the handlers that receive every parsed message.
	/// </summary>
	public void AddMessageHandler(Action<string, SyncMessage> handler)
	{
		Action<string, SyncMessage> action = messageReceived;
		while (true)
		{
			Action<string, SyncMessage> action2 = action;
			Action<string, SyncMessage> value = (Action<string, SyncMessage>)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange(ref messageReceived, value, action2);
			if (action == action2)
			{
				break;
			}
		}
	}

	public void RemoveMessageHandler(Action<string, SyncMessage> handler)
	{
		Action<string, SyncMessage> action = messageReceived;
		while (true)
		{
			Action<string, SyncMessage> action2 = action;
			Action<string, SyncMessage> value = (Action<string, SyncMessage>)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange(ref messageReceived, value, action2);
			if (action == action2)
			{
				break;
			}
		}
	}

	/// <summary>
	/// Plain assignments with no retry loop. connectionChanged and statusProvider stay in place.
	/// </summary>
	public void ClearHandlers()
	{
		statusChanged = null;
		messageReceived = null;
	}

	public void AddConnectionHandler(Action<string, bool> handler)
	{
		Action<string, bool> action = connectionChanged;
		while (true)
		{
			Action<string, bool> action2 = action;
			Action<string, bool> value = (Action<string, bool>)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange(ref connectionChanged, value, action2);
			if (action == action2)
			{
				break;
			}
		}
	}

	public void RemoveConnectionHandler(Action<string, bool> handler)
	{
		Action<string, bool> action = connectionChanged;
		while (true)
		{
			Action<string, bool> action2 = action;
			Action<string, bool> value = (Action<string, bool>)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange(ref connectionChanged, value, action2);
			if (action == action2)
			{
				break;
			}
		}
	}

	public ConnectionStatus GetStatus()
	{
		return status;
	}

	/// <summary>
	/// Several callers run this while holding syncRoot, so status handlers run under the lock. The
	/// lock is reentrant, so a handler that calls back into locked members on the same thread does
	/// not block itself.
	/// </summary>
	private void SetStatus(ConnectionStatus newStatus)
	{
		if (status != newStatus)
		{
			status = newStatus;
			statusChanged?.Invoke(newStatus);
		}
	}

	public bool HasConnections()
	{
		return connections.Count > 0;
	}

	public bool IsRunning()
	{
		return isRunning;
	}

	public bool IsConnected(string clientId)
	{
		if (string.IsNullOrEmpty(clientId))
		{
			return false;
		}
		lock (syncRoot)
		{
			return connections.ContainsKey(clientId);
		}
	}

	public List<string> GetConnectionIds()
	{
		lock (syncRoot)
		{
			return new List<string>(connections.Keys);
		}
	}

	/// <summary>
	/// Dictionary enumeration order carries no contract, so "first" means whichever entry
	/// enumeration yields. RequestVbeSync picks its target this way.
	/// </summary>
	public IWebSocketConnection GetFirstConnection()
	{
		lock (syncRoot)
		{
			return connections.Values.FirstOrDefault();
		}
	}

	public string GetFirstConnectionId()
	{
		lock (syncRoot)
		{
			return connections.Keys.FirstOrDefault();
		}
	}

	public void SetStatusProvider(Func<string, bool> provider)
	{
		statusProvider = provider;
	}

	/// <summary>
	/// Nothing is sent when projectId is empty. STATUS_UPDATE is not queueable, so it is logged and
	/// dropped when that client is offline.
	/// </summary>
	public void SendStatusUpdate(string projectId, ConnectionStatus connectionStatus, string message)
	{
		if (!string.IsNullOrEmpty(projectId))
		{
			try
			{
				SyncMessage update = new SyncMessage();
				update.Type = SyncMessageType.STATUS_UPDATE;
				update.ProjectId = projectId;
				update.Status = connectionStatus;
				update.Message = message ?? string.Empty;
				update.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				SendMessage(update);
			}
			catch (Exception ex)
			{
				Logger.Warn("发送VBE状态失败: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Bind address and sync port come from ConfigLoader, and the WebSocket port and heartbeat
	/// interval come from config.json. Any exception, including one from ConfigLoader, resets all
	/// four to the fallback values.
	/// </summary>
	private void LoadConfiguration()
	{
		try
		{
			ServerConfig config = ConfigLoader.Load();
			bindAddress = config.GetBindAddress() ?? "localhost";
			port = config.GetSyncPort();
			// When GetDirectoryName yields null, the AppDomain base directory is used instead.
			string configPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory, "config.json");
			if (File.Exists(configPath))
			{
				// With dynamic JSON, an absent Port or HeartbeatInterval reads as null, so the ??
				// defaults apply. For example, a file with only a WebSocket section yields 3000
				// and 10.
				dynamic settings = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(configPath));
				if (settings?.WebSocket != null)
				{
					webSocketPort = settings.WebSocket.Port ?? 3000;
					heartbeatInterval = settings.WebSocket.HeartbeatInterval ?? 10;
				}
				else
				{
					webSocketPort = 3000;
					heartbeatInterval = 10;
				}
			}
			else
			{
				webSocketPort = 3000;
				heartbeatInterval = 10;
			}
		}
		catch (Exception)
		{
			bindAddress = "localhost";
			port = 18765;
			webSocketPort = 3000;
			heartbeatInterval = 10;
		}
	}

	public void Start()
	{
		if (isRunning)
		{
			return;
		}
		try
		{
			string host = bindAddress.ToLower() != "localhost" ? bindAddress : "127.0.0.1";
			string location = $"ws://{host}:{port}";
			server = new WebSocketServer(location, true);
			server.Start(OnClientConnected);
			isRunning = true;
			// Status turns Connected as soon as the listener starts, before any client registers.
			SetStatus(ConnectionStatus.Connected);
			Logger.Info("WebSocket服务器已启动，监听: " + location);
			StartHeartbeat();
		}
		catch (Exception ex)
		{
			Logger.Info("启动WebSocket服务器失败: " + ex);
			// isRunning stays false on failure, so a later Start can retry.
			SetStatus(ConnectionStatus.Disconnected);
		}
	}

	public void Stop()
	{
		if (!isRunning)
		{
			return;
		}
		// Cancelling first stops the heartbeat loop from sending to sockets that are about to
		// close.
		heartbeatCancellation?.Cancel();
		List<string> closedIds;
		lock (syncRoot)
		{
			// Ids are copied before the map is cleared so connectionChanged can be raised after
			// the lock is released.
			closedIds = connections.Keys.ToList();
			foreach (IWebSocketConnection connection in connections.Values)
			{
				try
				{
					connection.Close();
				}
				catch
				{
				}
			}
			connections.Clear();
			pendingMessages.Clear();
		}
		server?.Dispose();
		server = null;
		isRunning = false;
		SetStatus(ConnectionStatus.Disconnected);
		// Each id gets its own try, so a throwing handler cannot block notifications for the
		// remaining ids.
		foreach (string id in closedIds)
		{
			try
			{
				connectionChanged?.Invoke(id, false);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Sends DISCONNECT and closes each socket from a snapshot taken outside the lock, then clears
	/// the maps. isRunning and the listener are untouched, so new clients can still connect.
	/// </summary>
	public void DisconnectAll()
	{
		List<KeyValuePair<string, IWebSocketConnection>> list;
		lock (syncRoot)
		{
			list = connections.ToList();
		}
		foreach (KeyValuePair<string, IWebSocketConnection> item in list)
		{
			try
			{
				item.Value.Send(SyncMessage.CreateDisconnect(item.Key).Serialize());
			}
			catch
			{
			}
			try
			{
				item.Value.Close();
			}
			catch
			{
			}
		}
		lock (syncRoot)
		{
			connections.Clear();
			connectionTags.Clear();
			pendingMessages.Clear();
			SetStatus(ConnectionStatus.Disconnected);
		}
		foreach (KeyValuePair<string, IWebSocketConnection> item in list)
		{
			try
			{
				connectionChanged?.Invoke(item.Key, false);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// A fresh token source on each Start lets a Stop and Start cycle run a new loop.
	/// </summary>
	private void StartHeartbeat()
	{
		heartbeatCancellation = new CancellationTokenSource();
		Task.Run(HeartbeatLoop);
	}

	/// <summary>
	/// Holds syncRoot for the whole pass, so statusProvider runs under the lock. A failure on one
	/// client only skips that client.
	/// </summary>
	private void SendHeartbeats()
	{
		try
		{
			lock (syncRoot)
			{
				foreach (KeyValuePair<string, IWebSocketConnection> item in connections)
				{
					try
					{
						// For example, if statusProvider returns false for "A", A's heartbeat says
						// Disconnected even though its socket is open.
						ConnectionStatus clientStatus = statusProvider != null ? (statusProvider(item.Key) ? ConnectionStatus.Connected : ConnectionStatus.Disconnected) : GetStatus();
						SyncMessage heartbeat = new SyncMessage();
						heartbeat.Type = SyncMessageType.HEARTBEAT;
						heartbeat.ProjectId = item.Key;
						heartbeat.Status = clientStatus;
						heartbeat.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
						item.Value.Send(heartbeat.Serialize());
					}
					catch (Exception)
					{
					}
				}
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Opening a socket registers nothing; registration waits for the CONNECT message.
	/// </summary>
	private void OnConnectionOpened(IWebSocketConnection connection)
	{
		lock (syncRoot)
		{
		}
	}

	/// <summary>
	/// connections is keyed by id, so the closed socket is found by reference. A socket that never
	/// sent CONNECT, or that a later CONNECT replaced, finds no entry and raises no event, although
	/// an empty map still sets status Disconnected.
	/// </summary>
	private void OnConnectionClosed(IWebSocketConnection connection)
	{
		string clientId = null;
		lock (syncRoot)
		{
			foreach (KeyValuePair<string, IWebSocketConnection> item in connections)
			{
				if (item.Value == connection)
				{
					clientId = item.Key;
					break;
				}
			}
			if (clientId != null)
			{
				connections.Remove(clientId);
				connectionTags.Remove(clientId);
			}
			if (connections.Count == 0)
			{
				SetStatus(ConnectionStatus.Disconnected);
			}
		}
		if (clientId == null)
		{
			return;
		}
		try
		{
			connectionChanged?.Invoke(clientId, false);
		}
		catch
		{
		}
	}

	private void OnMessageReceived(IWebSocketConnection connection, string rawMessage)
	{
		try
		{
			SyncMessage message = SyncMessage.Deserialize(rawMessage);
			if (message == null)
			{
				return;
			}
			// Sync responses only complete their waiting request and never reach messageReceived.
			if (message.Type == SyncMessageType.REQUEST_SYNC_TO_VBE_RESPONSE)
			{
				CompleteSyncRequest(message);
				return;
			}
			string changedClientId = null;
			string flushClientId = null;
			bool? connected = null;
			// Inside the lock the code only updates state and records follow-up work. Flushing and
			// handler calls happen after release, so socket sends and outside code do not hold
			// syncRoot.
			lock (syncRoot)
			{
				switch (message.Type)
				{
				case SyncMessageType.CONNECT:
					if (!string.IsNullOrEmpty(message.ProjectId))
					{
						connections[message.ProjectId] = connection;
						if (!string.IsNullOrEmpty(message.HostFilePath))
						{
							connectionTags[message.ProjectId] = message.HostFilePath;
						}
						SetStatus(ConnectionStatus.Connected);
						// SessionState binding runs while syncRoot is held.
						BindProject(message.ProjectId, message.HostFilePath);
						flushClientId = message.ProjectId;
						changedClientId = message.ProjectId;
						connected = true;
					}
					break;
				case SyncMessageType.DISCONNECT:
					if (!string.IsNullOrEmpty(message.ProjectId))
					{
						// Removal is by id, whichever socket sent the DISCONNECT.
						connections.Remove(message.ProjectId);
						connectionTags.Remove(message.ProjectId);
						if (connections.Count == 0)
						{
							SetStatus(ConnectionStatus.Disconnected);
							// Session project state is cleared only when the last client leaves.
							ClearProject();
						}
						changedClientId = message.ProjectId;
						connected = false;
					}
					break;
				}
			}
			if (flushClientId != null)
			{
				FlushPendingMessages(flushClientId);
			}
			if (changedClientId != null && connected.HasValue)
			{
				try
				{
					connectionChanged?.Invoke(changedClientId, connected.Value);
				}
				catch
				{
				}
			}
			// Handlers get every parsed message except sync responses, including CONNECT and
			// DISCONNECT, and ProjectId may be null or empty.
			messageReceived?.Invoke(message.ProjectId, message);
		}
		catch (Exception ex)
		{
			Logger.Warn("处理消息失败: " + ex.Message);
		}
	}

	/// <summary>
	/// Ids that are unknown or already timed out are ignored. TryRemove lets only one response
	/// complete a given request. SkippedModules become the result's missing modules.
	/// </summary>
	private void CompleteSyncRequest(SyncMessage response)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(response.RequestId))
			{
				return;
			}
			if (!pendingRequests.TryRemove(response.RequestId, out var completion))
			{
				return;
			}
			SyncResult result = new SyncResult();
			result.SetSuccess(response.Success);
			result.SetMessage(response.Message);
			result.SetSyncedModules(response.SyncedModules ?? new List<string>());
			result.SetMissingModules(response.SkippedModules ?? new List<string>());
			completion.TrySetResult(result);
		}
		catch (Exception)
		{
		}
	}

	private void OnConnectionError(IWebSocketConnection connection, Exception error)
	{
		_ = error.InnerException;
	}

	/// <summary>
	/// CONNECT, HEARTBEAT and STATUS_UPDATE are dropped when their target is offline. Every other
	/// type is queued.
	/// </summary>
	private static bool ShouldQueue(SyncMessageType type)
	{
		if (type == SyncMessageType.CONNECT || type == SyncMessageType.HEARTBEAT || type == SyncMessageType.STATUS_UPDATE)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Called only from SendMessage while syncRoot is held. With 100 payloads queued, the oldest is
	/// dropped before the new one is added, so the queue keeps the latest 100.
	/// </summary>
	private void EnqueueMessage(string clientId, string payload, SyncMessageType type)
	{
		if (string.IsNullOrEmpty(clientId))
		{
			return;
		}
		if (!pendingMessages.TryGetValue(clientId, out var queue))
		{
			queue = new Queue<string>();
			pendingMessages[clientId] = queue;
		}
		while (queue.Count >= 100)
		{
			queue.Dequeue();
			Logger.Warn($"消息队列已满，丢弃旧消息 [客户端: {clientId}, 消息类型: {type}]");
		}
		queue.Enqueue(payload);
		Logger.Info($"消息已入队 [类型: {type}, 客户端: {clientId}, 队列长度: {queue.Count}]");
	}

	private void FlushPendingMessages(string clientId)
	{
		if (string.IsNullOrEmpty(clientId))
		{
			return;
		}
		Queue<string> queue;
		List<string> list;
		IWebSocketConnection connection;
		lock (syncRoot)
		{
			if (!connections.TryGetValue(clientId, out connection))
			{
				return;
			}
			if (!pendingMessages.TryGetValue(clientId, out queue) || queue.Count == 0)
			{
				return;
			}
			// The queue is copied and removed under the lock and sent outside it, so a concurrent
			// enqueue starts a new queue.
			list = new List<string>(queue);
			queue.Clear();
			pendingMessages.Remove(clientId);
		}
		foreach (string item in list)
		{
			try
			{
				connection.Send(item);
				Logger.Info("已发送缓存消息到客户端: " + clientId);
			}
			catch (Exception ex)
			{
				Logger.Warn("发送缓存消息失败: " + ex.Message);
				// On the first failed send the rest of the copied list is discarded, not queued
				// again.
				break;
			}
		}
	}

	/// <summary>
	/// Serialization runs before the lock. A connected target gets the text directly, and a send
	/// failure is only logged. Otherwise queueable types with an id are queued, whether no clients
	/// or only other clients are online. For example, with only "A" connected, a
	/// REQUEST_SYNC_TO_VBE for "B" waits in B's queue, while a HEARTBEAT for "B" is logged and
	/// dropped.
	/// </summary>
	public void SendMessage(SyncMessage message)
	{
		if (message == null)
		{
			return;
		}
		string text;
		try
		{
			text = message.Serialize();
		}
		catch (Exception ex)
		{
			Logger.Warn("消息序列化失败: " + ex.Message);
			return;
		}
		lock (syncRoot)
		{
			IWebSocketConnection target = null;
			if (!string.IsNullOrEmpty(message.ProjectId) && connections.TryGetValue(message.ProjectId, out var found))
			{
				target = found;
			}
			if (target != null)
			{
				try
				{
					target.Send(text);
					return;
				}
				catch (Exception ex2)
				{
					Logger.Warn("发送消息失败: " + ex2.Message);
					return;
				}
			}
			if (connections.Count == 0)
			{
				if (!string.IsNullOrEmpty(message.ProjectId) && ShouldQueue(message.Type))
				{
					EnqueueMessage(message.ProjectId, text, message.Type);
				}
				else
				{
					Logger.Warn($"✗ 消息类型 {message.Type} 未发送到 clientId={message.ProjectId ?? "null"}，无可用VBA客户端");
				}
				return;
			}
			if (!string.IsNullOrEmpty(message.ProjectId) && ShouldQueue(message.Type))
			{
				EnqueueMessage(message.ProjectId, text, message.Type);
				Logger.Info($"消息已缓存 [类型: {message.Type}, 目标: {message.ProjectId}]");
				return;
			}
			Logger.Warn($"✗ 消息类型 {message.Type} 未发送到 clientId={message.ProjectId ?? "null"}，目标客户端不在线");
		}
	}

	/// <summary>
	/// Sends the raw payload to every registered socket, ignoring per-socket errors, and nothing is
	/// queued.
	/// </summary>
	public void Broadcast(string payload)
	{
		lock (syncRoot)
		{
			if (connections.Count == 0)
			{
				Logger.Warn("没有连接的客户端");
				return;
			}
			foreach (IWebSocketConnection value in connections.Values)
			{
				try
				{
					value.Send(payload);
				}
				catch (Exception)
				{
				}
			}
		}
	}

	/// <summary>
	/// Sets ProjectId on the caller's message object before sending it.
	/// </summary>
	public void SendToClient(string clientId, SyncMessage message)
	{
		message.ProjectId = clientId;
		SendMessage(message);
	}

	/// <summary>
	/// These four senders build messages with SyncMessage factories and pass them to SendMessage,
	/// so its queue-or-drop rules apply.
	/// </summary>
	public void SendSyncPayload(string projectId, List<string> changedFiles, List<string> changedFolders)
	{
		SyncMessage message = SyncMessage.CreateSyncRequest(projectId, SyncSender.VBE, changedFiles, changedFolders);
		SendMessage(message);
	}

	public void SendConflicts(string projectId, List<ConflictEntry> conflicts)
	{
		SyncMessage message = SyncMessage.CreateConflictDetect(projectId, conflicts);
		SendMessage(message);
	}

	public void SendSyncResponse(string projectId, bool success, string text)
	{
		SyncMessage message = SyncMessage.CreateSyncResponse(projectId, success, text);
		SendMessage(message);
	}

	public void SendConfirm(string projectId, bool success, string text)
	{
		SyncMessage message = SyncMessage.CreateConfirm(projectId, success, text);
		SendMessage(message);
	}

	/// <summary>
	/// Hashes the UTF-8 bytes and writes each of the 16 digest bytes as two lowercase hex digits,
	/// giving a 32-character string.
	/// </summary>
	public static string ComputeMd5Hash(string input)
	{
		using (MD5 md5 = MD5.Create())
		{
			byte[] bytes = Encoding.UTF8.GetBytes(input);
			byte[] hash = md5.ComputeHash(bytes);
			StringBuilder stringBuilder = new StringBuilder();
			foreach (byte b in hash)
			{
				stringBuilder.Append(b.ToString("x2"));
			}
			return stringBuilder.ToString();
		}
	}

	public static string ComputeHash(string input)
	{
		return ComputeMd5Hash(input);
	}

	/// <summary>
	/// Returns the hash of the manifest's HostFile string, or null when export_list.json is missing
	/// or unreadable or HostFile is null.
	/// </summary>
	public static string ReadHostFileHash(string directory)
	{
		string path = Path.Combine(directory, "export_list.json");
		if (!File.Exists(path))
		{
			return null;
		}
		try
		{
			ExportManifest manifest = JsonConvert.DeserializeObject<ExportManifest>(File.ReadAllText(path));
			if (manifest?.HostFile != null)
			{
				return ComputeMd5Hash(manifest.HostFile);
			}
		}
		catch (Exception)
		{
		}
		return null;
	}

	public static ExportManifest ReadHostFileInfo(string directory)
	{
		string path = Path.Combine(directory, "export_list.json");
		if (!File.Exists(path))
		{
			return null;
		}
		try
		{
			return JsonConvert.DeserializeObject<ExportManifest>(File.ReadAllText(path));
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Uses a case-sensitive == comparison, so the hash passed in must be lowercase hex to match.
	/// Returns false when there is no manifest or HostFile.
	/// </summary>
	public bool IsHostFileMatch(string hash, string directory)
	{
		ExportManifest manifest = ReadHostFileInfo(directory);
		if (manifest == null || manifest.HostFile == null)
		{
			return false;
		}
		return ComputeMd5Hash(manifest.HostFile) == hash;
	}

	/// <summary>
	/// Returns null for an unknown id or when CONNECT carried no HostFilePath.
	/// </summary>
	public string GetConnectionTag(string clientId)
	{
		if (string.IsNullOrEmpty(clientId))
		{
			return null;
		}
		lock (syncRoot)
		{
			return connectionTags.TryGetValue(clientId, out var value) ? value : null;
		}
	}

	/// <summary>
	/// Blocks the calling thread for up to 25000 ms and targets the first registered client. The
	/// socket thread completes the request through CompleteSyncRequest.
	/// </summary>
	public SyncResult RequestVbeSync(string moduleName, bool force)
	{
		SyncResult result = new SyncResult();
		result.SetSuccess(false);
		result.SetSyncedModules(new List<string>());
		result.SetMissingModules(new List<string>());
		try
		{
			string clientId = GetFirstConnectionId();
			if (string.IsNullOrWhiteSpace(clientId))
			{
				result.SetMessage("VBA客户端未连接");
				return result;
			}
			string requestId = Guid.NewGuid().ToString("N");
			// RunContinuationsAsynchronously keeps continuations from running inline on the socket
			// thread that calls TrySetResult.
			TaskCompletionSource<SyncResult> completion = new TaskCompletionSource<SyncResult>(TaskCreationOptions.RunContinuationsAsynchronously);
			if (!pendingRequests.TryAdd(requestId, completion))
			{
				result.SetMessage("生成请求ID失败");
				return result;
			}
			SyncMessage request = new SyncMessage();
			request.Type = SyncMessageType.REQUEST_SYNC_TO_VBE;
			request.ProjectId = clientId;
			request.Sender = SyncSender.VBE;
			request.ModuleName = moduleName;
			request.Force = force;
			request.RequestId = requestId;
			request.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// If the send fails it is only logged, so the wait then runs the full timeout.
			SendMessage(request);
			int timeout = 25000;
			if (!completion.Task.Wait(timeout))
			{
				// Removing the entry makes a late response a no-op in CompleteSyncRequest.
				pendingRequests.TryRemove(requestId, out var _);
				result.SetSuccess(false);
				result.SetMessage($"等待VBE响应超时({timeout}ms)");
				return result;
			}
			return completion.Task.Result;
		}
		catch (Exception ex)
		{
			result.SetMessage("同步模块失败: " + ex.Message);
		}
		return result;
	}

	/// <summary>
	/// Stores the id and path in SessionState, then sets ActiveProject from the module manager's
	/// FindProjectByPath, else by scanning VBProjects with normalized paths compared ignoring case.
	/// When nothing matches, ActiveProject keeps its previous value.
	/// </summary>
	private static void BindProject(string projectId, string hostFilePath)
	{
		try
		{
			SessionState.SetProjectId(projectId);
			SessionState.SetDocumentPath(hostFilePath);
			if (!string.IsNullOrWhiteSpace(hostFilePath) && SessionState.Vbe != null)
			{
				soldador.VbaModuleManager manager = SessionState.GetModuleManager() as soldador.VbaModuleManager;
				if (manager != null)
				{
					dynamic project = manager.FindProjectByPath(hostFilePath);
					if (project != null)
					{
						SessionState.ActiveProject = project;
						return;
					}
				}
				try
				{
					foreach (dynamic item in SessionState.Vbe.VBProjects)
					{
						try
						{
							string path = item.FileName;
							if (!string.IsNullOrEmpty(path) && string.Equals(PathResolver.NormalizePath(path), PathResolver.NormalizePath(hostFilePath), StringComparison.OrdinalIgnoreCase))
							{
								SessionState.ActiveProject = item;
								return;
							}
						}
						catch
						{
						}
					}
				}
				catch
				{
				}
			}
		}
		catch (Exception)
		{
		}
	}

	private static void ClearProject()
	{
		SessionState.SetProjectId(null);
		SessionState.SetDocumentPath(null);
		SessionState.ActiveProject = null;
	}

	/// <summary>
	/// Fleck calls this for each accepted socket. Each closure captures its own connection, so
	/// every callback knows which socket raised it.
	/// </summary>
	private void OnClientConnected(IWebSocketConnection connection)
	{
		connection.OnOpen = delegate
		{
			OnConnectionOpened(connection);
		};
		connection.OnClose = delegate
		{
			OnConnectionClosed(connection);
		};
		connection.OnMessage = delegate(string rawMessage)
		{
			OnMessageReceived(connection, rawMessage);
		};
		connection.OnError = delegate(Exception error)
		{
			OnConnectionError(connection, error);
		};
	}

	/// <summary>
	/// The first heartbeat goes out 5000 ms after Start. Cancellation makes Task.Delay throw, which
	/// ends the task.
	/// </summary>
	private async Task HeartbeatLoop()
	{
		while (!heartbeatCancellation.Token.IsCancellationRequested)
		{
			await Task.Delay(5000, heartbeatCancellation.Token);
			SendHeartbeats();
		}
	}
}
