/*
 * Drives the running service through a WebSocket client against a COM headset device. Requests are
 * checked against the device's call list and mute flag, and commands on the device against the
 * events the client receives. The service and the client come from field initializers, but each
 * test plugs the device itself, so a test can plug it before or after the client connects.
 * m_device stays null until then, which tells Dispose whether to unplug. The device keys its calls
 * by integer ids of its own, so the helpers find a call by its contact, not by the client's string
 * callId.
 */
using System;
using System.Linq;
using Interop.Plantronics;
using Xunit;

namespace HeadsetService.Tests
{
    public class PolyTests : IDisposable
    {
        private const string HEADSET = "Poly Voyager Focus 2";
        private readonly RunningService m_service = new RunningService();
        private readonly Client m_client = new Client();
        private COMDevice m_device;

        public void Dispose()
        {
            m_client.Dispose();
            m_service.Dispose();
            if (m_device != null)
            {
                COMDevice.Unplug(HEADSET);
            }
        }

        private void PlugAndActivate()
        {
            m_device = COMDevice.Plug(HEADSET);
            m_client.Activate("Poly", HEADSET);
        }

        private int CallId(string contact)
        {
            // Single throws when no call, or more than one, has the contact, so each test keeps
            // any contact on at most one call at a time.
            return m_device.Calls.Single(call => call.Value.Contact == contact).Key;
        }

        private string CallState(string contact)
        {
            return m_device.Calls[CallId(contact)].State;
        }

        private void AssertCallEvent(string eventType, string callId)
        {
            m_client.ExpectCallEvent(eventType, "Poly", HEADSET, callId);
        }

        [Fact]
        public void EstablishConnectionRegistersTheSessionAndReportsTheDevice()
        {
            // The device is plugged before EstablishConnection, yet DeviceConnectedEvent still
            // follows the connection, and the client name becomes a registered session plugin
            // name.
            m_device = COMDevice.Plug(HEADSET);
            m_client.Request("EstablishConnection", new { clientName = "Softphone" });
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceConnectedEvent")["device"]);
            Assert.Contains("Softphone", COMSessionManager.RegisteredPluginNames);
            Assert.Equal(new[] { HEADSET }, m_client.WaitForDevice("Poly", HEADSET));
        }

        [Fact]
        public void ActivateAndDeactivate()
        {
            PlugAndActivate();
            Assert.True((bool)m_client.Request("DeactivateDevice")["successful"]);
            // After deactivating, a mute request fails with the same reason as when no device was
            // ever activated.
            Assert.Equal("There is no active device.", (string)m_client.Request("MuteDevice")["reason"]);
        }

        [Fact]
        public void MuteAndUnmuteSetTheDeviceListener()
        {
            PlugAndActivate();
            Assert.True((bool)m_client.Request("MuteDevice")["successful"]);
            Assert.True(m_device.DeviceListener.mute);
            Assert.True((bool)m_client.Request("UnmuteDevice")["successful"]);
            Assert.False(m_device.DeviceListener.mute);
        }

        [Fact]
        public void CallsReachTheCallCommandWithTheirContact()
        {
            PlugAndActivate();
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            Assert.Equal("ringing", CallState("Alice"));
            m_client.Request("ConnectedCall", new { callId = "c1" });
            Assert.Equal("talking", CallState("Alice"));
            m_client.Request("HeldCall", new { callId = "c1" });
            Assert.Equal("held", CallState("Alice"));
            m_client.Request("ConnectedCall", new { callId = "c1" });
            Assert.Equal("talking", CallState("Alice"));

            // Two calls: connecting the second one holds the first.
            m_client.Request("OutgoingCall", new { callId = "c2", callee = "Bob" });
            // An outgoing call starts in dialing. Connecting it while another call is talking
            // moves that other call to held.
            Assert.Equal("dialing", CallState("Bob"));
            m_client.Request("ConnectedCall", new { callId = "c2" });
            Assert.Equal("held", CallState("Alice"));
            Assert.Equal("talking", CallState("Bob"));
            m_client.Request("EndedCall", new { callId = "c2" });
            m_client.Request("EndedCall", new { callId = "c1" });
            // Ending both calls removes them from the device instead of leaving them in some ended
            // state.
            Assert.Empty(m_device.Calls);

            // A call connected while idle is inserted.
            Assert.True((bool)m_client.Request("ConnectedCall", new { callId = "c3" })["successful"]);
            // c3 was never announced, so the service inserts a call with no contact, which
            // CallState then finds under the empty string.
            Assert.Equal("talking", CallState(string.Empty));
        }

        [Fact]
        public void CallStatesFromTheDeviceBecomeEvents()
        {
            PlugAndActivate();
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            int alice = CallId("Alice");
            // Commands are pressed on the device's key for the call. Each event is followed by the
            // matching request, since the state the client last set decides what the next command
            // yields.
            m_device.Press(alice, "AcceptCall");
            AssertCallEvent("CallAcceptedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            m_device.Press(alice, "HoldCall");
            AssertCallEvent("CallHeldEvent", "c1");
            m_client.Request("HeldCall", new { callId = "c1" });
            m_device.Press(alice, "Resumecall");
            AssertCallEvent("CallRetrievedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            m_device.Press(alice, "MuteON");
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceMutedEvent")["device"]);
            m_device.Press(alice, "MuteOFF");
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceUnmutedEvent")["device"]);
            // TerminateCall ends the call from the device side. The client then confirms it with
            // EndedCall, which removes the call from the list before the next one comes.
            m_device.Press(alice, "TerminateCall");
            AssertCallEvent("CallEndedEvent", "c1");
            m_client.Request("EndedCall", new { callId = "c1" });

            m_client.Request("IncomingCall", new { callId = "c2", caller = "Bob" });
            m_device.Press(CallId("Bob"), "RejectCall");
            AssertCallEvent("CallRejectedEvent", "c2");
        }

        [Fact]
        public void ADevicePluggedWhenNoneWasIsReported()
        {
            m_client.Request("EstablishConnection", new { clientName = "Softphone" });
            m_device = COMDevice.Plug(HEADSET);
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceConnectedEvent")["device"]);
        }

        [Fact]
        public void TheClientGoingAwayUnregistersTheSession()
        {
            m_device = COMDevice.Plug(HEADSET);
            m_client.Request("EstablishConnection", new { clientName = "Softphone" });
            // This is polled, so the assertion does not depend on how soon after the reply the
            // session is registered.
            Wait.Until(() => COMSessionManager.RegisteredPluginNames.Contains("Softphone"));
            m_client.WaitForDevice("Poly", HEADSET);
            m_client.Request("ActivateDevice", new { device = HEADSET });
            // Disposing the client closes its WebSocket, and the service then removes the session.
            // The new client finds no active device, so the earlier client's activation does not
            // carry over.
            m_client.Dispose();
            Wait.Until(() => !COMSessionManager.RegisteredPluginNames.Contains("Softphone"));
            using (Client next = new Client())
            {
                // The next client starts with no active device.
                Assert.Equal("There is no active device.", (string)next.Request("MuteDevice")["reason"]);
            }
        }
    }
}
