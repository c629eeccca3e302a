/*
 * Runs a WebSocket server on the loopback address that holds one client at a time. Start launches
 * an accept loop over an HttpListener; each accepted client gets a read loop that joins text
 * frames into whole messages and raises OnMessage. Send writes text frames one at a time under a
 * semaphore. Stop, a failed send or read, and a close from the client all end in
 * CloseClientConnection, which clears the client slot and raises OnClientDisconnected so another
 * client can connect. One cancellation source, created by Start, ends both loops.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace HeadsetService.WebSockets
{
    public class WebSocketServer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string m_wsUri; // Local URI on which this WebSocket server listens
        private readonly string[] m_allowedOrigins; // Origins of the web pages that may connect
        // WebSocket server task
        private Task m_wsServerTask;
        private HttpListener m_wsServer;
        // Client connection
        private WebSocket m_wsClient;
        // Cancellation token source
        private CancellationTokenSource m_cancellationTokenSource;
        // Handlers
        public event ClientDisconnectedEventHandler OnClientDisconnected;
        /// <summary>
        /// Raised on the read task once per complete text message; a throwing handler is logged and
        /// reading goes on.
        /// </summary>
        public event MessageEventHandler OnMessage;
        // Send synchronization
        private readonly SemaphoreSlim m_semaphoreSend = new SemaphoreSlim(1, 1);

        public WebSocketServer(int port, string[] allowedOrigins)
        {
            m_wsUri = $"http://127.0.0.1:{port}/";
            m_allowedOrigins = allowedOrigins;
        }

        public void Start()
        {

            try
            {
                if (m_wsServerTask == null)
                {
                    // Start WebSocket server task
                    logger.Debug($"Starting WebSocket server task.");
                    m_cancellationTokenSource = new CancellationTokenSource();
                    // WSServerTask is async void, so this task finishes at the accept loop's first
                    // await. The field marks a started server and does not track the loop; Stop
                    // and a failed listener start reset it.
                    m_wsServerTask = new Task(WSServerTask);
                    m_wsServerTask.Start();
                }
                else
                {
                    logger.Warn($"WebSocket server is already running.");
                }
            }
            catch (Exception ex)
            {
                logger.Error($"WebSocket server start failure: " + ex.ToString());
            }
        }

        /// <summary>
        /// Order matters: cancelling first wakes the accept loop through its token registration.
        /// Stopping the listener then ends request intake, and the client is closed before the
        /// listener is closed and the fields are cleared.
        /// </summary>
        public void Stop()
        {
            try
            {
                logger.Debug($"Stopping WebSocket server.");
                m_cancellationTokenSource.Cancel();
                if (m_wsServer != null)
                {
                    try
                    {
                        m_wsServer.Stop();
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"WebSocket server stop failure: " + ex.ToString());
                    }
                }
                // Waits at most three seconds for the close; the result is ignored, so Stop
                // proceeds even if the handshake is still pending.
                CloseClientConnection().Wait(3000);
                if (m_wsServer != null)
                {
                    try
                    {
                        m_wsServer.Close();
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"WebSocket server close failure: " + ex.ToString());
                    }
                    m_wsServer = null;
                }
                m_wsServerTask = null;
                logger.Debug($"WebSocket server stopped.");
            }
            catch (Exception ex)
            {
                logger.Error($"WebSocket server stop failure: " + ex.ToString());
            }
        }

        /// <summary>
        /// Fire-and-forget: being async void, it returns to the caller at the first await, so
        /// callers see neither completion nor errors; a failed send closes the client.
        /// </summary>
        public async void Send(string message)
        {
            if (m_wsClient == null)
            {
                logger.Warn($"No WebSocket to send the message.");
                return;
            }
            if (m_wsClient.State != WebSocketState.Open)
            {
                logger.Warn($"The WebSocket is not open. Current state: {m_wsClient.State}");
                return;
            }
            try
            {
                // A WebSocket allows only one send in flight, so this one-slot semaphore makes
                // concurrent Send calls go out one after another.
                await m_semaphoreSend.WaitAsync().ConfigureAwait(false);
                byte[] msg = Encoding.UTF8.GetBytes(message);
                ArraySegment<byte> outputSegment = new ArraySegment<byte>(msg);
                await m_wsClient.SendAsync(outputSegment, WebSocketMessageType.Text, true, m_cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                logger.Error($"WebSocket send failure: " + ex.ToString());
                await CloseClientConnection();
            }
            finally
            {
                m_semaphoreSend.Release();
            }
        }

        private async void WSServerTask()
        {
            try
            {
                try
                {
                    logger.Debug($"Starting WebSocket server: {m_wsUri}");
                    m_wsServer = new HttpListener();
                    m_wsServer.Prefixes.Add(m_wsUri);
                    m_wsServer.Start();
                    logger.Debug($"WebSocket server started.");
                }
                catch (Exception ex)
                {
                    logger.Error($"WebSocket server failed to be started: " + ex.ToString());
                    // Resetting the task field after a failed start, such as a port already in
                    // use, lets Start be called again.
                    m_wsServerTask = null;
                    return;
                }

                while (!m_cancellationTokenSource.IsCancellationRequested)
                {
                    Task<HttpListenerContext> listenerTask = m_wsServer.GetContextAsync();
                    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                    // GetContextAsync takes no token, so the registration completes tcs on
                    // cancellation. WhenAny returns whichever finishes first, and the registration
                    // is disposed on each pass.
                    using (m_cancellationTokenSource.Token.Register(state => ((TaskCompletionSource<bool>)state).TrySetResult(true), tcs))
                    {
                        if (listenerTask != await Task.WhenAny(listenerTask, tcs.Task).ConfigureAwait(false))
                        {
                            return;
                        }
                    }

                    // WhenAny returned this task, so Result does not block; if the task faulted,
                    // Result throws outside the per-client try and ends the loop.
                    HttpListenerContext listenerContext = listenerTask.Result;
                    try
                    {
                        if (listenerContext.Request.IsWebSocketRequest)
                        {
                            // A missing header gives null and passes the check. A present one must
                            // equal some allowed origin ordinally, ignoring case, with no other
                            // normalization.
                            string origin = listenerContext.Request.Headers["Origin"];
                            // Refuse a web page from an origin that is not allowed: a browser always
                            // sends the origin of its page, a client that is no web page sends none
                            if (origin != null && !Array.Exists(m_allowedOrigins, allowedOrigin => string.Equals(allowedOrigin, origin, StringComparison.OrdinalIgnoreCase)))
                            {
                                logger.Debug($"Refusing a WebSocket client from the origin '{origin}'.");
                                listenerContext.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                                listenerContext.Response.Close();
                            }
                            // Refuse second WebSocket client
                            else if (m_wsClient != null)
                            {
                                logger.Debug($"Refusing a second WebSocket client.");
                                listenerContext.Response.StatusCode = (int)HttpStatusCode.NotAcceptable;
                                listenerContext.Response.Close();
                            }
                            else
                            {
                                // Accept the WebSocket
                                logger.Debug($"WebSocket client accepted.");
                                // No subprotocol is negotiated; the loop awaits the upgrade before
                                // reading the next request, so handshakes happen one at a time.
                                m_wsClient = (await listenerContext.AcceptWebSocketAsync(null)).WebSocket;
                                // Start reading task
                                Task wsReadTask = new Task(WSReadTask);
                                wsReadTask.Start();
                            }
                        }
                        else
                        {
                            // Refuse non WebSocket clients
                            logger.Debug($"Refusing non WebSocket client.");
                            listenerContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                            listenerContext.Response.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only this client is lost: the server goes on accepting others
                        logger.Error($"WebSocket client handshake failure: " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error outside one client's handling ends the accept loop. m_wsServerTask
                // stays set, so Start only warns until Stop clears it.
                logger.Error($"WSServerTask error: " + ex.ToString());
            }
        }

        private async void WSReadTask()
        {
            try
            {
                StringBuilder sbMessage = new StringBuilder();
                // Keeps the bytes of a character that a chunk splits for the next chunk
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // The field is rechecked on each pass because CloseClientConnection, also called
                // from Send, can set it to null.
                while ((!m_cancellationTokenSource.IsCancellationRequested) && m_wsClient != null && m_wsClient.State == WebSocketState.Open)
                {
                    // Receive
                    byte[] buffer = new byte[1024];
                    ArraySegment<byte> inputSegment = new ArraySegment<byte>(buffer);
                    // A message over 1024 bytes takes several receives, each with EndOfMessage
                    // false until the last; binary frames match neither branch below and are
                    // dropped.
                    WebSocketReceiveResult result = await m_wsClient.ReceiveAsync(inputSegment, m_cancellationTokenSource.Token);
                    // Check received request
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        logger.Debug($"The WebSocket is being closed by the client.");
                        await CloseClientConnection();
                        return;
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // The decoder holds an incomplete UTF-8 sequence until the next chunk: if
                        // a two-byte "é" is split after its first byte, nothing is counted for it
                        // now and the next chunk yields it.
                        char[] chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                        decoder.GetChars(buffer, 0, result.Count, chars, 0);
                        sbMessage.Append(chars);
                        // Text is handed on only at the final frame, then the builder is cleared:
                        // a 3000-byte message reaches OnMessage as one string after at least three
                        // receives.
                        if (result.EndOfMessage)
                        {
                            string message = sbMessage.ToString();
                            sbMessage.Clear();
                            if (OnMessage != null)
                            {
                                try
                                {
                                    OnMessage.Invoke(message);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error($"OnMessage failure: " + ex.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The task was cancelled. Nothing to do.
            }
            catch (Exception ex)
            {
                logger.Error($"WebSocket read failure: " + ex.ToString());
                await CloseClientConnection();
            }
        }

        /// <summary>
        /// Shared cleanup for Stop, Send and the read loop: it tries a normal close handshake, then
        /// clears m_wsClient and raises OnClientDisconnected even when CloseAsync failed. With no
        /// client set, it does nothing.
        /// </summary>
        private async Task CloseClientConnection()
        {
            if (m_wsClient != null)
            {
                try
                {
                    // No token is passed, so Stop's cancellation does not cut the close short;
                    // Stop bounds it with its own three-second wait.
                    await m_wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    logger.Debug($"The WebSocket has been closed.");
                }
                catch (Exception ex)
                {
                    logger.Error($"WebSocket CloseAsync failure: " + ex.ToString());
                }
                // Clearing the field reopens the slot that the accept loop checks before taking a
                // new client.
                m_wsClient = null;
                if (OnClientDisconnected != null)
                {
                    try
                    {
                        OnClientDisconnected.Invoke();
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"OnClientDisconnected failure: " + ex.ToString());
                    }
                }
            }
        }
    }
}
