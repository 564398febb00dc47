using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Named-pipe server for the VBE add-in, open to many clients at once. Pipes run in byte mode
/// (Mono has no message mode), so each message is framed as a 4-byte little-endian length
/// followed by that many bytes of UTF-8 JSON holding one object. Each client gets an id above
/// zero, counted up from 1. Handlers run on the client's own reader thread: first the connected
/// handlers, then the message handlers once per message in arrival order, and last the
/// disconnected handlers when the client goes away (not when the server stops).
/// </summary>
internal sealed class PipeServer
{
    private readonly string pipeName;
    private readonly object clientsLock = new object();
    private readonly object listenerLock = new object();
    private readonly Dictionary<int, Client> clients = new Dictionary<int, Client>();
    private readonly List<Action<int>> connectedHandlers = new List<Action<int>>();
    private readonly List<Action<int>> disconnectedHandlers = new List<Action<int>>();
    private readonly List<Action<int, JObject>> messageHandlers = new List<Action<int, JObject>>();
    private NamedPipeServerStream listener;
    private Thread acceptThread;
    private int nextId;
    private volatile bool running;

    public PipeServer(string pipeName)
    {
        this.pipeName = pipeName;
    }

    public void SubscribeClientConnected(Action<int> handler)
    {
        lock (this.connectedHandlers)
        {
            this.connectedHandlers.Add(handler);
        }
    }

    /// <summary>
    /// The handler gets the client's id and each JSON object it sends.
    /// </summary>
    public void SubscribeMessageReceived(Action<int, JObject> handler)
    {
        lock (this.messageHandlers)
        {
            this.messageHandlers.Add(handler);
        }
    }

    public void SubscribeClientDisconnected(Action<int> handler)
    {
        lock (this.disconnectedHandlers)
        {
            this.disconnectedHandlers.Add(handler);
        }
    }

    /// <summary>
    /// Opens the first pipe instance here, so a name that cannot be served fails the start.
    /// </summary>
    public void Start()
    {
        if (this.running)
        {
            return;
        }

        this.listener = this.CreateInstance();
        this.running = true;
        this.acceptThread = new Thread(this.AcceptLoop)
        {
            IsBackground = true,
            Name = "PipeServer " + this.pipeName
        };
        this.acceptThread.Start();
        Logger.Info("pipe server listening on " + this.pipeName);
    }

    /// <summary>
    /// Closes the listening instance and every client. Disconnected handlers do not run for
    /// clients closed here.
    /// </summary>
    public void Stop()
    {
        lock (this.listenerLock)
        {
            this.running = false;
            this.listener?.Dispose();
        }

        List<Client> closing;
        lock (this.clientsLock)
        {
            closing = this.clients.Values.ToList();
            this.clients.Clear();
        }

        foreach (var client in closing)
        {
            client.Stream.Dispose();
        }

        this.acceptThread?.Join(2000);
        this.acceptThread = null;
    }

    public bool IsRunning()
    {
        return this.running;
    }

    public int ClientCount()
    {
        lock (this.clientsLock)
        {
            return this.clients.Count;
        }
    }

    public IEnumerable<int> ClientIds()
    {
        lock (this.clientsLock)
        {
            return this.clients.Keys.ToArray();
        }
    }

