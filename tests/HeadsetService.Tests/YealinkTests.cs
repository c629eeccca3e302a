/*
 * Integration tests that drive a running headset service through a client and check the results on
 * a simulated Yealink headset with its dongle. Each test sends softphone requests and then checks
 * the simulated device's state and calls, or it presses buttons on the device and waits for the
 * events the client receives. Most tests activate the dongle through the client first. Dispose
 * tears down the client, then the service, and then unplugs whichever headsets are still present.
 */
using System;
using System.Linq;
using HeadsetService.Controllers;
using Xunit;
using YealinkUsbSDK;

namespace HeadsetService.Tests
{
    public class YealinkTests : IDisposable
    {
        private const string HEADSET = "Yealink WH62";
        private const string DONGLE = "Yealink BT50";
        private const string OTHER_HEADSET = "Yealink UH36";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own service, a freshly
        /// plugged headset behind the dongle and a new client, created in that order.
        /// </summary>
        private readonly RunningService m_service = new RunningService();
        private readonly Device m_device = Device.Plug(HEADSET, DONGLE);
        private readonly Client m_client = new Client();

        /// <summary>
        /// The client is disposed before the service it talks to.
        /// </summary>
        public void Dispose()
        {
            m_client.Dispose();
            m_service.Dispose();
            // PluggingAndUnplugging unplugs the main headset and plugs the other one, so each name
            // is checked before unplugging to avoid unplugging a device that is absent.
            foreach (string name in new[] { HEADSET, OTHER_HEADSET })
            {
                if (Device.Find(name) != null)
                {
                    Device.Unplug(name);
                }
            }
        }

        /// <summary>
        /// Single throws if no call or more than one call has this contact, so contacts must be
        /// unique among the device's current calls; the key is the device's own integer id, not the
        /// softphone's id such as "c1".
        /// </summary>
        private int CallId(string contact)
        {
            return m_device.Calls.Single(call => call.Value.Contact == contact).Key;
        }

        private string CallState(string contact)
        {
            return m_device.Calls[CallId(contact)].State;
        }

        /// <summary>
        /// Call events name the vendor, the dongle and the softphone's call id.
        /// </summary>
        private void AssertCallEvent(string eventType, string callId)
        {
            m_client.ExpectCallEvent(eventType, "Yealink", DONGLE, callId);
        }

        [Fact]
        public void EstablishConnectionConnectsTheSoftphoneAndTheDongleIsListed()
        {
            m_client.Request("EstablishConnection", new { clientName = "Softphone" });
            // The controllers connect after the reply.
            Wait.Until(() => IntegrationService.ConnectedClientName == "Softphone");
            // The device is listed under the dongle's name, not the headset's.
            Assert.Equal(new[] { DONGLE }, m_client.WaitForDevice("Yealink", DONGLE));
        }

        [Fact]
        public void ActivateSetsYlHidAndTheSoftphoneReadyAndDeactivateUndoesIt()
        {
            m_client.Activate("Yealink", DONGLE);
            Assert.Equal(HidStateDef.YL_HID, m_device.HidState);
            Assert.True(IntegrationService.SoftphoneReady);

            Assert.True((bool)m_client.Request("DeactivateDevice")["successful"]);
            Assert.False(IntegrationService.SoftphoneReady);
        }

        [Fact]
        public void ActivatingADeviceThatIsNotPluggedFails()
        {
            // The shared check gets a fresh controller, the dongle, and a headset name that is not
            // plugged in at this point.
            ControllerChecks.ActivatingADeviceThatIsNotPluggedFails(new YealinkController(), DONGLE, OTHER_HEADSET);
        }

        [Fact]
        public void MuteAndUnmuteTheCurrentCall()
        {
            m_client.Activate("Yealink", DONGLE);
            // A connected call is set up first so that mute and unmute act on a current call.
            m_client.Request("ConnectedCall", new { callId = "c1" });
            Assert.True((bool)m_client.Request("MuteDevice")["successful"]);
            Assert.True(m_device.Muted);
            Assert.True((bool)m_client.Request("UnmuteDevice")["successful"]);
            Assert.False(m_device.Muted);
        }

        [Fact]
        public void CallsReachTheDeviceWithTheirContact()
        {
            m_client.Activate("Yealink", DONGLE);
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
            Assert.Equal("dialing", CallState("Bob"));
            m_client.Request("ConnectedCall", new { callId = "c2" });
            Assert.Equal("held", CallState("Alice"));
            Assert.Equal("talking", CallState("Bob"));
            Assert.True((bool)m_client.Request("EndedCall", new { callId = "c2" })["successful"]);
            // Ending c2 removes only Bob's call, which leaves Alice's held call.
            Assert.Equal(new[] { "Alice" }, m_device.Calls.Values.Select(call => call.Contact));
            m_client.Request("EndedCall", new { callId = "c1" });
            Assert.Empty(m_device.Calls);
        }

        [Fact]
        public void CallActionsOnTheDeviceBecomeEvents()
        {
            m_client.Activate("Yealink", DONGLE);
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            // Presses use the device's integer id, while the resulting events carry the
            // softphone's "c1".
            int alice = CallId("Alice");
            m_device.Press(CallAction.Accept, alice);
            AssertCallEvent("CallAcceptedEvent", "c1");
            // After each press the client sends the matching state request, so the next press
            // starts from the state the previous action led to.
            m_client.Request("ConnectedCall", new { callId = "c1" });
            m_device.Press(CallAction.Hold, alice);
            AssertCallEvent("CallHeldEvent", "c1");
            m_client.Request("HeldCall", new { callId = "c1" });
            m_device.Press(CallAction.Resume, alice);
            AssertCallEvent("CallRetrievedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            m_device.Press(CallAction.Mute, alice);
            // Mute events carry only the device name, with no call id.
            Assert.Equal(DONGLE, (string)m_client.Expect("DeviceMutedEvent")["device"]);
            Assert.True(m_device.Muted);
            m_device.Press(CallAction.Unmute, alice);
            Assert.Equal(DONGLE, (string)m_client.Expect("DeviceUnmutedEvent")["device"]);
            m_device.Press(CallAction.Terminate, alice);
            AssertCallEvent("CallEndedEvent", "c1");
            m_client.Request("EndedCall", new { callId = "c1" });

            // Alice's call has ended, so Bob's call is the only one the lookup can match.
            m_client.Request("IncomingCall", new { callId = "c2", caller = "Bob" });
            m_device.Press(CallAction.Reject, CallId("Bob"));
            AssertCallEvent("CallRejectedEvent", "c2");
        }

        [Fact]
        public void PluggingAndUnplugging()
        {
            m_client.Activate("Yealink", DONGLE);
            Device.Plug(OTHER_HEADSET);
            // A newly plugged headset is reported under its own name.
            Assert.Equal(OTHER_HEADSET, (string)m_client.Expect("DeviceConnectedEvent")["device"]);
            Device.Unplug(HEADSET);
            // Unplugging the active headset deactivates the controller, and the event names the
            // dongle.
            Assert.Equal(DONGLE, (string)m_client.Expect("ControllerDeactivatedEvent")["device"]);
        }
    }
}
