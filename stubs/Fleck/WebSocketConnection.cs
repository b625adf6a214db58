// Stand-in for Fleck's WebSocketConnection: one RFC 6455 connection. Reads the HTTP upgrade request,
// answers 101 with Sec-WebSocket-Accept, then reads client frames (masked; text, continuation, ping,
// close) and sends unmasked text frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Fleck
{
    internal class WebSocketConnection : IWebSocketConnection
    {
        private const string ACCEPT_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly TcpClient _client;
        private NetworkStream _stream;
        private readonly object _writeLock = new object();
        private volatile bool _open;
        private bool _closed;

        public WebSocketConnection(TcpClient client)
        {
            _client = client;
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
        }

        public Action OnOpen { get; set; }

        public Action OnClose { get; set; }

        public Action<string> OnMessage { get; set; }

        public bool IsAvailable
        {
            get { return _open && _client.Connected; }
        }

        public Task Send(string message)
        {
            if (!IsAvailable)
            {
                FleckLog.Write(LogLevel.Warn, "Data sent while closing or after close. Ignoring.");
                return Task.FromResult(0);
            }
            // The frame is written synchronously before this method returns, so the returned task
            // is already finished. Fleck sends asynchronously, and its task completes when the
            // socket write does.
            try
            {
                WriteFrame(0x1, Encoding.UTF8.GetBytes(message ?? string.Empty));
                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                FleckLog.Write(LogLevel.Debug, "Send failed", ex);
                Close();
                var tcs = new TaskCompletionSource<object>();
                tcs.SetException(ex);
                return tcs.Task;
            }
        }

        public void Run(Action<IWebSocketConnection> config)
        {
            try
            {
                _stream = _client.GetStream();
                config(this);
                if (!Handshake())
                {
                    _client.Close();
                    return;
                }
                _open = true;
                Invoke(OnOpen);
                ReadLoop();
            }
            catch (Exception ex)
            {
                FleckLog.Write(LogLevel.Debug, "Connection ended", ex);
            }
            Close();
        }

        /// <summary>
        /// Only the Sec-WebSocket-Key header is read from the upgrade request. Fleck chooses its
        /// handler by Sec-WebSocket-Version and so also serves older draft handshakes. Here, any
        /// request that carries a key gets 101, and one without a key gets 400.
        /// </summary>
        private bool Handshake()
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = _stream.ReadByte();
                if (b < 0 || bytes.Count > 16384)
                {
                    return false;
                }
                bytes.Add((byte)b);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                {
                    break;
                }
            }
            string key = null;
            var lines = Encoding.UTF8.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(colon + 1).Trim();
                }
            }
            string response;
            if (key == null)
            {
                response = "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n";
            }
            else
            {
                string accept;
                using (var sha1 = SHA1.Create())
                {
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + ACCEPT_GUID)));
                }
                response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
            }
            var data = Encoding.ASCII.GetBytes(response);
            lock (_writeLock)
            {
                _stream.Write(data, 0, data.Length);
            }
            return key != null;
        }

        private void ReadLoop()
        {
            var message = new MemoryStream();
            while (_open)
            {
                var head = ReadExactly(2);
                bool fin = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                bool masked = (head[1] & 0x80) != 0;
                long length = head[1] & 0x7F;
                if (length == 126)
                {
                    var ext = ReadExactly(2);
                    length = (ext[0] << 8) | ext[1];
                }
                else if (length == 127)
                {
                    var ext = ReadExactly(8);
                    length = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        length = (length << 8) | ext[i];
                    }
                    if (length < 0 || length > int.MaxValue)
                    {
                        return;
                    }
                }
                var mask = masked ? ReadExactly(4) : null;
                var payload = ReadExactly((int)length);
                if (mask != null)
                {
                    for (int i = 0; i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i % 4];
                    }
                }

                switch (opcode)
                {
                    case 0x0:
                    case 0x1:
                    case 0x2:
                        if (opcode != 0x0)
                        {
                            message.SetLength(0);
                            message.WriteByte((byte)opcode);
                        }
                        message.Write(payload, 0, payload.Length);
                        if (fin && message.Length > 0)
                        {
                            var all = message.ToArray();
                            message.SetLength(0);
                            // only text messages are handed on
                            if (all[0] == 0x1)
                            {
                                var text = Encoding.UTF8.GetString(all, 1, all.Length - 1);
                                Invoke(() => OnMessage(text));
                            }
                        }
                        break;
                    case 0x8:
                        WriteFrame(0x8, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0]);
                        return;
                    case 0x9:
                        WriteFrame(0xA, payload);
                        break;
                    case 0xA:
                        break;
                    default:
                        return;
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = _stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("Connection closed by the client");
                }
                offset += read;
            }
            return buffer;
        }

        private void WriteFrame(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= 0xFFFF)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                long len = payload.Length;
                for (int i = 7; i >= 0; i--)
                {
                    frame.WriteByte((byte)(len >> (8 * i)));
                }
            }
            frame.Write(payload, 0, payload.Length);
            var data = frame.ToArray();
            lock (_writeLock)
            {
                _stream.Write(data, 0, data.Length);
            }
        }

        private void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                FleckLog.Write(LogLevel.Error, "Application error", ex);
            }
        }

        private void Close()
        {
            bool wasOpen;
            lock (_writeLock)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
                wasOpen = _open;
                _open = false;
            }
            try
            {
                _client.Close();
            }
            catch (Exception)
            {
            }
            if (wasOpen)
            {
                Invoke(OnClose);
            }
        }
    }
}
