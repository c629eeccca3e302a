using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HeadsetService.Tests
{
    public class EposTests : IDisposable
    {
        private const string HEADSET = "EPOS ADAPT 660";
        private const string RECEIVED = "DSEASDK stand-in: received ";
        /// <summary>
        /// Filled from the process's output-reading thread and drained by the test thread. A line
        /// taken by TryTake is gone, so a line that Received skips can never be seen by a later
        /// call.
        /// </summary>
        private readonly BlockingCollection<string> m_standInOutput = new BlockingCollection<string>();
        private Process m_standIn;
        private RunningService m_service;
        private Client m_client;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test points ProgramData, for this
        /// whole process, at its own new empty folder under the temp path, named EposTests- plus a
        /// new GUID.
        /// </summary>
        public EposTests()
        {
            string programData = Path.Combine(Path.GetTempPath(), "EposTests-" + Guid.NewGuid());
            Directory.CreateDirectory(programData);
            Environment.SetEnvironmentVariable("ProgramData", programData);
        }

        public void Dispose()
        {
            try
            {
                m_client?.Dispose();
                m_service?.Dispose();
            }
            finally
            {
                if (m_standIn != null)
                {
                    m_standIn.Kill();
                    m_standIn.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Starts the DSEASDK stand-in with one headset and the others given, then the service,
        /// and connects a client.
        /// </summary>
        private void Start(bool withStandIn = true, params string[] otherHeadsets)
        {
            if (withStandIn)
            {
                DirectoryInfo testFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                string standInFolder = Path.GetFullPath(Path.Combine(testFolder.FullName, "..", "..", "..", "..", "..",
                    "stubs", "DSEASDK", "bin", testFolder.Parent.Name, "net48"));
                m_standIn = new Process
                {
                    StartInfo = new ProcessStartInfo(Path.Combine(standInFolder, "DSEASDK"),
                        "DSEASDK.exe" + string.Concat(new[] { HEADSET }.Concat(otherHeadsets).Select(headset => " \"" + headset + "\"")))
                    {
                        WorkingDirectory = standInFolder,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true
                    }
                };
                // A null Data marks the end of the output stream and is not queued, so later waits
                // simply time out.
                m_standIn.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        m_standInOutput.Add(e.Data);
                    }
                };
                m_standIn.Start();
                m_standIn.BeginOutputReadLine();
                Assert.True(m_standInOutput.TryTake(out string listening, 10000), "The stand-in did not start.");
            }
            m_service = new RunningService();
            m_client = new Client();
        }

        private void Connect()
        {
            Start();
            m_client.Activate("Epos", HEADSET);
        }

        /// <summary>
        /// The next message of the given name that the stand-in received.
        /// </summary>
        private XElement Received(string name)
        {
            // Each wait allows up to 5 seconds per line, not in total. Lines that are not a
            // received message of this name are dropped, so the order of expected messages is part
            // of every check. The XML after the prefix is returned as an element.
            string line;
            do
            {
                Assert.True(m_standInOutput.TryTake(out line, 5000), "The stand-in received no " + name + ".");
            }
            while (!line.StartsWith(RECEIVED + "<" + name));
            return XElement.Parse(line.Substring(RECEIVED.Length));
        }

        private void Type(string command)
        {
            m_standIn.StandardInput.WriteLine(command);
        }

        private void AssertCallEvent(string eventType, string callId)
        {
            m_client.ExpectCallEvent(eventType, "Epos", HEADSET, callId);
        }

        private void AssertSucceeds(string requestType, object content)
        {
            // The reply's reason becomes the assertion message, so a refused request shows why it
            // failed.
            JObject reply = m_client.Request(requestType, content);
            Assert.True((bool)reply["successful"], (string)reply["reason"]);
        }

        [Fact]
        public void EstablishConnectionConnectsAndLogsInAndTheHeadsetIsListed()
        {
            // The login's acknowledge and the eight headsets come in one write, longer than a read.
            string[] otherHeadsets = Enumerable.Range(1, 7).Select(i => "EPOS IMPACT 100" + i).ToArray();
            Start(true, otherHeadsets);
            m_client.Request("EstablishConnection", new { clientName = "Softphone" });
            Assert.Equal("Softphone", (string)Received("ReqEstablishConnection").Element("SFName"));
            Received("ReqSFLoggedIn");
            foreach (string headset in new[] { HEADSET }.Concat(otherHeadsets))
            {
                m_client.WaitForDevice("Epos", headset);
            }

            // The SDK closing the connection: the controller connects and logs in again.
            Type("close");
            Received("ReqEstablishConnection");
            Received("ReqSFLoggedIn");
        }

        [Fact]
        public void ActivateSendsTheHeadsetPath()
        {
            Connect();
            // The C# literal is \\?\hid#dsea#, so the headset path must begin with that prefix.
            Assert.StartsWith("\\\\?\\hid#dsea#", (string)Received("ReqActiveDeviceChanged").Element("HeadsetPath"));
            AssertSucceeds("DeactivateDevice", null);
        }

        [Fact]
        public void MuteAndUnmuteAreSentToTheHeadset()
        {
            Connect();
            AssertSucceeds("MuteDevice", null);
            Received("ReqMuteHeadset");
            AssertSucceeds("UnmuteDevice", null);
            Received("ReqUnmuteHeadset");
        }

        [Fact]
        public void CallRequestsCarryTheCallId()
        {
            Connect();
            AssertSucceeds("IncomingCall", new { callId = "c1", caller = "Alice" });
            XElement incoming = Received("ReqIncomingCall");
            Assert.Equal("Alice", (string)incoming.Element("CallerName"));
            string alice = (string)incoming.Element("CallID");
            AssertSucceeds("ConnectedCall", new { callId = "c1" });
            Assert.Equal(alice, (string)Received("ReqInCallAccepted").Element("CallID"));
            AssertSucceeds("HeldCall", new { callId = "c1" });
            Assert.Equal(alice, (string)Received("ReqCallHeld").Element("CallID"));
            // ConnectedCall on a held call is sent as ReqHeldCallResumed, not as the
            // ReqInCallAccepted of the first ConnectedCall.
            AssertSucceeds("ConnectedCall", new { callId = "c1" });
            Assert.Equal(alice, (string)Received("ReqHeldCallResumed").Element("CallID"));

            // Two calls: connecting the second one holds the first.
            AssertSucceeds("OutgoingCall", new { callId = "c2", callee = "Bob" });
            string bob = (string)Received("ReqOutgoingCall").Element("CallID");
            AssertSucceeds("ConnectedCall", new { callId = "c2" });
            // Because Received drops the lines it skips, ReqCallHeld must arrive before
            // ReqOutCallAccepted. In the other order, ReqOutCallAccepted would be dropped while
            // looking for ReqCallHeld, and the next wait would time out.
            Assert.Equal(alice, (string)Received("ReqCallHeld").Element("CallID"));
            Assert.Equal(bob, (string)Received("ReqOutCallAccepted").Element("CallID"));
            AssertSucceeds("EndedCall", new { callId = "c2" });
            Assert.Equal(bob, (string)Received("ReqCallEnded").Element("CallID"));
            AssertSucceeds("EndedCall", new { callId = "c1" });
            Assert.Equal(alice, (string)Received("ReqCallEnded").Element("CallID"));

            // A call that the headset ended is not ended again.
            AssertSucceeds("IncomingCall", new { callId = "c3", caller = "Carol" });
            AssertSucceeds("ConnectedCall", new { callId = "c3" });
            // The call is ended from the headset side, and the client is told through a
            // CallEndedEvent for c3.
            Type("end");
            AssertCallEvent("CallEndedEvent", "c3");
            AssertSucceeds("EndedCall", new { callId = "c3" });
            // The KeepAlive round trip follows the EndedCall, and then only the lines not yet
            // taken from the queue are searched for a ReqCallEnded.
            AssertSucceeds("KeepAlive", null);
            Assert.DoesNotContain(m_standInOutput.ToArray(), line => line.StartsWith(RECEIVED + "<ReqCallEnded"));
        }

        [Fact]
        public void HeadsetEventsBecomeServerEvents()
        {
            Connect();
            m_client.Request("IncomingCall", new { callId = "c1", caller = "Alice" });
            // After each typed action, the test sends the request that gives the service the
            // call's resulting state before typing the next action.
            Type("accept");
            AssertCallEvent("CallAcceptedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            Type("hold");
            AssertCallEvent("CallHeldEvent", "c1");
            m_client.Request("HeldCall", new { callId = "c1" });
            Type("resume");
            AssertCallEvent("CallRetrievedEvent", "c1");
            m_client.Request("ConnectedCall", new { callId = "c1" });
            Type("mute");
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceMutedEvent")["device"]);
            Type("unmute");
            Assert.Equal(HEADSET, (string)m_client.Expect("DeviceUnmutedEvent")["device"]);
            Type("end");
            AssertCallEvent("CallEndedEvent", "c1");
            m_client.Request("EndedCall", new { callId = "c1" });

            m_client.Request("IncomingCall", new { callId = "c2", caller = "Bob" });
            Type("reject");
            AssertCallEvent("CallRejectedEvent", "c2");

            // plug and unplug take a headset name after the command, and the device field of the
            // resulting server event carries it back.
            Type("plug EPOS IMPACT 1060");
            Assert.Equal("EPOS IMPACT 1060", (string)m_client.Expect("DeviceConnectedEvent")["device"]);
            Type("unplug EPOS IMPACT 1060");
            Assert.Equal("EPOS IMPACT 1060", (string)m_client.Expect("DeviceDisconnectedEvent")["device"]);
        }

        [Fact]
        public void MuteStatusAndOffHookQueriesAreAnswered()
        {
            Connect();
            // Typing mutestatus makes the service answer with RespSFMuteStatus, whose Mute field
            // follows MuteDevice: No before it, Yes after.
            Type("mutestatus");
            Assert.Equal("No", (string)Received("RespSFMuteStatus").Element("Mute"));
            m_client.Request("MuteDevice");
            Type("mutestatus");
            Assert.Equal("Yes", (string)Received("RespSFMuteStatus").Element("Mute"));
            Type("offhook");
            XElement offHook = Received("RespOffHook");
            Assert.Equal("3", (string)offHook.Element("IDForResponse"));
            Assert.StartsWith("\\\\?\\hid#dsea#", (string)offHook.Element("HeadsetPath"));
        }

        [Fact]
        public void WithoutTheDseaSdkProcessEposIsNotListed()
        {
            Start(withStandIn: false);
            Assert.True((bool)m_client.Request("EstablishConnection", new { clientName = "Softphone" })["successful"]);
            Assert.DoesNotContain(m_client.Request("GetControllers")["controllers"], c => (string)c["name"] == "Epos");
        }
    }
}
