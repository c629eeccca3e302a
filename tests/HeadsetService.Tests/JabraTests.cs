/*
 * Drives the running service through a WebSocket client and checks both directions against a
 * plugged headset. Requests must change the device's state and the static IntegrationService
 * state, and button presses on the device must reach the client as events. The field initializers
 * run in declaration order, so each test gets a listening service, then a plugged HEADSET, then a
 * connected client. The service has acted by the time it replies, so most tests assert on the
 * device as soon as a reply returns. Dispose undoes all three in reverse order.
 */
using System;
using HeadsetService.Controllers;
using JabraSDK;
using Xunit;

namespace HeadsetService.Tests
{
    public class JabraTests : IDisposable
    {
        private const string HEADSET = "Jabra Evolve 65";
        private const string OTHER_HEADSET = "Jabra Engage 75";
        private readonly RunningService m_service = new RunningService();
        private readonly Device m_device = Device.Plug(HEADSET);
        private readonly Client m_client = new Client();

        /// <summary>
        /// The client closes first so its close handshake reaches a server that is still running.
        /// The unplugging comes last and checks each name first, because some tests unplug HEADSET
        /// themselves and only one test plugs OTHER_HEADSET.
        /// </summary>
        public void Dispose()
        {
            m_client.Dispose();
            m_service.Dispose();
            foreach (string name in new[] { HEADSET, OTHER_HEADSET })
            {
                if (Device.Find(name) != null)
                {
                    Device.Unplug(name);
                }
            }
        }

        private void AssertCallEvent(string eventType, string callId)
        {
            m_client.ExpectCallEvent(eventType, "Jabra", HEADSET, callId);
        }

        [Fact]
        public void EstablishConnectionConnectsTheClientAndTheDeviceIsListed()
        {
            // The client name given here is what IntegrationService reports as the connected
            // client. WaitForDevice returns the whole device list, so the equality also shows that
            // no other headset is listed.
            m_client.Request("EstablishConnection", new { clientName = "Softphone" });
            // The controllers connect after the reply.
            Wait.Until(() => IntegrationService.ConnectedClientName == "Softphone");
            Assert.Equal(new[] { HEADSET }, m_client.WaitForDevice("Jabra", HEADSET));
        }

        [Fact]
        public void ActivateSetsGnHidAndReadyForTelephonyAndDeactivateUndoesIt()
        {
            // Activate connects as Tests before activating, and the activation alone moves the
            // device to GnHid and the client state to ReadyForTelephony.
            m_client.Activate("Jabra", HEADSET);
            Assert.Equal(HidState.GnHid, m_device.HidState);
            Assert.Equal(ClientStateId.ReadyForTelephony, IntegrationService.CurrentClientState);

            Assert.True((bool)m_client.Request("DeactivateDevice")["successful"]);
            Assert.Equal(ClientStateId.NotReadyForTelephony, IntegrationService.CurrentClientState);
        }

        [Fact]
        public void ActivatingADeviceThatIsNotPluggedFails()
        {
            // Runs the shared check against a new controller built outside the service, which the
            // check disposes when done.
            ControllerChecks.ActivatingADeviceThatIsNotPluggedFails(new JabraController(), HEADSET, OTHER_HEADSET);
        }

        [Fact]
        public void MuteAndUnmuteSetTheMicrophone()
        {
            m_client.Activate("Jabra", HEADSET);
            Assert.True((bool)m_client.Request("MuteDevice")["successful"]);
            Assert.True(m_device.MicrophoneMuted);
            Assert.True((bool)m_client.Request("UnmuteDevice")["successful"]);
            Assert.False(m_device.MicrophoneMuted);
        }

