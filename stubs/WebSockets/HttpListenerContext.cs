/*
 * Stand-in for System.Net.HttpListenerContext on Mono (see HttpListener.cs): one accepted TCP
 * connection with its parsed request header. It answers a refused request with a bare status
 * line, and accepts a WebSocket with the RFC 6455 handshake before handing the stream to
 * WebSocketProtocol.CreateFromStream as the server side.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace HeadsetService.WebSockets
{
    /// <summary>
    /// Parses one connection's request header and then either writes the WebSocket handshake and
    /// wraps the stream as a server WebSocket, or refuses with a header-only status line.
    /// </summary>
    public class HttpListenerContext
    {
        private static readonly string WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly TcpClient m_tcpClient;
        private readonly Stream m_stream;
        private readonly Dictionary<string, string> m_headers;

        private HttpListenerContext(TcpClient tcpClient, Dictionary<string, string> headers)
        {
            m_tcpClient = tcpClient;
            m_stream = tcpClient.GetStream();
            m_headers = headers;
            Request = new HttpListenerRequest(headers);
            Response = new HttpListenerResponse(this);
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }

        // Reads the request line and the header fields, byte by byte, so that nothing after the
        // blank line is taken from the stream. Null when the connection ends before the blank line.
        internal static async Task<HttpListenerContext> ReadAsync(TcpClient tcpClient)
        {
            Stream stream = tcpClient.GetStream();
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            StringBuilder line = new StringBuilder();
            byte[] oneByte = new byte[1];
            bool firstLine = true;
            while (true)
            {
                if (await stream.ReadAsync(oneByte, 0, 1).ConfigureAwait(false) != 1)
                {
                    return null;
                }
                if (oneByte[0] != '\n')
                {
                    if (oneByte[0] != '\r')
                    {
                        line.Append((char)oneByte[0]);
                    }
                    continue;
                }
                if (line.Length == 0)
                {
                    break;
                }
                int colon = line.ToString().IndexOf(':');
                if (firstLine)
                {
                    headers[":method"] = line.ToString().Split(' ')[0];
                    firstLine = false;
                }
                else if (colon > 0)
                {
                    headers[line.ToString(0, colon).Trim()] = line.ToString(colon + 1, line.Length - colon - 1).Trim();
                }
                line.Clear();
            }
            return new HttpListenerContext(tcpClient, headers);
        }

        // Like HttpListener, accepts only version 13 of the WebSocket protocol.
        public async Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string subProtocol)
        {
            if (!m_headers.TryGetValue("Sec-WebSocket-Version", out string version) || version != "13")
            {
                throw new WebSocketException(WebSocketError.UnsupportedVersion);
            }
            string accept;
            using (SHA1 sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(m_headers["Sec-WebSocket-Key"] + WEBSOCKET_GUID)));
            }
            // The sub-protocol is echoed whether or not the client's Sec-WebSocket-Protocol header
            // offered it, whereas System.Net throws a WebSocketException when the client did not
            // request that sub-protocol.
            string response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                              "Sec-WebSocket-Accept: " + accept + "\r\n" +
                              (subProtocol != null ? "Sec-WebSocket-Protocol: " + subProtocol + "\r\n" : string.Empty) + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(response);
            await m_stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            return new HttpListenerWebSocketContext(WebSocketProtocol.CreateFromStream(m_stream, true, subProtocol, TimeSpan.FromSeconds(30)));
        }

        internal void Refuse(int statusCode)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusCode + " " + (HttpStatusCode)statusCode + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            m_stream.Write(bytes, 0, bytes.Length);
            m_tcpClient.Close();
        }
    }

    public class HttpListenerRequest
    {
        private readonly Dictionary<string, string> m_headers;

        internal HttpListenerRequest(Dictionary<string, string> headers)
        {
            m_headers = headers;
            foreach (KeyValuePair<string, string> header in headers)
            {
                // Headers here also holds a :method entry, which System.Net's Headers never has. A
                // repeated field keeps only its last value, instead of the comma-joined values
                // System.Net gives.
                Headers[header.Key] = header.Value;
            }
        }

        public NameValueCollection Headers { get; } = new NameValueCollection();

        public bool IsWebSocketRequest
        {
            get
            {
                return m_headers.TryGetValue(":method", out string method) && method == "GET" &&
                       m_headers.TryGetValue("Upgrade", out string upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase) &&
                       m_headers.ContainsKey("Sec-WebSocket-Key");
            }
        }
    }

    public class HttpListenerResponse
    {
        private readonly HttpListenerContext m_context;

        internal HttpListenerResponse(HttpListenerContext context)
        {
            m_context = context;
        }

        public int StatusCode { get; set; } = 200;

        public void Close()
        {
            m_context.Refuse(StatusCode);
        }
    }

    public class HttpListenerWebSocketContext
    {
        internal HttpListenerWebSocketContext(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }

        public WebSocket WebSocket { get; }
    }
}
