/*
 * Connects over TCP on the loopback address to a local headset SDK process and keeps that
 * connection open. The SDK's port comes from an XML config file under ProgramData. Requests go out
 * as small XML documents, and XML events and acknowledgements come back to be parsed. Each SendReq
 * method writes one request and then blocks for up to TIMEOUT on its own AutoResetEvent, which
 * ProcessDseaEvent sets on the read-callback thread when the matching Ack arrives; the outcome is
 * then read from the shared m_sLastReturnCode. The public call methods drive a primary/secondary
 * call state machine and need Activate to have chosen a device first. SDK events update the device
 * list and raise the device and call events back to the host.
 */
using NLog;
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace HeadsetService.Controllers
{
    /// <summary>
    /// EPOS/Sennheiser controller.
    /// </summary>
    public class EposController : IController
    {
        /// <summary>
        /// Private static data members.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static readonly string NAME   = "Epos";
        /// <summary>
        /// Return code text the SDK puts in ReturnCode on success. It is compared as a string, so
        /// any other text, including an empty one when the event carried no ReturnCode, counts as
        /// failure.
        /// </summary>
        private static readonly string SUCCESS = "0";

        /// <summary>
        /// Milliseconds used both for the TCP connect wait and for every acknowledgement wait, so a
        /// request with no reply blocks its caller for about three seconds before throwing.
        /// </summary>
        private static readonly int    TIMEOUT           = 3000;
        /// <summary>
        /// Relative path appended to the ProgramData environment variable to locate the SDK's XML
        /// config, from which GetDseaPort reads PortNumber.
        /// </summary>
        private static readonly string CONFIG_FILEPATH   = @"\DSEASDK\SDKCore\config.dat";
        /// <summary>
        /// Bytes read per socket read; an event longer than this spans several reads and is
        /// stitched together in m_sbReceived before it is parsed.
        /// </summary>
        private static readonly int    BUFFER_SIZE       = 1024;

        /// <summary>
        /// Private enum declarations.
        /// </summary>
        private enum CallDirection
        {
            /// <summary>
            /// Chosen when an EposCall is created and never changed; ConnectedCall uses it in the
            /// TwoCalls case to pick ReqInCallAccepted or ReqOutCallAccepted for a call that has
            /// not been answered yet.
            /// </summary>
            Incoming,
            Outgoing
        }

        /// <summary>
        /// Private class declarations.
        /// </summary>
        private class StringWriterUTF8 : StringWriter
        {
            /// <summary>
            /// StringWriter reports UTF-16 by default, and XmlWriter copies the writer's encoding
            /// into the XML declaration; overriding it makes the declaration say utf-8, which
            /// matches the UTF8 bytes SendXmlRequest actually sends.
            /// </summary>
            public override Encoding Encoding
            {
                get { return new UTF8Encoding(false); }
            }
        }

        /// <summary>
        /// One child element of an outgoing request, written as &lt;Name&gt;Value&lt;/Name&gt; in
        /// list order after the SFID and ReqID elements.
        /// </summary>
        private class Element
        {
            public string Name { get; }

            public string Value { get; }

            public Element(string name, string value)
            {
                Name  = name;
                Value = value;
            }
        }

        /// <summary>
        /// Pairs the host's call id with the numeric id sent to the SDK as CallID. The SDK only
        /// ever sees EposCallId, and GetEposCall maps it back so call events can report the host's
        /// CallId.
        /// </summary>
        private class EposCall
        {
            /// <summary>
            /// Shared by every EposCall in the process and only ever incremented, so the first call
            /// gets "1", the next "2", and ids are not reused after a call ends or the controller
            /// reconnects.
            /// </summary>
            private static int s_iEposCallIdCounter;

            /// <summary>
            /// Settable because the host may report a different id for the same tracked call; the
            /// call methods then overwrite it instead of creating a new EposCall.
            /// </summary>
            public string CallId { get; set; }

            public string EposCallId { get; }

            public CallDirection Direction { get; }

            /// <summary>
            /// Tracked per call so the TwoCalls paths can tell whether a hold or resume request is
            /// still needed; a new call starts not held.
            /// </summary>
            public bool Held { get; set; }

            public EposCall(string callId, CallDirection direction)
            {
                CallId     = callId;
                EposCallId = (++s_iEposCallIdCounter).ToString();
                Direction  = direction;
                Held       = false;
            }
        }

        /// <summary>
        /// A headset reported by EvtHeadsetConnected; the name is what the host sees and matches in
        /// Activate, the path is what ReqActiveDeviceChanged sends to the SDK.
        /// </summary>
        private class EposDevice
        {
            public string DeviceName { get; }
            public string DevicePath { get; }

            public EposDevice(string deviceName, string devicePath)
            {
                DeviceName = deviceName;
                DevicePath = devicePath;
            }
        }

        /// <summary>
        /// Private data members.
        /// </summary>
        private string                          m_sSFID;
        /// <summary>
        /// Created anew by each InternalConnect and set to null by InternalDisconnect; AsyncRead
        /// treats null or not connected as the signal to stop its read loop.
        /// </summary>
        private TcpClient                       m_tcpClient;
        /// <summary>
        /// Set only from EvtSocketConnected and cleared on disconnect or AckTerminateConnection;
        /// SendXmlRequest writes nothing while it is false.
        /// </summary>
        private bool                            m_bConnected;
        /// <summary>
        /// Set when AckSFLoggedIn reports success; InternalDisconnect sends the logout and
        /// terminate requests only while it is true.
        /// </summary>
        private bool                            m_bLoggedIn;
        /// <summary>
        /// One flag for the whole controller, not per device. It changes through Mute/Unmute and
        /// through the SDK's mute events, and each path acts only when the flag actually changes.
        /// </summary>
        private bool                            m_bMuted;
        /// <summary>
        /// Holds only the most recent SDK call id that the SDK itself rejected or ended;
        /// SendReqCallEnded compares against it to avoid sending a redundant end request.
        /// </summary>
        private string                          m_sLastEndedEposCallId;
        /// <summary>
        /// Source of the ReqID element; pre-incremented per request that carries an id, so the
        /// first such request gets 1, and it keeps counting across reconnects.
        /// </summary>
        private int                             m_iReqCounter;
        private string                          m_sClientName;
        /// <summary>
        /// Set by Dispose and read by AsyncRead so that read errors after disposal neither trigger
        /// a reconnect nor get logged.
        /// </summary>
        private bool                            m_bDisposed;
        /// <summary>
        /// Overwritten by every processed event, becoming empty when that event has no ReturnCode;
        /// the waiting SendReq methods and InternalConnect read it after their wait returns.
        /// </summary>
        private string                          m_sLastReturnCode = SUCCESS;
        /// <summary>
        /// Set by Activate and cleared by Deactivate; every call method throws while it is null,
        /// and call events are dropped while it is null.
        /// </summary>
        private EposDevice                      m_currentDevice;
        /// <summary>
        /// Reused by every BeginRead, so AsyncRead must decode its contents before issuing the next
        /// read.
        /// </summary>
        private readonly byte[]                 m_tcpBuffer       = new byte[BUFFER_SIZE];
        /// <summary>
        /// Decoded text not yet consumed as complete events; TakeDseaEvents removes whole events
        /// from its front and leaves any partial tail for the next read.
        /// </summary>
        private readonly StringBuilder          m_sbReceived      = new StringBuilder();
        /// <summary>
        /// A stateful decoder, so a multi-byte UTF-8 character split across two reads is kept and
        /// completed with the next read's bytes.
        /// </summary>
        private readonly Decoder                m_utf8Decoder     = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Keyed by the exact device name from the SDK; it is also the lock object, since the read
        /// thread changes it while host threads read it.
        /// </summary>
        private readonly Dictionary<string, EposDevice> m_devices = new Dictionary<string, EposDevice>();
        private CallControlState                m_callControlState;
        /// <summary>
        /// Guards only reads and writes of m_callControlState; m_primaryCall and m_secondaryCall
        /// are assigned outside it.
        /// </summary>
        private readonly object                 m_callControlLock = new object();
        /// <summary>
        /// One auto-reset event per awaited reply. ProcessDseaEvent sets it when the reply arrives,
        /// and the matching SendReq method or InternalConnect waits on it with TIMEOUT.
        /// </summary>
        private readonly AutoResetEvent         m_socketConnectedEvent      = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_establishConnectionEvent  = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_sfLoggedInEvent           = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_activeDeviceChangedEvent  = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_incomingCallEvent         = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_inCallAcceptedEvent       = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_inCallRejectedEvent       = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_outgoingCallEvent         = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_outCallAcceptedEvent      = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_outCallRejectedEvent      = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_callHeldEvent             = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_heldCallResumedEvent      = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_callEndedEvent            = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_muteHeadsetEvent          = new AutoResetEvent(false);
        private readonly AutoResetEvent         m_unmuteHeadsetEvent        = new AutoResetEvent(false);
        /// <summary>
        /// At most two calls are tracked. In TwoCalls the primary is the one last connected, and
        /// the secondary is the other one, usually held or ringing.
        /// </summary>
        private EposCall                        m_primaryCall;
        private EposCall                        m_secondaryCall;

        /// <summary>
        /// Constructor.
        /// </summary>
        public EposController()
        {
            logger.Debug("EposController constructor");
            logger.Debug("EposController constructor end");
        }

        /// <summary>
        /// Releases resources.
        /// </summary>
        public void Dispose()
        {
            // InternalDisconnect runs before m_bDisposed is set, and its failure is only logged,
            // so Dispose never throws.
            try
            {
                logger.Debug("Epos Dispose");

                InternalDisconnect();

                m_bDisposed = true;

                logger.Debug("Epos Dispose end");
            }
            catch (Exception exception)
            {
                logger.Error("Exception stopping Epos" + exception.ToString());
            }
        }

        /// <summary>
        /// Gets a value indicating whether the controller is available.
        /// </summary>
        /// <remarks>The IsAvailable property value is TRUE if at least one device has been discovered.</remarks>
        public virtual bool IsAvailable
        {
            get
            {
                var bAvailable = false;
                // Locked because EvtHeadsetConnected/Disconnected change the dictionary on the
                // read-callback thread.
                lock (m_devices)
                {
                    bAvailable = (m_devices.Count > 0);
                }

                return bAvailable;
            }
        }

        /// <summary>
        /// Gets the controller's name.
        /// </summary>
        public string Name
        {
            get { return NAME; }
        }

        /// <summary>
        /// Gets the active device name.
        /// </summary>
        public string ActiveDeviceName
        {
            get
            {
                // Returns an empty string rather than null when no device is active.
                return (m_currentDevice != null) ? m_currentDevice.DeviceName : string.Empty;
            }
        }

        /// <summary>
        /// Gets a List of device names.
        /// </summary>
        public List<string> DeviceNameList
        {
            get
            {
                // Builds a new list under the lock, so the caller gets a snapshot that later
                // headset events do not change.
                var deviceNames = new List<string>();

                lock (m_devices)
                {
                    foreach (var deviceEntry in m_devices)
                    {
                        deviceNames.Add(deviceEntry.Value.DeviceName);
                    }
                }

                return deviceNames;
            }
        }

        /// <summary>
        /// Device event notification.
        /// </summary>
        public event ControllerDeviceEventHandler OnControllerDeviceEvent;

        /// <summary>
        /// Call event notification.
        /// </summary>
        public event ControllerCallEventHandler OnControllerCallEvent;

        /// <summary>
        /// Connects to the DSEA SDK.
        /// </summary>
        /// <param name="clientName">Name to be used to identify the client in the Epos configuration application.</param>
        public void Connect(string clientName)
        {
            logger.Debug("Connect");

            // Stored for SendReqEstablishConnection, which sends it as SFName once the socket is
            // up.
            m_sClientName = clientName;

            // Try to connect on a separate thread
            var task = new Task(InternalConnect);
            // Returns at once without a result; success only shows later through m_devices filling
            // from headset events and through IsAvailable.
            task.Start();

            logger.Debug("Connect end");
        }

        /// <summary>
        /// Disconnects from the DSEA SDK.
        /// </summary>
        public void Disconnect()
        {
            logger.Debug("Disconnect");

            // Runs on the caller's thread; a read that is pending on the closed socket ends
            // quietly because AsyncRead sees m_tcpClient as null.
            InternalDisconnect();

            logger.Debug("Disconnect end");
        }

        /// <summary>
        /// Activates the <see cref="EposDevice"/> with the given name.
        /// </summary>
        /// <param name="deviceName">The device name.</param>
        /// <returns>True if the given device was found and activated; otherwise false.</returns>
        public bool Activate(string deviceName)
        {
            try
            {
                logger.Debug($"Activate - Device name: {deviceName}");

                EposDevice foundDevice = null;
                lock (m_devices)
                {
                    if (m_devices.Count > 0)
                    {
                        logger.Debug($"Activate - Count: {m_devices.Count}, looking for: {deviceName}");
                        foreach (var deviceEntry in m_devices)
                        {
                            logger.Debug($"Activate - Foreach Device: {deviceEntry.Value.DeviceName}");
                            // Matching ignores case, while the dictionary key stays
                            // case-sensitive; the first match in enumeration order wins. A null
                            // deviceName throws here when devices exist, and the catch turns that
                            // into false.
                            if (deviceName.ToLowerInvariant() == deviceEntry.Value.DeviceName.ToLowerInvariant())
                            {
                                foundDevice = deviceEntry.Value;
                                break;
                            }
                        }
                    }
                }

                // An empty device list or a name with no match both return false without
                // contacting the SDK.
                if (foundDevice == null)
                {
                    logger.Debug("Activate end - Device not found.");
                    return false;
                }
                m_currentDevice = foundDevice;

                // Blocks up to TIMEOUT for AckActiveDeviceChanged. Without an SDK connection
                // nothing is written, so the wait times out, the exception is caught below, and
                // Activate returns false.
                SendReqActiveDeviceChanged(m_currentDevice.DevicePath);

                logger.Debug("Activate end");
                return true;
            }
            catch (Exception exception)
            {
                logger.Error($"Activate Exception: {exception.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Deactivates the current <see cref="EposDevice"/>.
        /// </summary>
        public void Deactivate()
        {
            logger.Debug("Deactivate");

            // Drops any tracked calls locally without sending requests to the SDK; with no active
            // device this does nothing.
            if (m_currentDevice != null)
            {
                ResetCallControlState();
                m_currentDevice = null;
            }

            logger.Debug("Deactivate end");
        }

        /// <summary>
        /// Mutes the current device.
        /// </summary>
        public void Mute()
        {
            logger.Debug("Mute");

            // Checked before the try, so this exception does not touch m_bMuted.
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            try
            {
                if (m_bMuted)
                {
                    logger.Debug("Device already muted.");
                }
                else
                {
                    // The flag is set before the request, so an EvtMuteSoftphone arriving while
                    // the request waits finds it already true and raises no DeviceMuted event. A
                    // failed request puts it back below.
                    m_bMuted = true;
                    SendReqMuteHeadset();
                }
            }
            catch (Exception exception)
            {
                logger.Error($"Mute headset Exception: {exception.ToString()}");
                // Restores the flag so a retry sends the request again, then rethrows to the
                // caller.
                m_bMuted = false;
                throw exception;
            }
        }

        /// <summary>
        /// Unmutes the current device.
        /// </summary>
        public void Unmute()
        {
            logger.Debug("Unmute");

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            try
            {
                // Mirror of Mute: the flag is cleared before the request and set back to true if
                // the request fails.
                if (m_bMuted)
                {
                    m_bMuted = false;
                    SendReqUnmuteHeadset();
                }
                else
                {
                    logger.Debug("Device already unmuted.");
                }
            }
            catch (Exception exception)
            {
                logger.Error($"Unmute headset Exception: {exception.ToString()}");
                m_bMuted = true;
                throw exception;
            }
        }

        /// <summary>
        /// Change call state to incoming call.
        /// </summary>
        /// <param name="callId">The call Id.</param>
        /// <param name="caller">The caller Id.</param>
        public void IncomingCall(string callId, string caller)
        {
            logger.Debug($"IncomingCall - CallId: {callId}, caller: {caller}");

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            // The state is read once, so every branch below decides on this snapshot even though
            // the SDK request in between can take up to TIMEOUT.
            CallControlState current = GetCallControlState();

            switch (current)
            {
                // A new call can start from Idle or beside one existing call. The new EposCall is
                // stored only after the SDK acknowledges it, so a failed request leaves state and
                // calls unchanged but still uses up an EposCallId.
                case CallControlState.Idle:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                {
                    try
                    {
                        var call = new EposCall(callId, CallDirection.Incoming);
                        logger.Debug($"IncomingCall - Creating Epos Call - EposCallId: {call.EposCallId}");

                        SendReqIncomingCall(call, caller);

                        // Example: Idle, then IncomingCall("A") makes A primary with state
                        // IncomingCall. Later, in ConnectedCall with A, IncomingCall("B") makes B
                        // secondary and switches to TwoCalls.
                        if (current == CallControlState.Idle || m_primaryCall == null)
                        {
                            m_primaryCall = call;
                            SetCallControlState(CallControlState.IncomingCall);
                        }
                        else
                        {
                            m_secondaryCall = call;
                            SetCallControlState(CallControlState.TwoCalls);
                            logger.Debug($"IncomingCall - Two calls. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                        }
                    }
                    catch (Exception exception)
                    {
                        logger.Error($"IncomingCall Exception: {exception.ToString()}");
                        throw exception;
                    }

                    break;
                }

                // A repeat for the ringing call is ignored; a different id is taken as the same
                // ringing call renamed, and no request is sent.
                case CallControlState.IncomingCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug($"IncomingCall - The call '{callId}' is already ringing.");
                            return;
                        }
                        logger.Debug($"IncomingCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                        m_primaryCall.CallId = callId;
                    }
                    break;

                // OutgoingCall and TwoCalls land here, so a third call is never tracked or sent to
                // the SDK.
                default:
                    logger.Debug($"IncomingCall - Unexpected incoming call while in state '{current}'.");
                    break;
            }
        }

        /// <summary>
        /// Change call state to outgoing call.
        /// </summary>
        /// <param name="callId">The call Id.</param>
        /// <param name="callee">The callee Id.</param>
        public void OutgoingCall(string callId, string callee)
        {
            logger.Debug($"OutgoingCall - CallId: {callId}, callee: {callee}");

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            // Same state handling as IncomingCall, but the new call is created as Outgoing and
            // ReqOutgoingCall is used.
            CallControlState current = GetCallControlState();

            switch (current)
            {
                case CallControlState.Idle:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                {
                    try
                    {
                        var call = new EposCall(callId, CallDirection.Outgoing);
                        logger.Debug($"OutgoingCall - Creating Epos Call - EposCallId: {call.EposCallId}");

                        // The callee is sent in the CallerName element, the same element
                        // ReqIncomingCall uses for the caller.
                        SendReqOutgoingCall(call, callee);

                        if (current == CallControlState.Idle || m_primaryCall == null)
                        {
                            m_primaryCall = call;
                            SetCallControlState(CallControlState.OutgoingCall);
                        }
                        else
                        {
                            m_secondaryCall = call;
                            SetCallControlState(CallControlState.TwoCalls);
                            logger.Debug($"OutgoingCall - Two calls. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                        }
                    }
                    catch (Exception exception)
                    {
                        logger.Error($"OutgoingCall Exception: {exception.ToString()}");
                        throw exception;
                    }
                    break;
                }

                case CallControlState.OutgoingCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug($"OutgoingCall - The call '{callId}' is already ringing back.");
                            return;
                        }
                        logger.Debug($"OutgoingCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                        m_primaryCall.CallId = callId;
                    }
                    break;

                default:
                    logger.Debug($"OutgoingCall - Unexpected outgoing call while in state '{current}'.");
                    break;
            }
        }

        /// <summary>
        /// Change call state to connected call.
        /// </summary>
        /// <param name="callId">The call Id.</param>
        public void ConnectedCall(string callId)
        {
            logger.Debug($"ConnectedCall - CallId: {callId}");

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            // Read once; each branch below acts on this snapshot and may send one or two blocking
            // requests.
            CallControlState current = GetCallControlState();

            switch (current)
            {
                // A call connected with no earlier ringing state is reported to the SDK as an
                // outgoing call that is accepted at once, with an empty CallerName, so two
                // acknowledgements must succeed before it becomes primary.
                case CallControlState.Idle:
                {
                    try
                    {
                        var call = new EposCall(callId, CallDirection.Outgoing);
                        logger.Debug($"ConnectedCall - Creating Epos Call - EposCallId: {call.EposCallId}");

                        SendReqOutgoingCall(call, string.Empty);
                        SendReqOutCallAccepted(call);
                        SetCallControlState(CallControlState.ConnectedCall);
                        m_primaryCall = call;
                    }
                    catch (Exception exception)
                    {
                        logger.Error($"OutgoingCall/OutCallAccepted Exception: {exception.ToString()}");
                        throw exception;
                    }
                    break;
                }

                // Answering the ringing primary call: its id is refreshed, and the accept request
                // matching the current state is sent before the state becomes ConnectedCall.
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                {
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug($"ConnectedCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                            m_primaryCall.CallId = callId;
                        }

                        logger.Debug($"ConnectedCall - Answering Epos Call - EposCallId: {m_primaryCall.EposCallId}");

                        // The state, not the call's Direction, picks the accept request here; in
                        // these two states the call was created with the matching direction.
                        if (current == CallControlState.IncomingCall)
                        {
                            try
                            {
                                SendReqInCallAccepted(m_primaryCall);
                            }
                            catch (Exception exception)
                            {
                                logger.Error($"InCallAccepted Exception: {exception.ToString()}");
                                throw exception;
                            }
                        }
                        else
                        {
                            try
                            {
                                SendReqOutCallAccepted(m_primaryCall);
                            }
                            catch (Exception exception)
                            {
                                logger.Error($"OutCallAccepted Exception: {exception.ToString()}");
                                throw exception;
                            }
                        }

                        SetCallControlState(CallControlState.ConnectedCall);
                        return;
                    }
                    break;
                }

                // Resuming the single held call; Held is cleared and the state changes only after
                // the SDK acknowledges.
                case CallControlState.HeldCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug($"ConnectedCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug($"ConnectedCall - Resuming Epos Call - EposCallId: {m_primaryCall.EposCallId}");

                            SendReqHeldCallResumed(m_primaryCall);
                            m_primaryCall.Held = false;
                            SetCallControlState(CallControlState.ConnectedCall);
                        }
                        catch (Exception exception)
                        {
                            logger.Error($"HeldCallResumed Exception: {exception.ToString()}");
                            throw exception;
                        }
                    }
                    break;

                // A repeat for the connected call is ignored; a different id is taken as a rename
                // with no request.
                case CallControlState.ConnectedCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug($"ConnectedCall - The call '{callId}' is already connected.");
                            return;
                        }
                        logger.Debug($"ConnectedCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                        m_primaryCall.CallId = callId;
                    }
                    break;

                // Here the state stays TwoCalls. The named call becomes or stays primary, the
                // other one is put on hold, and the named one is resumed if it was held or
                // answered if it was still ringing.
                case CallControlState.TwoCalls:
                    if (m_primaryCall != null && m_secondaryCall != null)
                    {
                        bool primary = false;
                        if (m_primaryCall.CallId == callId)
                        {
                            primary = true;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            // The call being connected becomes the primary call.
                            var temp           = m_secondaryCall;
                            // Example: primary A connected, secondary B ringing;
                            // ConnectedCall("B") swaps them, holds A, then answers B, because B
                            // was never held, with the accept request for B's direction.
                            m_secondaryCall    = m_primaryCall;
                            m_primaryCall      = temp;
                            primary            = true;
                        }

                        if (primary)
                        {
                            try
                            {
                                // The other call is held first; a call that is already held gets
                                // no second hold request.
                                if (!m_secondaryCall.Held)
                                {
                                    logger.Debug($"ConnectedCall - Holding Epos Call - EposCallId: {m_secondaryCall.EposCallId}");
                                    SendReqCallHeld(m_secondaryCall);
                                    m_secondaryCall.Held = true;
                                }

                                if (m_primaryCall.Held)
                                {
                                    logger.Debug($"ConnectedCall - Resuming Epos Call - EposCallId: {m_primaryCall.EposCallId}");
                                    SendReqHeldCallResumed(m_primaryCall);
                                    m_primaryCall.Held = false;
                                }
                                else
                                {
                                    logger.Debug($"ConnectedCall - Answering Epos Call - EposCallId: {m_primaryCall.EposCallId}");
                                    // A call that is not held in TwoCalls has not been answered
                                    // yet, so its Direction chooses the accept request.
                                    if (m_primaryCall.Direction == CallDirection.Incoming)
                                    {
                                        try
                                        {
                                            SendReqInCallAccepted(m_primaryCall);
                                        }
                                        catch (Exception exception)
                                        {
                                            logger.Error($"InCallAccepted Exception: {exception.ToString()}");
                                            throw exception;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            SendReqOutCallAccepted(m_primaryCall);
                                        }
                                        catch (Exception exception)
                                        {
                                            logger.Error($"OutCallAccepted Exception: {exception.ToString()}");
                                            throw exception;
                                        }
                                    }
                                }
                                logger.Debug($"ConnectedCall - Two calls. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                            }
                            catch (Exception exception)
                            {
                                logger.Error($"HeldCallResumed Exception: {exception.ToString()}");
                                throw exception;
                            }
                        }
                        else
                        {
                            // An id matching neither call changes nothing.
                            logger.Debug($"ConnectedCall - Unexpected connected call with callId '{callId}'. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Change call state to held call.
        /// </summary>
        /// <param name="callId">The call Id.</param>
        public void HeldCall(string callId)
        {
            logger.Debug($"HeldCall - CallId: {callId}");

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            // Read once; a hold never creates a call, and only ConnectedCall changes state here.
            CallControlState current = GetCallControlState();

            switch (current)
            {
                // With no connected call there is nothing to hold, so the request is ignored apart
                // from the log entry.
                case CallControlState.Idle:
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                    logger.Debug($"HeldCall - Unexpected held call while in state '{current}'.");
                    break;

                // Holding the single connected call; the id is refreshed first and the state
                // becomes HeldCall only after the SDK acknowledges.
                case CallControlState.ConnectedCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug($"HeldCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug($"HeldCall - Holding Epos Call - EposCallId: {m_primaryCall.EposCallId}");

                            SendReqCallHeld(m_primaryCall);
                            m_primaryCall.Held = true;
                            SetCallControlState(CallControlState.HeldCall);
                        }
                        catch (Exception exception)
                        {
                            logger.Error($"CallHeld Exception: {exception.ToString()}");
                            throw exception;
                        }
                    }
                    break;

                // A repeat for the held call is ignored; a different id is taken as a rename with
                // no request.
                case CallControlState.HeldCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug($"HeldCall - The call '{callId}' is already held.");
                            return;
                        }
                        logger.Debug($"HeldCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                        m_primaryCall.CallId = callId;
                    }
                    break;

                // In TwoCalls the named call is held wherever it sits; the primary/secondary roles
                // and the TwoCalls state do not change.
                case CallControlState.TwoCalls:
                    if (m_primaryCall != null && m_secondaryCall != null)
                    {
                        EposCall call = null;
                        if (m_primaryCall.CallId == callId)
                        {
                            call = m_primaryCall;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            call = m_secondaryCall;
                        }

                        if (call != null)
                        {
                            try
                            {
                                if (!call.Held)
                                {
                                    logger.Debug($"HeldCall - Holding Epos Call - EposCallId: {call.EposCallId}");

                                    SendReqCallHeld(call);
                                    call.Held = true;
                                }

                                logger.Debug($"HeldCall - Two calls. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                            }
                            catch (Exception exception)
                            {
                                logger.Error($"CallHeld Exception: {exception.ToString()}");
                                throw exception;
                            }
                        }
                        else
                        {
                            logger.Debug($"HeldCall - Unexpected held call with callId '{callId}'. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Change call state to ended/idle.
        /// </summary>
        /// <param name="callId">The call Id.</param>
        public void EndedCall(string callId)
        {
            logger.Debug($"EndedCall - CallId: {callId}");

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            // Read once; ending never sends a request from Idle.
            CallControlState current = GetCallControlState();

            switch (current)
            {
                case CallControlState.Idle:
                    logger.Debug($"EndedCall - Unexpected ended call while in state '{current}'.");
                    break;

                // With a single call, the ended call is the primary whatever id is given; its id
                // is overwritten first so logs show the host's id.
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug($"EndedCall - CallId changed from '{m_primaryCall.CallId}' to '{callId}'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug($"EndedCall - Ending Epos Call - EposCallId: {m_primaryCall.EposCallId}");

                            // May return without writing anything when the SDK itself ended this
                            // call; either way the primary is dropped and the state becomes Idle.
                            SendReqCallEnded(m_primaryCall);
                            m_primaryCall = null;
                            SetCallControlState(CallControlState.Idle);
                        }
                        catch (Exception exception)
                        {
                            logger.Error($"CallEnded Exception: {exception.ToString()}");
                            throw exception;
                        }
                    }
                    break;

                // The call references are rearranged before the end request is sent, so the
                // remaining call is always primary afterwards.
                case CallControlState.TwoCalls:
                    if (m_primaryCall != null && m_secondaryCall != null)
                    {
                        EposCall call = null;
                        // Ending the primary promotes the secondary; ending the secondary just
                        // drops it.
                        if (m_primaryCall.CallId == callId)
                        {
                            call            = m_primaryCall;
                            m_primaryCall   = m_secondaryCall;
                            m_secondaryCall = null;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            call            = m_secondaryCall;
                            m_secondaryCall = null;
                        }

                        if (call != null)
                        {
                            try
                            {
                                logger.Debug($"EndedCall - Ending Epos Call - EposCallId: {call.EposCallId}");

                                // The remaining call's Held flag then picks the single-call state.
                                // Example: A held and B connected; EndedCall("B") leaves A primary
                                // and sets HeldCall.
                                SendReqCallEnded(call);

                                if (m_primaryCall.Held)
                                {
                                    SetCallControlState(CallControlState.HeldCall);
                                    logger.Debug($"EndedCall - Held call: {m_primaryCall.CallId}");
                                }
                                else
                                {
                                    SetCallControlState(CallControlState.ConnectedCall);
                                    logger.Debug($"EndedCall - Connected call: {m_primaryCall.CallId}");
                                }
                            }
                            catch (Exception exception)
                            {
                                logger.Error($"CallEnded Exception: {exception.ToString()}");
                                throw exception;
                            }
                        }
                        else
                        {
                            logger.Debug($"EndedCall - Unexpected ended call with callId '{callId}'. Primary: {m_primaryCall.CallId}, secondary: {m_secondaryCall.CallId}");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fires the event specified is not null.
        /// </summary>
        /// <param name="controllerDeviceEventArgs">Arguments.</param>
        private void FireControllerDeviceEvent(ControllerDeviceEventArgs controllerDeviceEventArgs)
        {
            // Handler exceptions are logged and swallowed, because this runs on the read-callback
            // thread, where an escaping exception would abort event processing.
            if (OnControllerDeviceEvent != null)
            {
                try
                {
                    OnControllerDeviceEvent.Invoke(controllerDeviceEventArgs);
                }
                catch (Exception exception)
                {
                    logger.Error($"OnControllerDeviceEvent failure: {exception.ToString()}");
                }
            }
        }

        /// <summary>
        /// Fires the event specified is not null.
        /// </summary>
        /// <param name="controllerCallEventArgs">Arguments.</param>
        private void FireControllerCallEvent(ControllerCallEventArgs controllerCallEventArgs)
        {
            // Same handling as FireControllerDeviceEvent, for call events raised from
            // ProcessDseaEvent.
            if (OnControllerCallEvent != null)
            {
                try
                {
                    OnControllerCallEvent.Invoke(controllerCallEventArgs);
                }
                catch (Exception exception)
                {
                    logger.Error($"OnControllerCallEvent failure: {exception.ToString()}");
                }
            }
        }

        /// <summary>
        /// Resets call state.
        /// </summary>
        private void ResetCallControlState()
        {
            // Forgets both calls locally; nothing is sent to the SDK.
            m_primaryCall = null;
            m_secondaryCall = null;
            SetCallControlState(CallControlState.Idle);
        }

        /// <summary>
        /// Gets the call control state.
        /// </summary>
        /// <returns>Call control state.</returns>
        private CallControlState GetCallControlState()
        {
            var callControlState = CallControlState.Idle;

            lock (m_callControlLock)
            {
                callControlState = m_callControlState;
            }

            return callControlState;
        }

        /// <summary>
        /// Sets the call control state.
        /// </summary>
        /// <param name="callControlState">Call control state.</param>
        private void SetCallControlState(CallControlState callControlState)
        {
            lock (m_callControlLock)
            {
                // Writes and logs only on a real change, so repeated settings of the same state
                // leave no log noise.
                if (m_callControlState != callControlState)
                {
                    logger.Debug($"Switching CallControlState from '{m_callControlState}' to '{callControlState}'.");

                    m_callControlState = callControlState;
                }
            }
        }

        /// <summary>
        /// Internal connect to the DSEA SDK process.
        /// </summary>
        private void InternalConnect()
        {
            // Runs on a task from Connect, and also directly on the read-callback thread when
            // AsyncRead reconnects. Every failure returns early after a log entry, with no retry.
            logger.Debug("InternalConnect");

            // Check if the DSEA SDK process is running
            Process[] dseaProcesses = Process.GetProcessesByName("DSEASDK");
            // No process by that name means no attempt at all; Connect gives the caller no error.
            if (dseaProcesses.Length == 0)
            {
                logger.Debug("InternalConnect end - The DSEA SDK process is not running.");
                return;
            }
            logger.Debug("The DSEA SDK process is running.");

            // Connect to the DSEA SDK process
            bool isConnected = false;
            IAsyncResult asyncResult = null;
            try
            {
                // Get the DSEA SDK port
                int iDseaPort = GetDseaPort();

                // GetDseaPort returns 0 on any failure, so zero or less means the config gave no
                // usable port.
                if (iDseaPort > 0)
                {
                    logger.Debug($"Will connect to the DSEA SDK process at port: {iDseaPort.ToString()}");

                    m_tcpClient = new TcpClient();
                    // BeginConnect with a bounded wait gives the connect a TIMEOUT limit; a
                    // refused connection completes early and EndConnect throws a SocketException,
                    // caught below.
                    asyncResult = m_tcpClient.BeginConnect("127.0.0.1", iDseaPort, null, null);
                    if (asyncResult.AsyncWaitHandle.WaitOne(TIMEOUT, false))
                    {
                        m_tcpClient.EndConnect(asyncResult);
                        isConnected = true;
                    }
                    else
                    {
                        // On timeout the client is closed, which abandons the pending connect.
                        m_tcpClient.Close();
                    }
                }
                else
                {
                    logger.Debug("Failed to get the DSEA SDK port.");
                }
            }
            catch (SocketException socketException)
            {
                logger.Error($"Socket exception: {socketException.ToString()}");
                m_tcpClient?.Close();
            }
            finally
            {
                // Releases the async result's wait handle whether the connect succeeded, timed out
                // or threw.
                if (asyncResult != null)
                {
                    asyncResult.AsyncWaitHandle.Close();
                }
            }

            if (!isConnected)
            {
                logger.Debug("InternalConnect end - Failed to connect to the DSEA SDK.");
                return;
            }

            var stream = m_tcpClient.GetStream();

            // Begin listening for events, with nothing left from an earlier connection
            m_sbReceived.Clear();
            // Clearing the text buffer and resetting the decoder keeps leftovers from an earlier
            // connection, such as a half event or half character, from corrupting the first
            // events.
            m_utf8Decoder.Reset();
            // The read loop must run before waiting below, since EvtSocketConnected is only seen
            // through AsyncRead and ProcessDseaEvent.
            stream.BeginRead(m_tcpBuffer, 0, BUFFER_SIZE, AsyncRead, stream);

            // Wait for the 'EvtSocketConnected' from the DSEA SDK
            if (m_socketConnectedEvent.WaitOne(TIMEOUT, false))
            {
                // The event handler has set m_bConnected from the return code; until it is true,
                // SendXmlRequest refuses to write, so nothing else can be sent.
                if (!m_bConnected)
                {
                    logger.Debug($"InternalConnect end - The DSEA SDK did not accept the connection. Return code: {m_sLastReturnCode}");
                    return;
                }
            }
            else
            {
                logger.Debug($"InternalConnect end - Did not receive the 'EvtSocketConnected' from the DSEA SDK.");
                return;
            }

            // Send a ReqEstablishConnection
            try
            {
                // Order matters: the establish step stores m_sSFID, and SendXmlRequest adds that
                // SFID to every later request, including the login below.
                SendReqEstablishConnection();
            }
            catch (Exception exception)
            {
                logger.Debug($"InternalConnect end - Not possible to establish a connection: {exception.ToString()}");
                return;
            }

            // Send a SFLoggedIn
            try
            {
                // A failure here returns with the socket still open and m_bConnected still true.
                SendReqSFLoggedIn();
            }
            catch (Exception exception)
            {
                logger.Debug($"InternalConnect end - Not possible to log in: {exception.ToString()}");
                return;
            }

            logger.Debug("InternalConnect end");
        }

        /// <summary>
        /// Internal disconnect from the DSEA SDK process.
        /// </summary>
        private void InternalDisconnect()
        {
            logger.Debug("InternalDisconnect");

            // Only a live socket gets the goodbye requests and is closed; the flags below are
            // cleared in every case.
            if (m_tcpClient != null && m_tcpClient.Connected)
            {
                // Sent while m_bConnected and m_sSFID are still set, because SendXmlRequest needs
                // both; neither request waits for its acknowledgement.
                if (m_bLoggedIn)
                {
                    SendReqSFLoggedOut();
                    SendReqTerminateConnection();
                }

                // Closing the stream and client ends the pending BeginRead; with m_tcpClient null,
                // AsyncRead returns without reading or reconnecting.
                var stream = m_tcpClient.GetStream();
                stream.Close();
                m_tcpClient.Close();
                m_tcpClient = null;
            }

            // Cleared last, after the goodbye requests have been written.
            m_bConnected = false;
            m_bLoggedIn  = false;
            m_sSFID      = null;

            logger.Debug("InternalDisconnect end");
        }

        /// <summary>
        /// Gets the DSEA SDK port.
        /// </summary>
        /// <returns>DSEA SDK port.</returns>
        private int GetDseaPort()
        {
            int iDseaPort = 0;

            try
            {
                // If ProgramData is unset, the concatenation still yields a path that begins with
                // CONFIG_FILEPATH.
                string sFile = Environment.GetEnvironmentVariable("ProgramData") + CONFIG_FILEPATH;
                if (File.Exists(sFile))
                {
                    using (var xmlTextReader = new XmlTextReader(sFile))
                    {
                        // With no resolver, the reader does not fetch any external DTD or entity
                        // the file might name.
                        xmlTextReader.XmlResolver = null;

                        while (xmlTextReader.Read())
                        {
                            if (xmlTextReader.NodeType == XmlNodeType.Element && xmlTextReader.Name == "PortNumber")
                            {
                                // Only the first PortNumber element counts; non-numeric content
                                // throws, and the catch leaves the result at 0.
                                iDseaPort = xmlTextReader.ReadElementContentAsInt();
                                break;
                            }
                        }

                        xmlTextReader.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Warn("Failed to get DSEA SDK port from file: " + exception.ToString());
            }

            return iDseaPort;
        }

        /// <summary>
        /// Async read socket callback.
        /// </summary>
        /// <param name="asyncResult">The result of the asynchronous read;</param>
        private void AsyncRead(IAsyncResult asyncResult)
        {
            try
            {
                // Stops the loop once InternalDisconnect has nulled or closed the client, so a
                // read that was pending then is not ended and no new read is issued.
                if (m_tcpClient == null || !m_tcpClient.Connected)
                {
                    return;
                }

                var stream = (NetworkStream)asyncResult.AsyncState;

                // Zero bytes means the peer closed the socket; raising an IOException sends this
                // through the reconnect path below.
                int cbRecvd = stream.EndRead(asyncResult);
                if (cbRecvd == 0)
                {
                    throw new IOException("The DSEA SDK closed the connection.");
                }

                // A read may end inside a character or an event: the rest comes with the next read
                char[] chars = new char[m_utf8Decoder.GetCharCount(m_tcpBuffer, 0, cbRecvd)];
                // GetCharCount sizes the array including bytes held back from the last read;
                // GetChars then emits only complete characters and keeps an unfinished trailing
                // sequence for the next read.
                m_utf8Decoder.GetChars(m_tcpBuffer, 0, cbRecvd, chars, 0);
                m_sbReceived.Append(chars);
                // Complete events are taken out now, and the buffer bytes have already been
                // decoded, so the next BeginRead can safely reuse m_tcpBuffer.
                List<string> dseaEvents = TakeDseaEvents();

                // The next read starts before events are processed. An event handler that sends a
                // request blocks this thread on an acknowledgement, and that acknowledgement can
                // only arrive through the next read's callback.
                if (m_tcpClient.Connected && stream.CanRead)
                {
                    stream.BeginRead(m_tcpBuffer, 0, BUFFER_SIZE, AsyncRead, stream);
                }

                // Events are handled one by one in arrival order; ProcessDseaEvent catches its own
                // exceptions, so one bad event does not stop the rest.
                foreach (string dseaEvent in dseaEvents)
                {
                    ProcessDseaEvent(dseaEvent);
                }
            }
            catch (IOException)
            {
                // A closed or failed socket is handled by a full disconnect followed by a
                // synchronous reconnect on this callback thread, unless Dispose has already run.
                if (!m_bDisposed)
                {
                    logger.Debug("AsyncRead - Got an IOException, restarting the connection with the DSEA SDK.");
                    try
                    {
                        InternalDisconnect();
                    }
                    catch (Exception exception)
                    {
                        logger.Debug($"AsyncRead - Failed to disconnect: {exception.ToString()}");
                    }

                    try
                    {
                        InternalConnect();
                    }
                    catch (Exception exception)
                    {
                        logger.Debug($"AsyncRead - Failed to connect: {exception.ToString()}");
                    }
                }
            }
            catch (Exception exception)
            {
                // Other failures, such as EndRead on a stream closed by InternalDisconnect, are
                // only logged; when they happen before the re-arm, reading stops for this
                // connection.
                if (!m_bDisposed)
                {
                    logger.Debug($"AsyncRead - Error reading from the DSEA SDK: {exception.ToString()}");
                }
            }
        }

        /// <summary>
        /// Takes the complete events from the start of the received text. An event is the root
        /// element of an XML document; an incomplete last one stays for the next read.
        /// </summary>
        /// <returns>The complete events, in the order they were received.</returns>
        private List<string> TakeDseaEvents()
        {
            // Example: with text "<?xml version=\"1.0\"?><EvtA><X>1</X></EvtA><EvtB/><Ev", the
            // loop skips the declaration, returns "<EvtA><X>1</X></EvtA>" and "<EvtB/>", then
            // stops at "<Ev" and keeps only that tail.
            var dseaEvents = new List<string>();
            string received = m_sbReceived.ToString();
            int indexTo = 0;
            while (true)
            {
                // The root element starts at the first '<' that does not open a declaration
                int indexFrom = received.IndexOf('<', indexTo);
                // Each '<' followed by '?' opens a declaration or processing instruction and is
                // passed over; if nothing follows, indexFrom becomes -1 and the text stays
                // buffered.
                while (indexFrom >= 0 && indexFrom + 1 < received.Length && received[indexFrom + 1] == '?')
                {
                    indexFrom = received.IndexOf('<', indexFrom + 1);
                }
                // The tag name ends at whitespace, '/' or '>'; without one of these, or without
                // the closing '>', the start tag is incomplete and the loop waits for more data.
                int indexNameEnd = (indexFrom >= 0) ? received.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '/', '>' }, indexFrom + 1) : -1;
                int indexStartTagEnd = (indexNameEnd >= 0) ? received.IndexOf('>', indexNameEnd) : -1;
                if (indexStartTagEnd < 0)
                {
                    break;
                }

                int indexEventEnd = indexStartTagEnd + 1;
                // A start tag ending in "/>" is a whole event by itself; otherwise the event runs
                // up to the first matching end tag found after the start tag.
                if (received[indexStartTagEnd - 1] != '/')
                {
                    string endTag = "</" + received.Substring(indexFrom + 1, indexNameEnd - indexFrom - 1) + ">";
                    // Ordinal search for the literal end tag, for example "</EvtA>"; if it has not
                    // arrived yet, the partial event stays buffered.
                    indexEventEnd = received.IndexOf(endTag, indexStartTagEnd, StringComparison.Ordinal);
                    if (indexEventEnd < 0)
                    {
                        break;
                    }
                    indexEventEnd += endTag.Length;
                }

                dseaEvents.Add(received.Substring(indexFrom, indexEventEnd - indexFrom));
                indexTo = indexEventEnd;
            }
            // Removes everything up to the end of the last complete event, including skipped
            // declarations; zero removes nothing.
            m_sbReceived.Remove(0, indexTo);

            return dseaEvents;
        }

        /// <summary>
        /// Processes (takes appropriate action on) DSEA SDK events.
        /// </summary>
        /// <param name="dseaEvent">DSEA SDK event.</param>
        private void ProcessDseaEvent(string dseaEvent)
        {
            logger.Debug("ProcessDseaEvent");
            try
            {
                // Parse XML and extract event name and parameters if there are any
                string eventName = string.Empty;
                var eventParms = new Dictionary<string, string>();
                // Events are expected to be flat: the root name is the event name, and each child
                // element's text becomes a parameter.
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(dseaEvent)))
                {
                    xmlReader.MoveToContent();
                    eventName = xmlReader.Name;
                    // Moves past the root start tag; for a self-closing root this reaches EOF and
                    // the event has no parameters.
                    xmlReader.Read();

                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            // Extract next parameter name and value
                            string parmName = xmlReader.Name;
                            // Reading the content also moves past the end tag, which is why the
                            // else branch advances only over non-element nodes. A child with
                            // nested elements makes this throw an XmlException, caught below.
                            string parmValue = xmlReader.ReadElementContentAsString();
                            // A repeated child name makes Add throw; the general catch then logs
                            // it and drops the whole event.
                            eventParms.Add(parmName, parmValue);
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }
                }
                // Builds a log line such as "<AckX> with parameters: <ReturnCode=0>" from the
                // parsed parameters; the trailing comma is cut off.
                var stringBuilder = new StringBuilder();
                stringBuilder.Append('<');
                stringBuilder.Append(eventName);
                stringBuilder.Append('>');
                if (eventParms.Count > 0)
                {
                    stringBuilder.Append(" with parameters:");
                    foreach (var parm in eventParms)
                    {
                        stringBuilder.Append(" <");
                        stringBuilder.Append(parm.Key);
                        stringBuilder.Append('=');
                        stringBuilder.Append(parm.Value);
                        stringBuilder.Append(">,");
                    }
                    stringBuilder.Remove(stringBuilder.Length - 1, 1);
                }
                logger.Debug("Processing event: " + stringBuilder.ToString());

                // Every event replaces the last return code, even ones without a ReturnCode, which
                // leave it empty.
                string returnCode = eventParms.ContainsKey("ReturnCode")? eventParms["ReturnCode"] : string.Empty;
                m_sLastReturnCode = returnCode;

                switch (eventName)
                {
                    // The event is signalled whether or not login succeeded; SendReqSFLoggedIn
                    // then reads m_bLoggedIn to tell the two apart.
                    case "AckSFLoggedIn":
                        if (returnCode == SUCCESS)
                        {
                            m_bLoggedIn = true;
                        }
                        m_sfLoggedInEvent.Set();
                        break;

                    case "AckSFLoggedOut":
                        if (returnCode == SUCCESS)
                        {
                            m_bLoggedIn = false;
                        }
                        break;

                    // The SFID is stored only on success, and a success without an SFID parameter
                    // throws here; the waiter treats an empty SFID as failure.
                    case "AckEstablishConnection":
                        if (returnCode == SUCCESS)
                        {
                            m_sSFID = eventParms["SFID"];
                        }
                        m_establishConnectionEvent.Set();
                        break;

                    // Clears the connection flag and SFID without closing the socket, so
                    // SendXmlRequest writes nothing more afterwards.
                    case "AckTerminateConnection":
                        m_bConnected = false;
                        m_sSFID = null;
                        break;

                    // Plain acknowledgements only wake their waiter, which then checks
                    // m_sLastReturnCode.
                    case "AckActiveDeviceChanged":
                        m_activeDeviceChangedEvent.Set();
                        break;

                    case "AckIncomingCall":
                        m_incomingCallEvent.Set();
                        break;

                    case "AckInCallAccepted":
                        m_inCallAcceptedEvent.Set();
                        break;

                    case "AckInCallRejected":
                        m_inCallRejectedEvent.Set();
                        break;

                    case "AckOutgoingCall":
                        m_outgoingCallEvent.Set();
                        break;

                    case "AckOutCallAccepted":
                        m_outCallAcceptedEvent.Set();
                        break;

                    case "AckOutCallRejected":
                        m_outCallRejectedEvent.Set();
                        break;

                    case "AckCallHeld":
                        m_callHeldEvent.Set();
                        break;

                    case "AckHeldCallResumed":
                        m_heldCallResumedEvent.Set();
                        break;

                    case "AckCallEnded":
                        m_callEndedEvent.Set();
                        break;

                    case "AckMuteHeadset":
                        m_muteHeadsetEvent.Set();
                        break;

                    case "AckUnmuteHeadset":
                        m_unmuteHeadsetEvent.Set();
                        break;

                    // Must come before any request can be written, because this sets m_bConnected;
                    // InternalConnect waits for it.
                    case "EvtSocketConnected":
                        m_bConnected = (returnCode == SUCCESS);
                        m_socketConnectedEvent.Set();
                        break;

                    case "EvtHeadsetConnected":
                        {
                            var deviceName = eventParms["HeadsetName"];
                            var devicePath = eventParms["HeadsetPath"];
                            logger.Debug($"Headset connected: {deviceName}");

                            lock (m_devices)
                            {
                                // The first path reported for a name is kept, but DeviceConnected
                                // is raised on every report, repeats included.
                                if (!m_devices.ContainsKey(deviceName))
                                {
                                    m_devices.Add(deviceName, new EposDevice(deviceName, devicePath));
                                }
                            }

                            FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, deviceName, DeviceEventType.DeviceConnected));
                        }
                        break;

                    // DeviceDisconnected is raised even when the name was not listed;
                    // m_currentDevice is not changed here.
                    case "EvtHeadsetDisconnected":
                        {
                            var deviceName = eventParms["HeadsetName"];
                            logger.Debug($"Headset disconnected: {deviceName}");

                            lock (m_devices)
                            {
                                if (m_devices.ContainsKey(deviceName))
                                {
                                    m_devices.Remove(deviceName);
                                }
                            }

                            FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, deviceName, DeviceEventType.DeviceDisconnected));
                        }
                        break;

                    // Call events from the SDK only notify the host and do not change the tracked
                    // call state. Each one is gated on a matching state, and an SDK CallID that
                    // maps to no tracked call is ignored.
                    case "EvtInCallAccepted":
                        if ((m_currentDevice != null) && (GetCallControlState() == CallControlState.IncomingCall))
                        {
                            var eposCallId = eventParms["CallID"];
                            logger.Debug($"DSEA Call was answered - EposCallId: {eposCallId}");
                            var call = GetEposCall(eposCallId);
                            if (call != null)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.DeviceName, CallEventType.CallAccepted, call.CallId));
                            }
                        }
                        break;

                    case "EvtInCallRejected":
                        if ((m_currentDevice != null) && (GetCallControlState() == CallControlState.IncomingCall))
                        {
                            var eposCallId = eventParms["CallID"];
                            logger.Debug($"DSEA Call was rejected - EposCallId: {eposCallId}");
                            // Recorded before the lookup, so a later EndedCall for this call skips
                            // ReqCallEnded even if no event was raised.
                            m_sLastEndedEposCallId = eposCallId;
                            var call = GetEposCall(eposCallId);
                            if (call != null)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.DeviceName, CallEventType.CallRejected, call.CallId));
                            }
                        }
                        break;

                    // Accepted only while a call is connected or two calls exist;
                    // GetCallControlState is read separately for each comparison.
                    case "EvtCallOnHold":
                        if ((m_currentDevice != null) &&
                            ((GetCallControlState() == CallControlState.ConnectedCall) ||
                             (GetCallControlState() == CallControlState.TwoCalls)))
                        {
                            var eposCallId = eventParms["CallID"];
                            logger.Debug($"DSEA Call was held - EposCallId: {eposCallId}");
                            var call = GetEposCall(eposCallId);
                            if (call != null)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.DeviceName, CallEventType.CallHeld, call.CallId));
                            }
                        }
                        break;

                    // Accepted only while a call is held or two calls exist, and reported to the
                    // host as CallRetrieved.
                    case "EvtHeldCallResumed":
                        if ((m_currentDevice != null) &&
                            ((GetCallControlState() == CallControlState.HeldCall) ||
                             (GetCallControlState() == CallControlState.TwoCalls)))
                        {
                            var eposCallId = eventParms["CallID"];
                            logger.Debug($"DSEA Call was resumed - EposCallId: {eposCallId}");
                            var call = GetEposCall(eposCallId);
                            if (call != null)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.DeviceName, CallEventType.CallRetrieved, call.CallId));
                            }
                        }
                        break;

                    // Accepted in any non-idle state; the id is recorded so the following
                    // EndedCall does not send ReqCallEnded back to the SDK.
                    case "EvtCallEnded":
                        if ((m_currentDevice != null) && (GetCallControlState() != CallControlState.Idle))
                        {
                            var eposCallId = eventParms["CallID"];
                            logger.Debug($"DSEA Call was terminated - EposCallId: {eposCallId}");
                            m_sLastEndedEposCallId = eposCallId;
                            var call = GetEposCall(eposCallId);
                            if (call != null)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.DeviceName, CallEventType.CallEnded, call.CallId));
                            }
                        }
                        break;

                    // Acts only when the event names this client's SFID, and raises DeviceMuted
                    // only when the flag actually changes and a device is active.
                    case "EvtMuteSoftphone":
                        if (eventParms["SFID"] == m_sSFID)
                        {
                            logger.Debug("Received a Mute event from the DSEA SDK.");
                            if ((m_currentDevice != null) && (!m_bMuted))
                            {
                                m_bMuted = true;
                                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_currentDevice.DeviceName, DeviceEventType.DeviceMuted));
                            }
                        }
                        break;

                    case "EvtUnmuteSoftphone":
                        if (eventParms["SFID"] == m_sSFID)
                        {
                            logger.Debug("Received an Unmute event from the DSEA SDK.");
                            if ((m_currentDevice != null) && (m_bMuted))
                            {
                                m_bMuted = false;
                                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_currentDevice.DeviceName, DeviceEventType.DeviceUnmuted));
                            }
                        }
                        break;

                    // Answered with the current m_bMuted, echoing IDForResponse and sending no
                    // ReqID.
                    case "EvtGetSFMuteStatus":
                        logger.Debug("Received an 'EvtGetSFMuteStatus' from the DSEA SDK. Sending our mute status.");
                        SendRespSFMuteStatus(eventParms["IDForResponse"]);
                        break;

                    // Answered with a fixed ReturnCode for the reported headset path, echoing
                    // IDForResponse and sending no ReqID.
                    case "EvtOffHook":
                        logger.Debug("Received an 'EvtOffHook' from the DSEA SDK. Sending a 'RespOffHook'.");
                        SendRespOffHook(eventParms["IDForResponse"], eventParms["HeadsetPath"]);
                        break;

                    case "EvtListenerClosed":
                        logger.Debug("The connection to the DSEA SDK has been closed.");
                        break;

                    // Unrecognised events are only logged; their return code has still replaced
                    // m_sLastReturnCode.
                    default:
                        logger.Debug("Unknown event: " + eventName);
                        break;
                }
            }
            catch (XmlException xmlException)
            {
                logger.Error("Error parsing XML event: " + xmlException.ToString());
            }
            catch (Exception exception)
            {
                logger.Error("Error processing XML event: " + exception.ToString());
            }

            logger.Debug("ProcessDseaEvent end");
        }

        /// <summary>
        /// Sends an XML 'ReqEstablishConnection' request.
        /// </summary>
        private void SendReqEstablishConnection()
        {
            // On a fresh connection m_sSFID is null, so this request goes out without an SFID
            // element; the SDK's reply provides one.
            var elements = new List<Element>();
            elements.Add(new Element("SFName", m_sClientName));
            elements.Add(new Element("SFIconImage", ""));
            elements.Add(new Element("RedialSupport", "No"));
            elements.Add(new Element("OffHookSupport", "No"));
            elements.Add(new Element("MuteSupport", "Yes"));
            elements.Add(new Element("HoldSupport", "Yes"));
            SendXmlRequest("ReqEstablishConnection", elements);

            // Wait for the 'AckEstablishConnection' from the DSEA SDK
            if (m_establishConnectionEvent.WaitOne(TIMEOUT, false))
            {
                // Success is judged by a stored SFID rather than by the return code;
                // AckEstablishConnection stores the SFID only when its ReturnCode is SUCCESS.
                if (!string.IsNullOrEmpty(m_sSFID))
                {
                    logger.Debug($"EstablishConnection request successfully processed. SFID: {m_sSFID}");
                }
                else
                {
                    throw new Exception($"EstablishConnection request failed. Return code: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the EstablishConnection acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqTerminateConnection' request.
        /// </summary>
        private void SendReqTerminateConnection()
        {
            // Fire-and-forget: AckTerminateConnection is handled when it arrives, but nothing
            // waits for it.
            SendXmlRequest("ReqTerminateConnection");
        }

        /// <summary>
        /// Sends an XML 'ReqSFLoggedIn' request.
        /// </summary>
        private void SendReqSFLoggedIn()
        {
            // Sent after the establish step, so the request carries the SFID.
            SendXmlRequest("ReqSFLoggedIn");

            // Wait for the 'AckSFLoggedIn' from the DSEA SDK
            if (m_sfLoggedInEvent.WaitOne(TIMEOUT, false))
            {
                // m_bLoggedIn was set by the ack handler only on success, so a signalled but
                // unsuccessful ack lands in the exception.
                if (m_bLoggedIn)
                {
                    logger.Debug("Softphone successfully logged in.");
                }
                else
                {
                    throw new Exception($"SFLoggedIn request failed. Return code: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the SFLoggedIn acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqSFLoggedOut' request.
        /// </summary>
        private void SendReqSFLoggedOut()
        {
            SendXmlRequest("ReqSFLoggedOut");
        }

        /// <summary>
        /// Sends an XML 'ReqActiveDeviceChanged' request.
        /// </summary>
        /// <param name="headsetPath">Headset device path.</param>
        private void SendReqActiveDeviceChanged(string headsetPath)
        {
            var elements = new List<Element>();
            // Carries the fixed HSSTATUS value "1" and the active device's path.
            elements.Add(new Element("HSSTATUS", "1"));
            elements.Add(new Element("HeadsetPath", headsetPath));
            SendXmlRequest("ReqActiveDeviceChanged", elements);

            // Wait for the 'AckActiveDeviceChanged' from the DSEA SDK
            if (m_activeDeviceChangedEvent.WaitOne(TIMEOUT, false))
            {
                // A signalled wait still fails unless the return code is SUCCESS; a missed ack
                // throws after TIMEOUT.
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("ActiveDeviceChanged request successfully processed.");
                }
                else
                {
                    throw new Exception($"ActiveDeviceChanged request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the ActiveDeviceChanged acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqIncomingCall' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        /// <param name="remote">Remote id.</param>
        private void SendReqIncomingCall(EposCall eposCall, string remote)
        {
            // The SDK identifies the call only by EposCallId; the host's call id is never sent.
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            elements.Add(new Element("CallerName", remote));
            SendXmlRequest("ReqIncomingCall", elements);

            // Wait for the 'AckIncomingCall' from the DSEA SDK
            if (m_incomingCallEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("IncomingCall request successfully processed.");
                }
                else
                {
                    throw new Exception($"IncomingCall request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the IncomingCall acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqInCallAccepted' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqInCallAccepted(EposCall eposCall)
        {
            // Same wait-then-check pattern as the other call requests, keyed by the call's
            // EposCallId.
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqInCallAccepted", elements);

            // Wait for the 'AckInCallAccepted' from the DSEA SDK
            if (m_inCallAcceptedEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("InCallAccepted request successfully processed.");
                }
                else
                {
                    throw new Exception($"InCallAccepted request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the InCallAccepted acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqInCallRejected' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqInCallRejected(EposCall eposCall)
        {
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqInCallRejected", elements);

            // Wait for the 'AckInCallRejected' from the DSEA SDK
            if (m_inCallRejectedEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("InCallRejected request successfully processed.");
                }
                else
                {
                    throw new Exception($"InCallRejected request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the InCallRejected acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqOutgoingCall' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        /// <param name="remote">Remote id.</param>
        private void SendReqOutgoingCall(EposCall eposCall, string remote)
        {
            // Shares the CallerName element with ReqIncomingCall; ConnectedCall passes an empty
            // name when there was no ringing phase.
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            elements.Add(new Element("CallerName", remote));
            SendXmlRequest("ReqOutgoingCall", elements);

            // Wait for the 'AckOutgoingCall' from the DSEA SDK
            if (m_outgoingCallEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("OutgoingCall request successfully processed.");
                }
                else
                {
                    throw new Exception($"OutgoingCall request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the OutgoingCall acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqOutCallAccepted' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqOutCallAccepted(EposCall eposCall)
        {
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqOutCallAccepted", elements);

            // Wait for the 'AckOutCallAccepted' from the DSEA SDK
            if (m_outCallAcceptedEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("OutCallAccepted request successfully processed.");
                }
                else
                {
                    throw new Exception($"OutCallAccepted request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the OutCallAccepted acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqOutCallRejected' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqOutCallRejected(EposCall eposCall)
        {
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqOutCallRejected", elements);

            // Wait for the 'AckOutCallRejected' from the DSEA SDK
            if (m_outCallRejectedEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("OutCallRejected request successfully processed.");
                }
                else
                {
                    throw new Exception($"OutCallRejected request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the OutCallRejected acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqCallHeld' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqCallHeld(EposCall eposCall)
        {
            // Only sends the request and checks the ack; the callers set Held and change state
            // afterwards.
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqCallHeld", elements);

            // Wait for the 'AckCallHeld' from the DSEA SDK
            if (m_callHeldEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("CallHeld request successfully processed.");
                }
                else
                {
                    throw new Exception($"CallHeld request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the CallHeld acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqHeldCallResumed' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqHeldCallResumed(EposCall eposCall)
        {
            // Only sends the request and checks the ack; the callers clear Held and change state
            // afterwards.
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqHeldCallResumed", elements);

            // Wait for the 'AckHeldCallResumed' from the DSEA SDK
            if (m_heldCallResumedEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("HeldCallResumed request successfully processed.");
                }
                else
                {
                    throw new Exception($"HeldCallResumed request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the HeldCallResumed acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqCallEnded' request.
        /// </summary>
        /// <param name="eposCall">Epos call object.</param>
        private void SendReqCallEnded(EposCall eposCall)
        {
            // No request is needed when the DSEA SDK itself ended the call
            if (m_sLastEndedEposCallId == eposCall.EposCallId)
            {
                logger.Debug("CallEnded request not needed.");
                return;
            }

            // Only the latest SDK-ended id is remembered, so this skip applies to that one call
            // and to no earlier ones.
            var elements = new List<Element>();
            elements.Add(new Element("CallID", eposCall.EposCallId));
            SendXmlRequest("ReqCallEnded", elements);

            // Wait for the 'AckCallEnded' from the DSEA SDK
            if (m_callEndedEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("CallEnded request successfully processed.");
                }
                else
                {
                    throw new Exception($"CallEnded request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the CallEnded acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqMuteHeadset' request.
        /// </summary>
        private void SendReqMuteHeadset()
        {
            // Carries no elements, only SFID and ReqID; the call waits for AckMuteHeadset like
            // every other request.
            SendXmlRequest("ReqMuteHeadset");

            // Wait for the 'AckMuteHeadset' from the DSEA SDK
            if (m_muteHeadsetEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("MuteHeadset request successfully processed.");
                }
                else
                {
                    throw new Exception($"MuteHeadset request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the MuteHeadset acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'ReqUnmuteHeadset' request.
        /// </summary>
        private void SendReqUnmuteHeadset()
        {
            SendXmlRequest("ReqUnmuteHeadset");

            // Wait for the 'AckUnmuteHeadset' from the DSEA SDK
            if (m_unmuteHeadsetEvent.WaitOne(TIMEOUT, false))
            {
                if (m_sLastReturnCode == SUCCESS)
                {
                    logger.Debug("UnmuteHeadset request successfully processed.");
                }
                else
                {
                    throw new Exception($"UnmuteHeadset request failed: {m_sLastReturnCode}");
                }
            }
            else
            {
                throw new Exception("Did not receive the UnmuteHeadset acknowledge from the DSEA SDK.");
            }
        }

        /// <summary>
        /// Sends an XML 'RespOffHook' request.
        /// </summary>
        /// <param name="idForResponse">Id for response.</param>
        /// <param name="headsetPath">Headset device path.</param>
        private void SendRespOffHook(string idForResponse, string headsetPath)
        {
            var elements = new List<Element>();
            elements.Add(new Element("IDForResponse", idForResponse));
            elements.Add(new Element("HeadsetPath", headsetPath));
            // A response rather than a request, so it goes out without a ReqID and nothing waits
            // for a reply.
            elements.Add(new Element("ReturnCode", "10"));

            SendXmlRequest("RespOffHook", false, elements);
        }

        /// <summary>
        /// Sends an XML 'RespSFMuteStatus' request.
        /// </summary>
        /// <param name="idForResponse">Id for response.</param>
        private void SendRespSFMuteStatus(string idForResponse)
        {
            // Reports the controller-wide m_bMuted as "Yes" or "No" with a success code.
            var elements = new List<Element>();
            elements.Add(new Element("IDForResponse", idForResponse));
            elements.Add(new Element("Mute", m_bMuted? "Yes" : "No"));
            elements.Add(new Element("ReturnCode", SUCCESS));

            SendXmlRequest("RespSFMuteStatus", false, elements);
        }

        /// <summary>
        /// Sends an XML request.
        /// </summary>
        /// <param name="requestName">Request name.</param>
        private void SendXmlRequest(string requestName)
        {
            // Convenience overload for requests without parameters; still sends a ReqID.
            SendXmlRequest(requestName, null);
        }

        /// <summary>
        /// Sends an XML request.
        /// </summary>
        /// <param name="requestName">Request name.</param>
        /// <param name="requestElements">Request elements.</param>
        private void SendXmlRequest(string requestName, List<Element> requestElements)
        {
            // Requests carry a ReqID by default; only the Resp methods pass false.
            SendXmlRequest(requestName, true, requestElements);
        }

        /// <summary>
        /// Sends an XML request.
        /// </summary>
        /// <param name="requestName">Request name.</param>
        /// <param name="sendReqId">TRUE to send ReqId (optional).</param>
        /// <param name="requestElements">Request elements.</param>
        private void SendXmlRequest(string requestName, bool sendReqId, List<Element> requestElements)
        {
            try
            {
                // This text is only for the log and is built before the connection check, so
                // dropped requests are still logged with their parameters.
                var stringBuilder = new StringBuilder();
                 stringBuilder.Append('<');
                stringBuilder.Append(requestName);
                stringBuilder.Append('>');
                if (requestElements != null && requestElements.Count > 0)
                {
                    stringBuilder.Append(" with parameters:");
                    foreach (var element in requestElements)
                    {
                        stringBuilder.Append(" <");
                        stringBuilder.Append(element.Name);
                        stringBuilder.Append('=');
                        stringBuilder.Append(element.Value);
                        stringBuilder.Append(">,");
                    }
                    stringBuilder.Remove(stringBuilder.Length - 1, 1);
                }
                logger.Debug("SendXmlRequest - Send XML request " + stringBuilder.ToString());

                // Without a socket-connected acknowledgement nothing is written and no error is
                // raised, so a caller waiting for an ack simply times out.
                if (!m_bConnected)
                {
                    logger.Debug($"SendXmlRequest end - It is not possible to send the <{requestName}> XML request because there is no connection to the DSEA SDK.");
                    return;
                }

                var stringWriter = new StringWriterUTF8();

                // Produces, for example, an XML declaration with utf-8, then <ReqMuteHeadset
                // xmlns:xsi=... xmlns:xsd=...><SFID>…</SFID><ReqID>5</ReqID></ReqMuteHeadset>,
                // with child elements in the order written below.
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter))
                {
                    xmlWriter.WriteStartElement(requestName);
                    xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                    xmlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

                    // The SFID is added only once the establish step has stored it, so the
                    // establish request itself goes without one.
                    if (!string.IsNullOrEmpty(m_sSFID))
                    {
                        xmlWriter.WriteElementString("SFID", m_sSFID);
                    }

                    // Pre-increment means the counter is advanced only for requests that carry an
                    // id.
                    if (sendReqId)
                    {
                        xmlWriter.WriteElementString("ReqID", (++m_iReqCounter).ToString());
                    }

                    if (requestElements != null)
                    {
                        foreach (var element in requestElements)
                        {
                            xmlWriter.WriteElementString(element.Name, element.Value);
                        }
                    }

                    xmlWriter.WriteEndElement();
                }

                // The whole document is written in a single Write call from the caller's thread.
                byte[] byteArray = UTF8Encoding.UTF8.GetBytes(stringWriter.ToString());
                m_tcpClient.GetStream().Write(byteArray, 0, byteArray.Length);

                logger.Debug("SendXmlRequest end");
            }
            catch (Exception exception)
            {
                // Build or write failures are swallowed here; a caller waiting for an ack then
                // fails through its timeout instead.
                logger.Debug($"SendXmlRequest end - Failed to generate <{requestName}> XML request: {exception.ToString()}");
            }
        }

        /// <summary>
        /// Gets the call with the specified Epos Call Id.
        /// </summary>
        /// <param name="eposCallId">Epos Call Id.</param>
        /// <returns>Epos call object.</returns>
        private EposCall GetEposCall(string eposCallId)
        {
            // Maps an SDK CallID back to a tracked call, checking the primary first; returns null
            // when neither call matches, and the event is then ignored.
            if ((m_primaryCall != null) && (m_primaryCall.EposCallId == eposCallId))
            {
                return m_primaryCall;
            }

            if ((m_secondaryCall != null) && (m_secondaryCall.EposCallId == eposCallId))
            {
                return m_secondaryCall;
            }

            return null;
        }
    }
}