        [Fact]
        public void CallsDriveTheRingerAndTheHook()
        {
            m_client.Activate("Jabra", HEADSET);
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            Assert.True(m_device.Ringing);
            m_client.Request("ConnectedCall", new { callId = "c1" });
            Assert.False(m_device.Ringing);
            Assert.True(m_device.OffHook);
            // The call is held and then connected again without assertions, so it is connected
            // once more when the second call comes in.
            m_client.Request("HeldCall", new { callId = "c1" });
            m_client.Request("ConnectedCall", new { callId = "c1" });

            // A second call while the first is connected: ending it leaves the first one.
            m_client.Request("IncomingCall", new { callId = "c2", caller = "Bob" });
            m_client.Request("EndedCall", new { callId = "c2" });
            Assert.True(m_device.OffHook);
            // The hold press names c1, which shows that the first call is still the one tracked
            // after the second call ended.
            m_device.Press(ButtonId.Hold, true);
            AssertCallEvent("CallHeldEvent", "c1");
            m_client.Request("EndedCall", new { callId = "c1" });
            Assert.False(m_device.OffHook);

            Assert.True((bool)m_client.Request("OutgoingCall", new { callId = "c3", callee = "Carol" })["successful"]);
            Assert.True(m_device.OffHook);
            m_client.Request("EndedCall", new { callId = "c3" });
            Assert.False(m_device.OffHook);
        }

        [Fact]
        public void ButtonsBecomeCallAndMuteEvents()
        {
            m_client.Activate("Jabra", HEADSET);
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            // Each press is followed by the matching request, because the event a press yields
            // depends on the call state the client last set. The same Hold press gives
            // CallHeldEvent while the call is connected and CallRetrievedEvent while it is held.
            m_device.Press(ButtonId.OffHook, true);
            AssertCallEvent("CallAcceptedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            m_device.Press(ButtonId.Hold, true);
            AssertCallEvent("CallHeldEvent", "c1");
            m_client.Request("HeldCall", new { callId = "c1" });
            m_device.Press(ButtonId.Hold, true);
            AssertCallEvent("CallRetrievedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            // The bool is the button's new state: true yields the muted event and false the
            // unmuted one, and OffHook with false ends the call below.
            m_device.Press(ButtonId.Mute, true);
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceMutedEvent")["device"]);
            m_device.Press(ButtonId.Mute, false);
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceUnmutedEvent")["device"]);
            m_device.Press(ButtonId.OffHook, false);
            AssertCallEvent("CallEndedEvent", "c1");
            m_client.Request("EndedCall", new { callId = "c1" });

            m_client.Request("IncomingCall", new { callId = "c2", caller = "Bob" });
            m_device.Press(ButtonId.RejectCall, true);
            AssertCallEvent("CallRejectedEvent", "c2");
        }

        [Fact]
        public void ALineBusyFromAnotherSoftphoneStopsDrivingTheDeviceUntilItClears()
        {
            m_client.Activate("Jabra", HEADSET);
            // While LineBusy is set, the incoming call does not ring and the hook press yields
            // nothing. The 300 ms wait in Next keeps the test short, and any message at all would
            // fail it. Once LineBusy is cleared, the same press accepts c1, so the call was kept
            // meanwhile.
            m_device.Press(ButtonId.LineBusy, true);
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            Assert.False(m_device.Ringing);
            m_device.Press(ButtonId.OffHook, true);
            Assert.Null(m_client.Next(300));
            m_device.Press(ButtonId.LineBusy, false);
            m_device.Press(ButtonId.OffHook, true);
            AssertCallEvent("CallAcceptedEvent", "c1");
        }

        [Fact]
        public void PluggingAndUnplugging()
        {
            m_client.Activate("Jabra", HEADSET);
            // Plugging or unplugging a second headset is only reported. Unplugging the active one
            // deactivates the controller, and after that requests fail as if no device were
            // active.
            Device.Plug(OTHER_HEADSET);
            Assert.Equal(OTHER_HEADSET, (string)m_client.Expect("DeviceConnectedEvent")["device"]);
            Device.Unplug(OTHER_HEADSET);
            Assert.Equal(OTHER_HEADSET, (string)m_client.Expect("DeviceDisconnectedEvent")["device"]);
            Device.Unplug(HEADSET);
            Assert.Equal(HEADSET, (string)m_client.Expect("ControllerDeactivatedEvent")["device"]);
            Assert.Equal("There is no active device.", (string)m_client.Request("MuteDevice")["reason"]);
        }
    }
}
