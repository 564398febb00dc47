// Stand-in for Fleck (the WebSocket server library), which is not on the package feed. It offers
// only the members the program calls and hands the protocol work to WebSocketSharp-netstandard:
// the server serves the root path "/" of the location, and each client gets one connection object.
using System;
using System.Net;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<string> OnMessage { get; set; }

        Action<Exception> OnError { get; set; }

        IWebSocketConnectionInfo ConnectionInfo { get; }

        bool IsAvailable { get; }

        Task Send(string message);

        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// location is "ws://address:port"; as in Fleck the host must be an IP address. Dual stack
        /// only matters for IPv6 sockets on Windows, so here it has no effect.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack)
        {
            Uri uri = new Uri(location);
            this.server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(uri.Host), uri.Port, false);
        }

        /// <summary>
        /// Starts listening; config is called for every new client before its OnOpen.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            this.server.AddWebSocketService<ConnectionBehavior>("/", behavior =>
            {
                behavior.Connection = new WebSocketConnection(behavior);
                config(behavior.Connection);
            });
            this.server.Start();
        }

        public void Dispose()
        {
            if (this.server.IsListening)
            {
                this.server.Stop();
            }
        }
    }

    internal sealed class WebSocketConnectionInfo : IWebSocketConnectionInfo
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    internal sealed class WebSocketConnection : IWebSocketConnection
    {
        private readonly ConnectionBehavior behavior;

        private readonly object sendLock = new object();

        private Task lastSend = Task.FromResult<object>(null);

        public WebSocketConnection(ConnectionBehavior behavior)
        {
            this.behavior = behavior;
        }

        public Action OnOpen { get; set; } = () => { };

        public Action OnClose { get; set; } = () => { };

        public Action<string> OnMessage { get; set; } = message => { };

        public Action<Exception> OnError { get; set; } = ex => { };

        public IWebSocketConnectionInfo ConnectionInfo { get; } = new WebSocketConnectionInfo();

        public bool IsAvailable
        {
            get { return this.behavior.State == WebSocketState.Open; }
        }

        /// <summary>
        /// As in Fleck, sends go out in the order they were made, and a send on a connection that
        /// is not open, or one that fails, gives a faulted task instead of throwing.
        /// </summary>
        public Task Send(string message)
        {
            lock (this.sendLock)
            {
                this.lastSend = this.lastSend.ContinueWith(previous =>
                {
                    if (!this.IsAvailable)
                    {
                        throw new InvalidOperationException("Connection is not available");
                    }
                    this.behavior.SendText(message);
                }, TaskScheduler.Default);
                return this.lastSend;
            }
        }

        public void Close()
        {
            this.behavior.CloseConnection();
        }
    }

    internal sealed class ConnectionBehavior : WebSocketBehavior
    {
        public WebSocketConnection Connection { get; set; }

        public void SendText(string message)
        {
            this.Send(message);
        }

        public void CloseConnection()
        {
            this.Context.WebSocket.CloseAsync();
        }

        protected override void OnOpen()
        {
            this.Connection.OnOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                this.Connection.OnMessage(e.Data);
            }
        }

        protected override void OnError(ErrorEventArgs e)
        {
            this.Connection.OnError(e.Exception);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            this.Connection.OnClose();
        }
    }
}
