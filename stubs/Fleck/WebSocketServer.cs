// Stand-in for Fleck's WebSocketServer and IWebSocketConnection: a WebSocket server (RFC 6455) on
// a TcpListener that accepts connections, answers the opening handshake and hands each text
// message a client sends to the connection's OnMessage. Close frames end a connection; pings are
// answered with pongs.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action<string> OnMessage { get; set; }
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        readonly Uri location;
        readonly bool supportDualStack;
        TcpListener listener;

        /// <summary>location is "ws://host:port".</summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            this.location = new Uri(location);
            this.supportDualStack = supportDualStack;
        }

        /// <summary>Whether listening starts again after the listener fails.</summary>
        public bool RestartAfterListenError { get; set; }

        public int Port => location.Port;

        public void Start(Action<IWebSocketConnection> config)
        {
            IPAddress address = location.Host == "0.0.0.0" ? IPAddress.Any : IPAddress.Parse(location.Host);
            listener = new TcpListener(address, location.Port);
            listener.Start();
            Task.Run(() => AcceptLoop(config));
        }

        async Task AcceptLoop(Action<IWebSocketConnection> config)
        {
            while (listener != null)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (RestartAfterListenError && listener != null)
                {
                    try { listener.Stop(); listener.Start(); } catch (SocketException) { return; }
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                var connection = new Connection(client);
                config(connection);
                _ = Task.Run(() => connection.Run());
            }
        }

        public void Dispose()
        {
            var l = listener;
            listener = null;
            l?.Stop();
        }

        class Connection : IWebSocketConnection
        {
            readonly TcpClient client;
            readonly NetworkStream stream;

            public Connection(TcpClient client)
            {
                this.client = client;
                stream = client.GetStream();
            }

            public Action<string> OnMessage { get; set; } = m => { };
            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };

            public async Task Run()
            {
                try
                {
                    if (!await Handshake().ConfigureAwait(false))
                        return;
                    OnOpen();
                    var message = new MemoryStream();
                    while (true)
                    {
                        var header = await ReadExactly(2).ConfigureAwait(false);
                        bool fin = (header[0] & 0x80) != 0;
                        int opcode = header[0] & 0x0F;
                        bool masked = (header[1] & 0x80) != 0;
                        long length = header[1] & 0x7F;
                        if (length == 126)
                        {
                            var ext = await ReadExactly(2).ConfigureAwait(false);
                            length = (ext[0] << 8) | ext[1];
                        }
                        else if (length == 127)
                        {
                            var ext = await ReadExactly(8).ConfigureAwait(false);
                            length = 0;
                            for (int i = 0; i < 8; i++)
                                length = (length << 8) | ext[i];
                        }
                        byte[] mask = masked ? await ReadExactly(4).ConfigureAwait(false) : null;
                        var payload = await ReadExactly((int)length).ConfigureAwait(false);
                        if (mask != null)
                            for (int i = 0; i < payload.Length; i++)
                                payload[i] ^= mask[i % 4];
                        if (opcode == 8)
                            break;
                        if (opcode == 9)
                        {
                            await WriteFrame(10, payload).ConfigureAwait(false);
                            continue;
                        }
                        if (opcode == 1 || opcode == 0)
                        {
                            message.Write(payload, 0, payload.Length);
                            if (fin)
                            {
                                OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                                message.SetLength(0);
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    client.Close();
                    OnClose();
                }
            }

            async Task<bool> Handshake()
            {
                var request = new StringBuilder();
                var one = new byte[1];
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                        return false;
                    request.Append((char)one[0]);
                }
                string key = null;
                foreach (var line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(line.IndexOf(':') + 1).Trim();
                if (key == null)
                    return false;
                string accept;
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
                return true;
            }

            async Task<byte[]> ReadExactly(int count)
            {
                var buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = await stream.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                    if (n == 0)
                        throw new IOException("The connection was closed");
                    read += n;
                }
                return buffer;
            }

            Task WriteFrame(int opcode, byte[] payload)
            {
                var frame = new MemoryStream();
                frame.WriteByte((byte)(0x80 | opcode));
                if (payload.Length < 126)
                    frame.WriteByte((byte)payload.Length);
                else if (payload.Length <= 0xFFFF)
                {
                    frame.WriteByte(126);
                    frame.WriteByte((byte)(payload.Length >> 8));
                    frame.WriteByte((byte)payload.Length);
                }
                else
                {
                    frame.WriteByte(127);
                    for (int i = 7; i >= 0; i--)
                        frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
                }
                frame.Write(payload, 0, payload.Length);
                var bytes = frame.ToArray();
                return stream.WriteAsync(bytes, 0, bytes.Length);
            }

            public Task Send(string message) => WriteFrame(1, Encoding.UTF8.GetBytes(message));

            public void Close() => client.Close();
        }
    }
}
