// Stand-in for Fleck's WebSocketServer: listens on the ws:// location, answers the RFC 6455 opening
// handshake and hands every connection to the configuration callback given to Start.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Fleck
{
    public class WebSocketServer
    {
        private readonly Uri _location;
        private TcpListener _listener;
        private Action<IWebSocketConnection> _config;

        public WebSocketServer(string location)
        {
            _location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _config = config;
            _listener = new TcpListener(IPAddress.Parse(_location.Host), _location.Port);
            _listener.Start();
            var thread = new Thread(AcceptLoop) { IsBackground = true, Name = "WebSocketServer " + _location.Port };
            thread.Start();
            FleckLog.Write(LogLevel.Info, "Server started at " + _location);
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    FleckLog.Write(LogLevel.Debug, "Listener stopped", ex);
                    return;
                }
                var connection = new WebSocketConnection(client);
                var thread = new Thread(() => connection.Run(_config)) { IsBackground = true, Name = "WebSocketConnection" };
                thread.Start();
            }
        }
    }
}
