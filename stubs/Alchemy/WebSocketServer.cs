// Stand-in for the Alchemy websocket server library, with only what the launcher calls. The
// websocket work is handed on to websocket-sharp (NuGet WebSocketSharp-netstandard). The address to
// listen on can be set with the environment variable LISTEN_ADDRESS (tests set 127.0.0.1).
using System;
using System.Net;
using Alchemy.Classes;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Alchemy.Classes
{
    public delegate void OnEventDelegate(UserContext context);

    public class UserContext
    {
        private readonly Action<string> _send;

        internal UserContext(EndPoint clientAddress, Action<string> send)
        {
            ClientAddress = clientAddress;
            _send = send;
        }

        /// <summary>The last message received; its ToString is the text.</summary>
        public object DataFrame { get; internal set; }

        public EndPoint ClientAddress { get; private set; }

        /// <summary>
        /// raw and close are ignored here, so the connection stays open after sending; Alchemy
        /// closes it after the send when close is true.
        /// </summary>
        public void Send(string data, bool raw = false, bool close = false)
        {
            _send(data);
        }
    }
}

namespace Alchemy
{
    public class WebSocketServer
    {
        private readonly WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(int listenPort, IPAddress listenAddress)
        {
            var setting = Environment.GetEnvironmentVariable("LISTEN_ADDRESS");
            _server = new WebSocketSharp.Server.WebSocketServer(string.IsNullOrEmpty(setting) ? listenAddress : IPAddress.Parse(setting), listenPort);
            _server.AddWebSocketService<Session>("/", session => session.Owner = this);
        }

        public OnEventDelegate OnReceive { get; set; }
        public OnEventDelegate OnSend { get; set; }
        public OnEventDelegate OnConnect { get; set; }
        public OnEventDelegate OnConnected { get; set; }
        public OnEventDelegate OnDisconnect { get; set; }
        public bool FlashAccessPolicyEnabled { get; set; }
        public TimeSpan TimeOut { get; set; }

        public void Start()
        {
            _server.Start();
        }

        public void Stop()
        {
            _server.Stop();
        }

        private class Session : WebSocketBehavior
        {
            private UserContext _context;
            internal WebSocketServer Owner;

            protected override void OnOpen()
            {
                _context = new UserContext(Context.UserEndPoint, text =>
                {
                    // A client that has left gets nothing.
                    if (State != WebSocketState.Open) return;
                    Send(text);
                    Owner.OnSend?.Invoke(_context);
                });
                // Both events fire together here once the websocket is open, whereas Alchemy
                // raises OnConnect when the client connects, before the handshake, and OnConnected
                // after it.
                Owner.OnConnect?.Invoke(_context);
                Owner.OnConnected?.Invoke(_context);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                _context.DataFrame = e.Data;
                Owner.OnReceive?.Invoke(_context);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Owner.OnDisconnect?.Invoke(_context);
            }
        }
    }
}
