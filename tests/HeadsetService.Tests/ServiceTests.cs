/*
 * Checks the service as a whole. Each test starts its own RunningService in a using block, so the
 * form is closed and the port freed before the next test. The tests cover the request and reply
 * protocol, the controller list, refusals without an active device, the limit of one client at a
 * time, and messages that get no reply. They also cover settings written to the program's registry
 * key before the service starts, and what closing the form tears down. Registry values last only
 * for the test that writes them, so the other tests see the defaults.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HeadsetService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void EstablishConnectionAndKeepAliveAreAnswered()
        {
            using (new RunningService())
            using (Client client = new Client())
            {
                Assert.True((bool)client.Request("EstablishConnection", new { clientName = "Tests" })["successful"]);
                Assert.True((bool)client.Request("KeepAlive")["successful"]);
            }
        }

        [Fact]
        public void GetControllersListsTheAvailableControllersWithTheirDevices()
        {
            using (new RunningService())
            using (Client client = new Client())
            {
                // The headset is unplugged in finally, so a failed wait does not leave it plugged
                // for later tests, which share the same device list.
                JabraSDK.Device.Plug("Jabra Speak 510");
                try
                {
                    Assert.Equal(new[] { "Jabra Speak 510" }, client.WaitForDevice("Jabra", "Jabra Speak 510"));
                }
                finally
                {
                    JabraSDK.Device.Unplug("Jabra Speak 510");
                }
                // A controller without devices is not available, so it is left out.
                Assert.DoesNotContain(client.Request("GetControllers")["controllers"], c => (string)c["name"] == "Jabra");
            }
        }

        [Fact]
        public void RequestsWithoutAnActiveDeviceFail()
        {
            using (new RunningService())
            using (Client client = new Client())
            {
                client.Request("EstablishConnection", new { clientName = "Tests" });
                JObject activateReply = client.Request("ActivateDevice", new { device = "Nobody's headset" });
                Assert.False((bool)activateReply["successful"]);
                Assert.Equal("N/A", (string)activateReply["controller"]);

                // All four requests get the same content with a callId, which ConnectedCall needs.
                // Each fails with the no-active-device reason.
                foreach (string requestType in new[] { "DeactivateDevice", "MuteDevice", "UnmuteDevice", "ConnectedCall" })
                {
                    JObject reply = client.Request(requestType, new { callId = "c1" });
                    Assert.False((bool)reply["successful"]);
                    Assert.Equal("There is no active device.", (string)reply["reason"]);
                }
            }
        }

        [Fact]
        public void ASecondClientIsRefusedWhileOneIsConnected()
        {
            using (new RunningService())
            {
                // A client whose handshake fails (an older protocol version) is lost alone.
                using (TcpClient olderClient = new TcpClient("127.0.0.1", 37789))
                {
                    // Only the handshake is written, and nothing is read back. Disposing the
                    // TcpClient then drops the connection before the clients below connect.
                    byte[] handshake = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1:37789\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                              "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 8\r\n\r\n");
                    olderClient.GetStream().Write(handshake, 0, handshake.Length);
                }
                using (Client first = new Client())
                using (Client second = new Client())
                {
                    Assert.Equal(WebSocketState.Open, first.State);
                    // The second connection fails while the first is open, and the first keeps
                    // answering.
                    Assert.NotEqual(WebSocketState.Open, second.State);
                    Assert.True((bool)first.Request("KeepAlive")["successful"]);
                }
                // This gives the server time to handle the first client's close before the third
                // client connects, since a client still counted as connected would refuse it.
                Thread.Sleep(200);
                using (Client third = new Client())
                {
                    Assert.True((bool)third.Request("KeepAlive")["successful"]);
                }
            }
        }

        [Fact]
        public void AMessageThatIsNotARequestGetsNoReply()
        {
            using (new RunningService())
            using (Client client = new Client())
            {
                // Neither text gets a reply: one is not JSON and the other names an unknown
                // request type. Next, unlike Expect, skips nothing, so the first message being the
                // KeepAliveReply shows that nothing came before it.
                client.SendText("hello");
                client.SendText("{\"version\":2,\"messageType\":\"request\",\"reqID\":1,\"requestType\":\"Dance\",\"content\":{\"id\":1}}");
                int id = client.Send("KeepAlive");
                JObject next = client.Next();
                Assert.Equal("KeepAliveReply", (string)next["eventType"]);
                Assert.Equal(id, (int)next["content"]["id"]);
            }
        }

        /// <summary>
        /// Runs the action with a value set in the program's registry key, then removes it.
        /// </summary>
        private static void WithRegistryValue(string name, object value, Action action)
        {
            // Registry.SetValue creates the key when it is missing, storing an int as DWORD and a
            // string as REG_SZ. The finally block deletes the value even when the action fails.
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Unify\HeadsetService", name, value);
            try
            {
                action();
            }
            finally
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Unify\HeadsetService", true))
                {
                    registryKey.DeleteValue(name);
                }
            }
        }

        [Fact]
        public void TheWebSocketPortComesFromTheRegistry()
        {
            // The service and the client both move to 37790. RunningService waits until that port
            // accepts TCP connections, so the test fails there if the registry value is ignored.
            WithRegistryValue("WebSocketPort", 37790, () =>
            {
                using (new RunningService(37790))
                using (Client client = new Client(37790))
                {
                    Assert.True((bool)client.Request("KeepAlive")["successful"]);
                }
            });
        }

        [Fact]
        public void AWebPageIsAcceptedOnlyFromAnAllowedOrigin()
        {
            // The allowed origins are given as one semicolon-separated string. A page from the
            // second entry connects, and one from any other origin is refused.
            WithRegistryValue("AllowedOrigins", "https://softphone.example;https://desk.example", () =>
            {
                using (new RunningService())
                {
                    using (Client foreign = new Client(origin: "https://foreign.example"))
                    {
                        Assert.NotEqual(WebSocketState.Open, foreign.State);
                    }
                    using (Client allowed = new Client(origin: "https://desk.example"))
                    {
                        Assert.True((bool)allowed.Request("KeepAlive")["successful"]);
                    }
                }
            });
        }

        [Fact]
        public void TheFormIsHiddenUnlessShowDebugFormIs1()
        {
            using (RunningService service = new RunningService())
            {
                // Visibility is checked only once the handle exists, so a form that is not yet
                // created cannot pass as hidden.
                Wait.Until(() => service.Form.IsHandleCreated);
                Assert.False(service.Form.Visible);
            }
            WithRegistryValue("ShowDebugForm", 1, () =>
            {
                using (RunningService service = new RunningService())
                {
                    Wait.Until(() => service.Form.Visible);
                }
            });
        }

        [Fact]
        public void ClosingTheFormStopsTheServerAndDisposesTheControllers()
        {
            // This is not in a using block, because the form is still read after the service is
            // disposed.
            RunningService service = new RunningService();
            using (Client client = new Client())
            {
                client.Request("EstablishConnection", new { clientName = "Tests" });
                // Closing the form ends the open client's connection and stops the listener, so
                // the late client is refused.
                service.Dispose();
                Wait.Until(() => client.State != WebSocketState.Open);
            }
            using (Client late = new Client())
            {
                Assert.NotEqual(WebSocketState.Open, late.State);
            }
            // Reads the private m_controllers list by reflection. After the close it must be
            // empty, and the integration service must have no connected client name.
            FieldInfo controllers = typeof(global::HeadsetService.HeadsetService).GetField("m_controllers", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Empty((IList)controllers.GetValue(service.Form));
            Assert.Null(JabraSDK.IntegrationService.ConnectedClientName);
        }
    }
}
