/*
 * Stand-in for System.Net.HttpListener on Mono, whose HttpListener cannot accept a WebSocket
 * (IsWebSocketRequest is always false and AcceptWebSocketAsync throws NotImplementedException).
 * Compiled into the program only when it is not built on Windows. It lives in the namespace of
 * WebSocketServer, so that WebSocketServer.cs resolves these types before the ones in System.Net
 * and runs unchanged. It listens on the prefix's address and port, reads each request's header,
 * does the WebSocket upgrade handshake and hands the stream to WebSocketProtocol. Only the
 * members that WebSocketServer calls are here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace HeadsetService.WebSockets
{
    public class HttpListener
    {
        private TcpListener m_tcpListener;

        public List<string> Prefixes { get; } = new List<string>();

        public void Start()
        {
            Uri uri = new Uri(Prefixes[0]);
            m_tcpListener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
            m_tcpListener.Start();
        }

        // Like HttpListener, hands on only connections that sent a whole request header.
        public async Task<HttpListenerContext> GetContextAsync()
        {
            while (true)
            {
                TcpClient tcpClient = await m_tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                HttpListenerContext context = null;
                try
                {
                    context = await HttpListenerContext.ReadAsync(tcpClient).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // The connection was reset before its request header was whole.
                }
                if (context != null)
                {
                    return context;
                }
                tcpClient.Close();
            }
        }

        public void Stop()
        {
            m_tcpListener?.Stop();
        }

        public void Close()
        {
            Stop();
        }
    }
}
