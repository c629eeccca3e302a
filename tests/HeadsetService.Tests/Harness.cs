using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HeadsetService.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeadsetService.Tests
{
    /// <summary>
    /// The HeadsetService form as Program.Main runs it: created and run on an STA thread of its own.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        private readonly Thread m_thread;

        public RunningService(int port = 37789)
        {
            using (ManualResetEventSlim created = new ManualResetEventSlim())
            {
                m_thread = new Thread(() =>
                {
                    Form = new global::HeadsetService.HeadsetService();
                    created.Set();
                    Application.Run(Form);
                });
                m_thread.SetApartmentState(ApartmentState.STA);
                m_thread.Start();
                created.Wait();
            }
            // The server starts listening on a task of its own.
            Wait.Until(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public global::HeadsetService.HeadsetService Form { get; private set; }

        /// <summary>
        /// Closes the form on its own thread, as closing its window does.
        /// </summary>
        public void Dispose()
        {
            Wait.Until(() => Form.IsHandleCreated);
            Form.Invoke(new Action(Form.Close));
            m_thread.Join();
        }
    }

    /// <summary>
    /// A web client talking to the service over a real WebSocket with the JSON of the API.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly ClientWebSocket m_webSocket = new ClientWebSocket();
        private readonly BlockingCollection<JObject> m_messages = new BlockingCollection<JObject>();
        private readonly Thread m_receiver;
        private int m_iReqId;

        public Client(int port = 37789, string origin = null)
        {
            m_receiver = new Thread(ReceiveMessages) { IsBackground = true };
            if (origin != null)
            {
                // As a browser does for a web page
                m_webSocket.Options.SetRequestHeader("Origin", origin);
            }
            try
            {
                if (m_webSocket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000))
                {
                    m_receiver.Start();
                }
            }
            catch (AggregateException)
            {
                // Refused: the state tells.
            }
        }

        public WebSocketState State => m_webSocket.State;

        public void SendText(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            m_webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        /// <summary>
        /// Sends a request whose content carries the request id next to the given fields.
        /// </summary>
        public int Send(string requestType, object content = null)
        {
            int id = Interlocked.Increment(ref m_iReqId);
            JObject contentObject = content == null ? new JObject() : JObject.FromObject(content);
            contentObject.AddFirst(new JProperty("id", id));
            JObject request = new JObject
            {
                ["version"] = 2,
                ["messageType"] = "request",
                ["reqID"] = id,
                ["requestType"] = requestType,
                ["content"] = contentObject
            };
            SendText(request.ToString(Formatting.None));
            return id;
        }

        /// <summary>
        /// Sends a request and returns the content of its reply, which must carry its id.
        /// </summary>
        public JObject Request(string requestType, object content = null)
        {
            int id = Send(requestType, content);
            JObject reply = Expect(requestType == "GetControllers" ? "ControllerListReply" : requestType + "Reply");
            Assert.Equal(id, (int)reply["id"]);
            return reply;
        }

        /// <summary>
        /// Asks for the controllers until the given one lists the device, and returns its names.
        /// </summary>
        public string[] WaitForDevice(string controller, string device)
        {
            string[] devices = null;
            Wait.Until(() =>
            {
                JToken entry = Request("GetControllers")["controllers"].FirstOrDefault(c => (string)c["name"] == controller);
                devices = entry?["devices"].ToObject<string[]>();
                return devices != null && devices.Contains(device);
            });
            return devices;
        }

        /// <summary>
        /// Connects as the client named Tests and activates a device that its controller reported.
        /// </summary>
        public void Activate(string controller, string device)
        {
            Request("EstablishConnection", new { clientName = "Tests" });
            WaitForDevice(controller, device);
            JObject reply = Request("ActivateDevice", new { device });
            Assert.True((bool)reply["successful"], (string)reply["reason"]);
            Assert.Equal(controller, (string)reply["controller"]);
        }

        /// <summary>
        /// Waits for a call event and checks where it comes from and which call it names.
        /// </summary>
        public void ExpectCallEvent(string eventType, string controller, string device, string callId)
        {
            JObject content = Expect(eventType);
            Assert.Equal(controller, (string)content["controller"]);
            Assert.Equal(device, (string)content["device"]);
            Assert.Equal(callId, (string)content["callId"]);
        }

        /// <summary>
        /// The next message, or null when none comes in time.
        /// </summary>
        public JObject Next(int timeoutMs = 5000)
        {
            m_messages.TryTake(out JObject message, timeoutMs);
            return message;
        }

        /// <summary>
        /// Skips messages until one of the given type and returns its content.
        /// </summary>
        public JObject Expect(string eventType, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            JObject message;
            do
            {
                message = Next((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
                Assert.True(message != null, "No " + eventType + " came.");
            }
            while ((string)message["eventType"] != eventType);
            return (JObject)message["content"];
        }

        private void ReceiveMessages()
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    StringBuilder text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = m_webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    m_messages.Add(JObject.Parse(text.ToString()));
                }
            }
            catch (AggregateException)
            {
                // The connection is gone.
            }
        }

        /// <summary>
        /// Goes away with a close handshake: the receiving thread takes the server's close frame.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_webSocket.State == WebSocketState.Open)
                {
                    m_webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(5000);
                    m_receiver.Join(5000);
                }
            }
            catch (AggregateException)
            {
                // The connection went away meanwhile.
            }
            m_webSocket.Dispose();
        }
    }

    internal static class Wait
    {
        public static void Until(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "The condition did not come true in time.");
                Thread.Sleep(20);
            }
        }
    }

    internal static class ControllerChecks
    {
        /// <summary>
        /// Once the controller lists the device and activates it, it refuses another that is not
        /// plugged.
        /// </summary>
        public static void ActivatingADeviceThatIsNotPluggedFails(IController controller, string device, string otherDevice)
        {
            try
            {
                Wait.Until(() => controller.DeviceNameList.Contains(device));
                Assert.True(controller.Activate(device));
                Assert.False(controller.Activate(otherDevice));
            }
            finally
            {
                controller.Dispose();
            }
        }
    }
}