    /// <summary>
    /// False when no client has that id or the write fails.
    /// </summary>
    public bool SendTo(int clientId, JObject message)
    {
        Client client;
        lock (this.clientsLock)
        {
            if (!this.clients.TryGetValue(clientId, out client))
            {
                return false;
            }
        }

        var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
        var frame = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        if (!BitConverter.IsLittleEndian)
        {
            Array.Reverse(frame, 0, 4);
        }

        body.CopyTo(frame, 4);
        try
        {
            lock (client.WriteLock)
            {
                client.Stream.Write(frame, 0, frame.Length);
                client.Stream.Flush();
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(string.Format("pipe send to client {0} failed: {1}", clientId, ex.Message));
            return false;
        }
    }

    public void Broadcast(JObject message)
    {
        foreach (var id in this.ClientIds())
        {
            this.SendTo(id, message);
        }
    }

    private NamedPipeServerStream CreateInstance()
    {
        return new NamedPipeServerStream(this.pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Waits for a client on the listening instance, opens the next instance before the client is
    /// served, and hands the client to its own reader thread.
    /// </summary>
    private void AcceptLoop()
    {
        while (this.running)
        {
            var current = this.listener;
            try
            {
                current.WaitForConnection();
            }
            catch (Exception ex)
            {
                current.Dispose();
                if (this.running)
                {
                    Logger.Warn("pipe server stopped accepting: " + ex.Message);
                    this.running = false;
                }

                return;
            }

            NamedPipeServerStream next = null;
            try
            {
                next = this.CreateInstance();
            }
            catch (Exception ex)
            {
                Logger.Warn("pipe server cannot open another instance: " + ex.Message);
            }

            lock (this.listenerLock)
            {
                if (!this.running)
                {
                    next?.Dispose();
                    current.Dispose();
                    return;
                }

                this.listener = next;
            }

            var client = new Client(Interlocked.Increment(ref this.nextId), current);
            lock (this.clientsLock)
            {
                this.clients[client.Id] = client;
            }

            var reader = new Thread(() => this.Serve(client))
            {
                IsBackground = true,
                Name = "PipeClient " + client.Id
            };
            reader.Start();

            if (next == null)
            {
                return;
            }
        }
    }

    private void Serve(Client client)
    {
        try
        {
            Notify(this.connectedHandlers, handler => handler(client.Id));

            JObject message;
            while ((message = this.ReadMessage(client)) != null)
            {
                Notify(this.messageHandlers, handler => handler(client.Id, message));
            }
        }
        catch (Exception ex)
        {
            if (this.running)
            {
                Logger.Warn(string.Format("pipe client {0} read failed: {1}", client.Id, ex.Message));
            }
        }

        client.Stream.Dispose();
        bool removed;
        lock (this.clientsLock)
        {
            removed = this.clients.Remove(client.Id);
        }

        if (removed)
        {
            Notify(this.disconnectedHandlers, handler => handler(client.Id));
        }
    }

    /// <summary>
    /// Null when the client closed the pipe between messages. A frame whose JSON is not an object
    /// is logged and skipped.
    /// </summary>
    private JObject ReadMessage(Client client)
    {
        while (true)
        {
            var header = new byte[4];
            if (!ReadExactly(client.Stream, header, true))
            {
                return null;
            }

            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(header);
            }

            var body = new byte[BitConverter.ToInt32(header, 0)];
            ReadExactly(client.Stream, body, false);
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(body));
            }
            catch (JsonException ex)
            {
                Logger.Warn(string.Format("pipe client {0} sent a frame that is not a JSON object: {1}", client.Id, ex.Message));
            }
        }
    }

    /// <summary>
    /// False only when the stream ends before the first byte and endAllowed is set; an end inside
    /// the buffer throws.
    /// </summary>
    private static bool ReadExactly(Stream stream, byte[] buffer, bool endAllowed)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0)
            {
                if (offset == 0 && endAllowed)
                {
                    return false;
                }

                throw new EndOfStreamException("pipe closed inside a frame");
            }

            offset += read;
        }

        return true;
    }

    /// <summary>
    /// A throwing handler is logged and does not keep the others from running.
    /// </summary>
    private static void Notify<T>(List<T> handlers, Action<T> invoke)
    {
        T[] current;
        lock (handlers)
        {
            current = handlers.ToArray();
        }

        foreach (var handler in current)
        {
            try
            {
                invoke(handler);
            }
            catch (Exception ex)
            {
                Logger.Warn("pipe handler failed: " + ex.Message);
            }
        }
    }

    private sealed class Client
    {
        public readonly int Id;
        public readonly NamedPipeServerStream Stream;
        public readonly object WriteLock = new object();

        public Client(int id, NamedPipeServerStream stream)
        {
            this.Id = id;
            this.Stream = stream;
        }
    }
}
