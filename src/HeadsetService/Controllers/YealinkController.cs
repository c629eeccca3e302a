/*
 * Tracks the headsets reported by the USB SDK's device service and mirrors a softphone's call
 * lifecycle onto the one the caller activates, as an IController. DeviceAdded and DeviceRemoved
 * keep a dictionary keyed by device id, and Activate picks one entry by name. The softphone
 * reports call changes through IncomingCall, OutgoingCall, ConnectedCall, HeldCall and EndedCall.
 * Each reads the shared CallControlState, sends the matching ICallControl command for a primary or
 * secondary call, and moves the state. Button presses come back through CallActionEventInput,
 * which raises OnControllerCallEvent or OnControllerDeviceEvent. The call methods throw until
 * Activate succeeds, and Connect decides whether readiness is reported to the integration service.
 */
using System;
using System.Collections.Generic;
using NLog;
using YealinkUsbSDK;

namespace HeadsetService.Controllers
{
    /// <summary>
    /// Holds at most two tracked calls at a time, in m_primaryCall and m_secondaryCall. The
    /// single-call states always refer to the primary one.
    /// </summary>
    public class YealinkController : IController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly string NAME = "Yealink";

        /// <summary>
        /// Identifier sent together with the client name to ConnectToYealinkConnecter in Connect.
        /// </summary>
        private readonly string m_sGuid = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Devices keyed by DeviceId, filled by DeviceAdded and emptied by DeviceRemoved and
        /// Dispose. Every access in this class takes a lock on the dictionary itself, including the
        /// reads in IsAvailable, DeviceNameList and Activate.
        /// </summary>
        private readonly Dictionary<int, IDevice> m_devices = new Dictionary<int, IDevice>();

        /// <summary>
        /// The controller's own mute flag. Mute, Unmute and the headset's Mute and Unmute actions
        /// flip it and use it to skip repeated commands. ResetCallControlState clears it, and so
        /// does EndedCall when the last call goes away.
        /// </summary>
        private bool m_bMuted;

        private ServiceFactory m_serviceFactory;
        private IDeviceService m_deviceService;
        private IIntegrationService m_integrationService;
        /// <summary>
        /// Holds the result of ConnectToYealinkConnecter. While false, Disconnect, Dispose and
        /// UpdateYealinkIntegrationService send nothing to the integration service.
        /// </summary>
        private bool m_isConnectedToIntegrationService;

        /// <summary>
        /// Set by Activate and cleared by Deactivate or by removal of the same device. The call
        /// methods cast it to ICallControl, so a device that does not implement that interface
        /// makes those casts throw InvalidCastException.
        /// </summary>
        private IDevice m_currentDevice;

        /// <summary>
        /// Guards only the single read in GetCallControlState and the compare-and-write in
        /// SetCallControlState. The switch that follows each read in the call methods runs outside
        /// it.
        /// </summary>
        private readonly object m_callControlLock = new object();
        private CallControlState m_callControlState;

        /// <summary>
        /// The call that IncomingCall, OutgoingCall, ConnectedCall, HeldCall and EndedCall act on
        /// in the single-call states. In TwoCalls, ConnectedCall swaps the two fields so the call
        /// being made active sits here.
        /// </summary>
        private YealinkCall m_primaryCall;
        /// <summary>
        /// Non-null only while the state is TwoCalls. EndedCall clears it, or promotes it to
        /// primary when the primary call ends.
        /// </summary>
        private YealinkCall m_secondaryCall;

        /// <summary>
        /// Builds the SDK configuration with all cloud access blocked, then creates the device and
        /// integration services from one factory. The app id and configuration are applied to the
        /// factory before it creates either service.
        /// </summary>
        public YealinkController()
        {
            logger.Debug("YealinkController constructor");

            ConfigurationParams configurationParams = new ConfigurationParams
            {
                CloudConfig = new CloudConfig
                {
                    BaseUrlCapabilities = string.Empty,
                    BaseUrlFirmware = string.Empty,
                    BlockAllNetworkAccess = true,
                    Proxy = string.Empty
                },
                Reserved = string.Empty
            };

            m_serviceFactory = new ServiceFactory();
            m_serviceFactory.SetAppId("YOUR_APP_ID");
            m_serviceFactory.SetConfigurationParameters(configurationParams);

            m_deviceService = m_serviceFactory.CreateDeviceService();
            // These four handlers are the only way device and button input reaches this class.
            // Dispose detaches exactly the same four.
            m_deviceService.FirstScanDone += FirstScanDone;
            m_deviceService.DeviceAdded += DeviceAdded;
            m_deviceService.DeviceRemoved += DeviceRemoved;
            m_deviceService.CallActionEventInput += CallActionEventInput;

            // Created here but not connected: nothing is sent to it until Connect succeeds.
            m_integrationService = m_serviceFactory.CreateIntegrationService();

            logger.Debug("YealinkController constructor end");
        }

        /// <summary>
        /// Tears down in a fixed order. It detaches the handlers, uninitializes the device service,
        /// reports the softphone not ready and disconnects if connected, drops the service
        /// references and clears the device list. Any exception is logged and not rethrown, so a
        /// failure part way leaves the later steps undone.
        /// </summary>
        public void Dispose()
        {
            try
            {
                logger.Debug("Yealink Dispose");
                if (m_deviceService != null)
                {
                    // Handlers are detached before Uninitialize so that no device or button event
                    // reaches this controller once teardown has begun.
                    m_deviceService.FirstScanDone -= FirstScanDone;
                    m_deviceService.DeviceAdded -= DeviceAdded;
                    m_deviceService.DeviceRemoved -= DeviceRemoved;
                    m_deviceService.CallActionEventInput -= CallActionEventInput;

                    m_deviceService.Uninitialize();
                    m_deviceService = null;
                }

                if (m_integrationService != null)
                {
                    if (m_isConnectedToIntegrationService)
                    {
                        // Readiness is withdrawn before disconnecting, in the same order
                        // Disconnect uses.
                        m_integrationService.SetSoftphoneReady(false);
                        m_integrationService.DisconnectFromYealinkConnecter();
                        m_isConnectedToIntegrationService = false;
                    }

                    m_integrationService = null;
                }

                if (m_serviceFactory != null)
                {
                    m_serviceFactory = null;
                }

                lock (m_devices)
                {
                    m_devices.Clear();
                }

                logger.Debug("Yealink Dispose end");
            }
            catch (Exception exception)
            {
                logger.Error("Exception stopping Yealink" + exception.ToString());
            }
        }

        /// <summary>
        /// True as soon as any device is known, whether or not one has been activated.
        /// </summary>
        public virtual bool IsAvailable
        {
            get
            {
                bool result;
                lock (m_devices)
                {
                    result = (m_devices.Count > 0);
                }

                return result;
            }
        }

        public string Name
        {
            get { return NAME; }
        }

        /// <summary>
        /// Empty when nothing is activated, and also when the active device has neither a dongle
        /// name nor a name.
        /// </summary>
        public string ActiveDeviceName
        {
            get
            {
                if (m_currentDevice != null)
                {
                    return GetAudioDeviceName(m_currentDevice);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a fresh list under the device lock on every read. Devices whose name resolves to
        /// empty are left out, so the list can be shorter than the device count. Names are not
        /// de-duplicated.
        /// </summary>
        public List<string> DeviceNameList
        {
            get
            {
                List<string> deviceNames = new List<string>();

                lock (m_devices)
                {
                    foreach (IDevice device in m_devices.Values)
                    {
                        string deviceName = GetAudioDeviceName(device);
                        if (!string.IsNullOrEmpty(deviceName))
                        {
                            deviceNames.Add(deviceName);
                        }
                    }
                }

                return deviceNames;
            }
        }

        public event ControllerDeviceEventHandler OnControllerDeviceEvent;

        public event ControllerCallEventHandler OnControllerCallEvent;

        /// <summary>
        /// Only records whether the connection succeeded. It does not report readiness itself, so
        /// an already active device is announced at the next Activate, Deactivate or removal of the
        /// active device.
        /// </summary>
        public void Connect(string clientName)
        {
            logger.Debug("Connect");

            if (m_integrationService != null)
            {
                m_isConnectedToIntegrationService = m_integrationService.ConnectToYealinkConnecter(m_sGuid, clientName);
                logger.Debug("IsConnectedToIntegrationService: " + m_isConnectedToIntegrationService);
            }

            logger.Debug("Connect end");
        }

        /// <summary>
        /// Does nothing unless Connect succeeded earlier. Readiness is set to false before the
        /// disconnect.
        /// </summary>
        public void Disconnect()
        {
            logger.Debug("Disconnect");

            if (m_integrationService != null && m_isConnectedToIntegrationService)
            {
                m_integrationService.SetSoftphoneReady(false);

                m_integrationService.DisconnectFromYealinkConnecter();
                m_isConnectedToIntegrationService = false;
            }

            logger.Debug("Disconnect end");
        }

        /// <summary>
        /// Matches the requested name against GetAudioDeviceName without regard to case, and the
        /// first match in dictionary enumeration order wins. If nothing matches, the current device
        /// is left unchanged and false is returned. A null name with devices present throws inside
        /// the outer try, which also yields false. Re-activating during a call drops the tracked
        /// calls through ResetCallControlState without terminating them on the device.
        /// </summary>
        public bool Activate(string deviceName)
        {
            try
            {
                logger.Debug("Activate - Device name: " + deviceName);

                IDevice foundDevice = null;
                lock (m_devices)
                {
                    // With no devices known the loop is skipped, so a null deviceName never
                    // reaches ToLowerInvariant here.
                    if (m_devices.Count > 0)
                    {
                        logger.Debug("Activate - Count: " + m_devices.Count + ", looking for: " + deviceName);

                        foreach (IDevice device in m_devices.Values)
                        {
                            string deviceNameFound = GetAudioDeviceName(device);
                            logger.Debug("Activate - Foreach Device: " + deviceNameFound);
                            // Both sides are lowered with the invariant culture, so a request for
                            // "headset" matches a device reported as "HEADSET".
                            if (deviceName.ToLowerInvariant() == deviceNameFound.ToLowerInvariant())
                            {
                                foundDevice = device;
                                break;
                            }
                        }
                    }
                }

                if (foundDevice == null)
                {
                    logger.Debug("Activate end - Device not found.");
                    return false;
                }
                // The device becomes active before the HID step, so a failure in that inner try
                // still leaves it active and Activate still returns true.
                m_currentDevice = foundDevice;

                try
                {
                    HidStateDef hidState = ((ICallControl)m_currentDevice).GetHidWorkingState();
                    bool isYlHidSupported = ((ICallControl)m_currentDevice).IsYlHidStdHidSupported();

                    logger.Debug("Activate - Current HID state: " + hidState + ", YlHidStdHidSupported: " + isYlHidSupported);

                    // Switches the HID mode only when the device supports YL_HID and is not
                    // already in it. The result code is only logged.
                    if (isYlHidSupported && hidState != HidStateDef.YL_HID)
                    {
                        ReturnCodeDef result = ((ICallControl)m_currentDevice).SetHidWorkingState(HidStateDef.YL_HID);
                        logger.Debug("Activate - HID state set to YL_HID. Result: " + result);
                    }
                }
                catch (Exception exception)
                {
                    logger.Error("Activate - Error while setting HID state to GN: " + exception.ToString());
                }

                // Readiness is reported first, then the call state is reset to Idle with no calls
                // and mute cleared, before returning true.
                UpdateYealinkIntegrationService();

                ResetCallControlState();

                logger.Debug("Activate end - ProductID: " + m_currentDevice.ProductId);
                return true;
            }
            catch (Exception exception)
            {
                logger.Error("Activate Exception: " + exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Clears the tracked calls and mute only locally, sending no terminate command to the
        /// device. It then reports the softphone not ready if connected. Without an active device
        /// it does nothing.
        /// </summary>
        public void Deactivate()
        {
            logger.Debug("Deactivate");

            if (m_currentDevice != null)
            {
                ResetCallControlState();

                m_currentDevice = null;

                UpdateYealinkIntegrationService();
            }

            logger.Debug("Deactivate end");
        }

        /// <summary>
        /// Sets the flag before sending the command, so the catch can restore it to false and
        /// rethrow. With no primary call only the flag changes and nothing is sent. While already
        /// muted it does nothing but log.
        /// </summary>
        public void Mute()
        {
            logger.Debug("Mute");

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
                    m_bMuted = true;

                    if (m_primaryCall != null)
                    {
                        ((ICallControl)m_currentDevice).MuteCall(m_primaryCall.YealinkCallId);
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("SetMute Exception: " + exception.ToString());
                m_bMuted = false;
                throw exception;
            }
        }

        /// <summary>
        /// Mirrors Mute. The flag is cleared first and set back to true if UnmuteCall throws, and
        /// with no primary call only the flag changes.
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
                if (m_bMuted)
                {
                    m_bMuted = false;

                    if (m_primaryCall != null)
                    {
                        ((ICallControl)m_currentDevice).UnmuteCall(m_primaryCall.YealinkCallId);
                    }
                }
                else
                {
                    logger.Debug("Device already unmuted.");
                }
            }
            catch (Exception exception)
            {
                logger.Error("SetMute Exception: " + exception.ToString());
                m_bMuted = true;
                throw exception;
            }
        }

        /// <summary>
        /// Registers a ringing call on the device. In Idle, ConnectedCall or HeldCall it creates a
        /// YealinkCall with a new numeric id and sends IncomingCall with the caller as contact
        /// name. The fields and state change only after that command returns, so an SDK exception
        /// leaves the state untouched before being rethrown.
        /// </summary>
        public void IncomingCall(string callId, string caller)
        {
            logger.Debug("IncomingCall - CallId: " + callId + ", caller: " + caller);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            CallControlState callControlState = GetCallControlState();

            switch (callControlState)
            {
                case CallControlState.Idle:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    try
                    {
                        YealinkCall yealinkCall = new YealinkCall(callId);
                        logger.Debug("IncomingCall - Creating Yealink Call - YealinkCallId: " + yealinkCall.YealinkCallId);

                        ContactInfo contactInfo = new ContactInfo();
                        contactInfo.Name = caller;

                        ((ICallControl)m_currentDevice).IncomingCall(yealinkCall.YealinkCallId, contactInfo);

                        // For example, while ConnectedCall holds primary "A", IncomingCall("B")
                        // stores "B" as secondary and moves to TwoCalls. From Idle, or when no
                        // primary exists, the new call becomes primary and the state becomes
                        // IncomingCall.
                        if (callControlState == CallControlState.Idle || m_primaryCall == null)
                        {
                            m_primaryCall = yealinkCall;
                            SetCallControlState(CallControlState.IncomingCall);
                        }
                        else
                        {
                            m_secondaryCall = yealinkCall;
                            SetCallControlState(CallControlState.TwoCalls);

                            logger.Debug("IncomingCall - Two calls. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    catch (Exception exception)
                    {
                        logger.Error("IncomingCall Exception: " + exception.ToString());
                        throw exception;
                    }
                    break;
                // A repeated notification while ringing never creates a second call. The same id
                // is ignored, and a different id is taken to be the same ringing call.
                case CallControlState.IncomingCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("IncomingCall - The call '" + callId + "' is already ringing.");
                            break;
                        }
                        else
                        {
                            logger.Debug("IncomingCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            // Only the softphone id changes. YealinkCallId stays the same, so the
                            // device keeps treating this as the same call, and later events report
                            // the new id.
                            m_primaryCall.CallId = callId;
                            break;
                        }
                    }
                    break;
                // A third call is not tracked. The notification is logged and nothing is sent to
                // the device.
                case CallControlState.OutgoingCall:
                case CallControlState.TwoCalls:
                    logger.Debug("IncomingCall - Unexpected incoming call while in state '" + callControlState + "'.");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same flow as IncomingCall, but the device gets OutgoingCall with the callee as contact
        /// name. The single-call state it enters is OutgoingCall.
        /// </summary>
        public void OutgoingCall(string callId, string callee)
        {
            logger.Debug("OutgoingCall - CallId: " + callId + ", callee: " + callee);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            CallControlState callControlState = GetCallControlState();

            switch (callControlState)
            {
                case CallControlState.Idle:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    try
                    {
                        YealinkCall yealinkCall = new YealinkCall(callId);
                        logger.Debug("OutgoingCall - Creating Yealink Call - YealinkCallId: " + yealinkCall.YealinkCallId);

                        ContactInfo contactInfo = new ContactInfo();
                        contactInfo.Name = callee;

                        ((ICallControl)m_currentDevice).OutgoingCall(yealinkCall.YealinkCallId, contactInfo);

                        if (callControlState == CallControlState.Idle || m_primaryCall == null)
                        {
                            m_primaryCall = yealinkCall;
                            SetCallControlState(CallControlState.OutgoingCall);
                        }
                        else
                        {
                            m_secondaryCall = yealinkCall;
                            SetCallControlState(CallControlState.TwoCalls);

                            logger.Debug("OutgoingCall - Two calls. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    catch (Exception exception)
                    {
                        logger.Error("OutgoingCall Exception: " + exception.ToString());
                        throw exception;
                    }
                    break;
                // A repeat while ringing back is ignored for the same id. A different id rebinds
                // the primary call's softphone id.
                case CallControlState.OutgoingCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("OutgoingCall - The call '" + callId + "' is already ringing back.");
                            break;
                        }
                        else
                        {
                            logger.Debug("OutgoingCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                            break;
                        }
                    }
                    break;
                // Logged and ignored: no call is created and the state is unchanged.
                case CallControlState.IncomingCall:
                case CallControlState.TwoCalls:
                    logger.Debug("OutgoingCall - Unexpected outgoing call while in state '" + callControlState + "'.");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Moves the device to a connected call, and the command chosen depends on the state. From
        /// Idle it creates and answers a new call. From IncomingCall or OutgoingCall it answers the
        /// primary call, and from HeldCall it resumes it. In TwoCalls it makes the named call
        /// active and holds the other. Most branches throw again after logging if the SDK command
        /// fails.
        /// </summary>
        public void ConnectedCall(string callId)
        {
            logger.Debug("ConnectedCall - CallId: " + callId);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            CallControlState callControlState = GetCallControlState();

            switch (callControlState)
            {
                case CallControlState.Idle:
                    try
                    {
                        YealinkCall yealinkCall = new YealinkCall(callId);
                        logger.Debug("ConnectedCall - Creating Yealink Call - YealinkCallId: " + yealinkCall.YealinkCallId);

                        ((ICallControl)m_currentDevice).OutgoingCall(yealinkCall.YealinkCallId, new ContactInfo());
                        ((ICallControl)m_currentDevice).AnswerCall(yealinkCall.YealinkCallId);

                        m_primaryCall = yealinkCall;

                        SetCallControlState(CallControlState.ConnectedCall);
                    }
                    catch (Exception exception)
                    {
                        logger.Error("OutgoingCall/AnswerCall Exception: " + exception.ToString());
                        throw exception;
                    }
                    break;
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                    if (m_primaryCall != null)
                    {
                        // In these states any id is taken to mean the tracked call. A differing id
                        // is rebound before answering rather than starting a second call.
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug("ConnectedCall - Answering Yealink Call - YealinkCallId: " + m_primaryCall.YealinkCallId);

                            ((ICallControl)m_currentDevice).AnswerCall(m_primaryCall.YealinkCallId);

                            SetCallControlState(CallControlState.ConnectedCall);
                        }
                        catch (Exception exception)
                        {
                            logger.Error("AnswerCall Exception: " + exception.ToString());
                            throw exception;
                        }
                    }
                    break;
                case CallControlState.HeldCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug("ConnectedCall - Resuming Yealink Call - YealinkCallId: " + m_primaryCall.YealinkCallId);

                            ((ICallControl)m_currentDevice).ResumeCall(m_primaryCall.YealinkCallId);
                            // Cleared after ResumeCall returns, so a failure leaves the call
                            // marked held.
                            m_primaryCall.Held = false;

                            SetCallControlState(CallControlState.ConnectedCall);
                        }
                        catch (Exception exception)
                        {
                            logger.Error("ResumeCall Exception: " + exception.ToString());
                            throw exception;
                        }
                    }
                    break;
                // Already connected: no device command is sent, and a differing id only rebinds
                // the primary call.
                case CallControlState.ConnectedCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("ConnectedCall - The call '" + callId + "' is already connected.");
                            break;
                        }
                        else
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                            break;
                        }
                    }
                    break;
                // Example: primary "A" connected, secondary "B" ringing, then ConnectedCall("B").
                // The fields swap so "B" is primary, "A" is not held so HoldCall("A") marks it
                // held, and "B" is not held so it is answered. The state stays TwoCalls.
                case CallControlState.TwoCalls:
                    if (m_primaryCall != null && m_secondaryCall != null)
                    {
                        bool inCall = false;

                        if (m_primaryCall.CallId == callId)
                        {
                            inCall = true;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            // The call being connected is always moved into the primary field. The
                            // other call ends up secondary, which the hold step below relies on.
                            YealinkCall tempCall = m_secondaryCall;
                            m_secondaryCall = m_primaryCall;
                            m_primaryCall = tempCall;

                            inCall = true;
                        }

                        if (inCall)
                        {
                            try
                            {
                                // The call that is not being connected is held unless it already
                                // is, so only one call is active on the device.
                                if (!m_secondaryCall.Held)
                                {
                                    logger.Debug("ConnectedCall - Holding Yealink Call - YealinkCallId: " + m_secondaryCall.YealinkCallId);
                                    ((ICallControl)m_currentDevice).HoldCall(m_secondaryCall.YealinkCallId, new ContactInfo());
                                    m_secondaryCall.Held = true;
                                }

                                // A held call is resumed, while a call that was never held is
                                // still ringing and is answered instead.
                                if (m_primaryCall.Held)
                                {
                                    logger.Debug("ConnectedCall - Resuming Yealink Call - YealinkCallId: " + m_primaryCall.YealinkCallId);
                                    ((ICallControl)m_currentDevice).ResumeCall(m_primaryCall.YealinkCallId);
                                    m_primaryCall.Held = false;
                                }
                                else
                                {
                                    logger.Debug("ConnectedCall - Answering Yealink Call - YealinkCallId: " + m_primaryCall.YealinkCallId);
                                    ((ICallControl)m_currentDevice).AnswerCall(m_primaryCall.YealinkCallId);
                                }

                                logger.Debug("ConnectedCall - Two calls. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                            }
                            catch (Exception exception)
                            {
                                logger.Error("ResumeCall Exception: " + exception.ToString());
                                throw exception;
                            }
                        }
                        else
                        {
                            // An id matching neither call is only logged, and both calls and the
                            // state stay unchanged.
                            logger.Debug("ConnectedCall - Unexpected connected call with callId '" + callId + "'. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Puts a call on hold on the device. From ConnectedCall it holds the primary call and
        /// moves to HeldCall, and a repeat in HeldCall only rebinds the id. In TwoCalls it holds
        /// the named call if not already held. States with no connected call only log.
        /// </summary>
        public void HeldCall(string callId)
        {
            logger.Debug("HeldCall - CallId: " + callId);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            CallControlState callControlState = GetCallControlState();

            switch (callControlState)
            {
                case CallControlState.Idle:
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                    logger.Debug("HeldCall - Unexpected held call while in state '" + callControlState + "'.");
                    break;
                case CallControlState.ConnectedCall:
                    if (m_primaryCall != null)
                    {
                        // As in the other single-call states, a differing id is taken to mean the
                        // tracked call and rebound before holding.
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("HeldCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug("HeldCall - Holding Yealink Call - YealinkCallId: " + m_primaryCall.YealinkCallId);

                            ((ICallControl)m_currentDevice).HoldCall(m_primaryCall.YealinkCallId, new ContactInfo());
                            m_primaryCall.Held = true;

                            SetCallControlState(CallControlState.HeldCall);
                        }
                        catch (Exception exception)
                        {
                            logger.Error("HoldCall Exception: " + exception.ToString());
                            throw exception;
                        }
                    }
                    break;
                case CallControlState.HeldCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("HeldCall - The call '" + callId + "' is already held.");
                            break;
                        }
                        else
                        {
                            logger.Debug("HeldCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                            break;
                        }
                    }
                    break;
                case CallControlState.TwoCalls:
                    if (m_primaryCall != null && m_secondaryCall != null)
                    {
                        // Unlike ConnectedCall, this branch does not swap the fields. The held
                        // call keeps its primary or secondary slot and the state stays TwoCalls.
                        YealinkCall yealinkCall = null;

                        if (m_primaryCall.CallId == callId)
                        {
                            yealinkCall = m_primaryCall;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            yealinkCall = m_secondaryCall;
                        }

                        if (yealinkCall != null)
                        {
                            try
                            {
                                if (!yealinkCall.Held)
                                {
                                    logger.Debug("HeldCall - Holding Yealink Call - YealinkCallId: " + yealinkCall.YealinkCallId);
                                    ((ICallControl)m_currentDevice).HoldCall(yealinkCall.YealinkCallId, new ContactInfo());
                                    yealinkCall.Held = true;
                                }

                                logger.Debug("HeldCall - Two calls. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                            }
                            catch (Exception exception)
                            {
                                logger.Error("HoldCall Exception: " + exception.ToString());
                                throw exception;
                            }
                        }
                        else
                        {
                            logger.Debug("HeldCall - Unexpected held call with callId '" + callId + "'. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ends a call on the device. In the single-call states it terminates the primary call,
        /// which any id ends after rebinding, then clears it and returns to Idle. In TwoCalls it
        /// terminates the named call and leaves the other as the only call.
        /// </summary>
        public void EndedCall(string callId)
        {
            logger.Debug("EndedCall - CallId: " + callId);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            CallControlState callControlState = GetCallControlState();

            switch (callControlState)
            {
                case CallControlState.Idle:
                    logger.Debug("EndedCall - Unexpected ended call while in state '" + callControlState + "'.");
                    break;
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    if (m_primaryCall != null)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("EndedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }

                        try
                        {
                            logger.Debug("EndedCall - Terminating Yealink Call - YealinkCallId: " + m_primaryCall.YealinkCallId);
                            ((ICallControl)m_currentDevice).TerminateCall(m_primaryCall.YealinkCallId);

                            m_primaryCall = null;
                            // The mute belonged to the ended call: the next call starts unmuted
                            m_bMuted = false;

                            SetCallControlState(CallControlState.Idle);
                        }
                        catch (Exception exception)
                        {
                            logger.Error("TerminateCall Exception: " + exception.ToString());
                            throw exception;
                        }
                    }
                    break;
                case CallControlState.TwoCalls:
                    // The fields are rearranged before TerminateCall, so the remaining call is
                    // always primary and the secondary field is always null afterwards. The mute
                    // flag is kept in this branch.
                    if (m_primaryCall != null && m_secondaryCall != null)
                    {
                        YealinkCall yealinkCall = null;

                        if (m_primaryCall.CallId == callId)
                        {
                            yealinkCall = m_primaryCall;
                            // Ending the primary call promotes the secondary into the primary
                            // slot, so later single-call states refer to the surviving call.
                            m_primaryCall = m_secondaryCall;
                            m_secondaryCall = null;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            yealinkCall = m_secondaryCall;
                            m_secondaryCall = null;
                        }

                        if (yealinkCall != null)
                        {
                            try
                            {
                                logger.Debug("EndedCall - Terminating Yealink Call - YealinkCallId: " + yealinkCall.YealinkCallId);
                                ((ICallControl)m_currentDevice).TerminateCall(yealinkCall.YealinkCallId);

                                // The survivor's Held flag picks the state. For example, with
                                // primary "A" held and secondary "B" connected, EndedCall("B")
                                // terminates "B" and moves to HeldCall with "A".
                                if (m_primaryCall.Held)
                                {
                                    SetCallControlState(CallControlState.HeldCall);
                                    logger.Debug("EndedCall - Held call: " + m_primaryCall.CallId);
                                }
                                else
                                {
                                    SetCallControlState(CallControlState.ConnectedCall);
                                    logger.Debug("EndedCall - Connected call: " + m_primaryCall.CallId);
                                }
                            }
                            catch (Exception exception)
                            {
                                logger.Error("TerminateCall Exception: " + exception.ToString());
                                throw exception;
                            }
                        }
                        else
                        {
                            // An id matching neither call is only logged, and both calls and
                            // TwoCalls stay as they were.
                            logger.Debug("EndedCall - Unexpected ended call with callId '" + callId + "'. Primary: " + m_primaryCall.CallId + ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only logs. Devices found by the scan arrive through DeviceAdded.
        /// </summary>
        private void FirstScanDone(object sender, EventArgs e)
        {
            logger.Debug("FirstScanDone");
        }

        /// <summary>
        /// Records a device reported by the SDK. A device id that is already known keeps its first
        /// IDevice instance, but the connected event is still raised. Null devices are ignored, and
        /// any exception is logged rather than passed back to the SDK.
        /// </summary>
        private void DeviceAdded(object sender, DeviceAddedEventArgs deviceAddedEventArgs)
        {
            try
            {
                IDevice device = deviceAddedEventArgs.Device;

                if (device != null)
                {
                    logger.Debug($"DeviceAdded - DeviceId: {device.DeviceId}, Name: {device.Name}, DongleName: {device.DongleName}, ProductId: {device.ProductId}");

                    lock (m_devices)
                    {
                        if (!m_devices.ContainsKey(device.DeviceId))
                        {
                            m_devices.Add(device.DeviceId, device);
                        }
                    }

                    string deviceName = GetAudioDeviceName(device);

                    // Raised outside the device lock, with the name GetAudioDeviceName picks,
                    // which can be empty.
                    FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, deviceName, DeviceEventType.DeviceConnected));
                }
            }
            catch (Exception exception)
            {
                logger.Error("DeviceAdded Exception: " + exception.ToString());
            }
        }

        /// <summary>
        /// Forgets a removed device. Ids that were never added are ignored and raise no event. If
        /// the active device is removed, its calls are dropped locally, it is deactivated and the
        /// softphone is reported not ready before the disconnected event is raised.
        /// </summary>
        private void DeviceRemoved(object sender, DeviceRemovedEventArgs deviceRemovedEventArgs)
        {
            try
            {
                IDevice device = null;

                lock (m_devices)
                {
                    if (m_devices.ContainsKey(deviceRemovedEventArgs.DeviceId))
                    {
                        device = m_devices[deviceRemovedEventArgs.DeviceId];
                        m_devices.Remove(deviceRemovedEventArgs.DeviceId);
                    }
                }

                if (device != null)
                {
                    logger.Debug($"DeviceRemoved - DeviceId: {device.DeviceId}, Name: {device.Name}, DongleName: {device.DongleName}, ProductId: {device.ProductId}");

                    // Comparison is by DeviceId, so it also matches when the stored instance and
                    // m_currentDevice are different objects for the same id.
                    if (m_currentDevice != null && m_currentDevice.DeviceId == device.DeviceId)
                    {
                        logger.Debug("DeviceRemoved - Current Device removed");

                        // Same order as Deactivate: the call state is reset, then the device is
                        // cleared, then readiness is updated.
                        ResetCallControlState();

                        m_currentDevice = null;

                        UpdateYealinkIntegrationService();
                    }

                    string deviceName = GetAudioDeviceName(device);

                    FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, deviceName, DeviceEventType.DeviceDisconnected));
                }
            }
            catch (Exception exception)
            {
                logger.Error("DeviceRemoved Exception: " + exception.ToString());
            }
        }

        /// <summary>
        /// Prefers DongleName, then Name, and falls back to empty. A device with a dongle name is
        /// therefore listed, matched in Activate and reported in events under that name even when
        /// Name is also set.
        /// </summary>
        private string GetAudioDeviceName(IDevice device)
        {
            if (!string.IsNullOrEmpty(device.DongleName))
            {
                return device.DongleName;
            }

            if (!string.IsNullOrEmpty(device.Name))
            {
                return device.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Turns a headset button action into a controller event. Actions are handled only for the
        /// active device and for numeric call ids created by this controller. Accept, Reject, Hold,
        /// Resume and Terminate only raise a call event carrying the softphone's string id and
        /// leave the tracked calls and state untouched. Mute and Unmute also change the flag and
        /// send the command back to the device.
        /// </summary>
        private void CallActionEventInput(object sender, CallActionEventArgs e)
        {
            logger.Debug("Yealink CallActionEventInput - Type: " + e.Type + ", CallId: " + e.CallId);

            if (m_currentDevice != null)
            {
                YealinkCall yealinkCall = GetYealinkCall(e.CallId);
                if (yealinkCall != null)
                {
                    switch (e.Type)
                    {
                        case CallAction.Accept:
                            // Accept and Reject are forwarded only in IncomingCall, so a ringing
                            // second call in TwoCalls is not reported through these two actions.
                            if (GetCallControlState() == CallControlState.IncomingCall)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallAccepted, yealinkCall.CallId));
                            }
                            break;
                        case CallAction.Reject:
                            if (GetCallControlState() == CallControlState.IncomingCall)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallRejected, yealinkCall.CallId));
                            }
                            break;
                        case CallAction.Hold:
                            // GetCallControlState is read separately for each comparison in these
                            // conditions, each under its own lock.
                            if (GetCallControlState() == CallControlState.ConnectedCall || GetCallControlState() == CallControlState.TwoCalls)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallHeld, yealinkCall.CallId));
                            }
                            break;
                        case CallAction.Resume:
                            if (GetCallControlState() == CallControlState.HeldCall || GetCallControlState() == CallControlState.TwoCalls)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallRetrieved, yealinkCall.CallId));
                            }
                            break;
                        case CallAction.Terminate:
                            // Terminate is forwarded in every state except Idle, including
                            // TwoCalls for either call.
                            if (GetCallControlState() != CallControlState.Idle)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallEnded, yealinkCall.CallId));
                            }
                            break;
                        case CallAction.Mute:
                            // Unlike Mute, a failing MuteCall is only logged. The flag stays set
                            // and DeviceMuted is still raised.
                            if (!m_bMuted)
                            {
                                m_bMuted = true;
                                try
                                {
                                    ((ICallControl)m_currentDevice).MuteCall(yealinkCall.YealinkCallId);
                                }
                                catch (Exception exception)
                                {
                                    logger.Error("SetMute Exception: " + exception.ToString());
                                }
                                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, GetAudioDeviceName(m_currentDevice), DeviceEventType.DeviceMuted));
                            }
                            break;
                        case CallAction.Unmute:
                            // Same as the Mute branch: the flag is cleared and DeviceUnmuted is
                            // raised even if UnmuteCall throws.
                            if (m_bMuted)
                            {
                                m_bMuted = false;
                                try
                                {
                                    ((ICallControl)m_currentDevice).UnmuteCall(yealinkCall.YealinkCallId);
                                }
                                catch (Exception exception)
                                {
                                    logger.Error("SetMute Exception: " + exception.ToString());
                                }
                                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, GetAudioDeviceName(m_currentDevice), DeviceEventType.DeviceUnmuted));
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Maps an SDK call id back to a tracked call, checking the primary call first. Numeric ids
        /// come from one counter that goes up by one per YealinkCall, so the two tracked calls
        /// never share an id. Returns null for any other id, including ids of calls already
        /// dropped.
        /// </summary>
        private YealinkCall GetYealinkCall(int yealinkCallId)
        {
            if (m_primaryCall != null && m_primaryCall.YealinkCallId == yealinkCallId)
            {
                return m_primaryCall;
            }

            if (m_secondaryCall != null && m_secondaryCall.YealinkCallId == yealinkCallId)
            {
                return m_secondaryCall;
            }

            return null;
        }

        /// <summary>
        /// Exceptions from subscribers are logged here, so they never reach the SDK handler or the
        /// caller. If one handler in the invocation list throws, the handlers after it are not
        /// invoked.
        /// </summary>
        private void FireControllerDeviceEvent(ControllerDeviceEventArgs controllerDeviceEventArgs)
        {
            if (OnControllerDeviceEvent != null)
            {
                try
                {
                    OnControllerDeviceEvent.Invoke(controllerDeviceEventArgs);
                }
                catch (Exception exception)
                {
                    logger.Error("OnControllerDeviceEvent failure: " + exception.ToString());
                }
            }
        }

        /// <summary>
        /// Same pattern as FireControllerDeviceEvent, for call events.
        /// </summary>
        private void FireControllerCallEvent(ControllerCallEventArgs controllerCallEventArgs)
        {
            if (OnControllerCallEvent != null)
            {
                try
                {
                    OnControllerCallEvent.Invoke(controllerCallEventArgs);
                }
                catch (Exception exception)
                {
                    logger.Error("OnControllerCallEvent failure: " + exception.ToString());
                }
            }
        }

        /// <summary>
        /// Reports the softphone as ready exactly when a device is active. Nothing is sent unless
        /// Connect succeeded.
        /// </summary>
        private void UpdateYealinkIntegrationService()
        {
            if (m_isConnectedToIntegrationService)
            {
                if (m_currentDevice != null)
                {
                    m_integrationService.SetSoftphoneReady(true);
                    logger.Debug($"UpdateYealinkIntegrationService: Softphone ready - DeviceId: {m_currentDevice.DeviceId}, Name: {m_currentDevice.Name}, DongleName: {m_currentDevice.DongleName}, ProductId: {m_currentDevice.ProductId}");
                }
                else
                {
                    m_integrationService.SetSoftphoneReady(false);
                    logger.Debug("UpdateYealinkIntegrationService: Softphone not ready");
                }
            }
        }

        /// <summary>
        /// Pairs the softphone's string id, which can be rebound, with a fixed numeric id used for
        /// every ICallControl command. Held tracks the hold state this class last applied.
        /// </summary>
        private class YealinkCall
        {
            /// <summary>
            /// Static, so ids keep counting across every controller instance in the process. The
            /// first call created gets 1.
            /// </summary>
            private static int s_iYealinkCallIdCounter = 0;

            public YealinkCall(string callId)
            {
                CallId = callId;
                YealinkCallId = ++s_iYealinkCallIdCounter;
                Held = false;
            }

            public string CallId { get; set; }

            public int YealinkCallId { get; }

            public bool Held { get; set; }
        }

        /// <summary>
        /// Drops both calls and the mute flag only in this class, and sends nothing to the device.
        /// The state ends in Idle.
        /// </summary>
        private void ResetCallControlState()
        {
            m_primaryCall = null;
            m_secondaryCall = null;
            m_bMuted = false;

            SetCallControlState(CallControlState.Idle);
        }

        private CallControlState GetCallControlState()
        {
            CallControlState result;
            lock (m_callControlLock)
            {
                result = m_callControlState;
            }

            return result;
        }

        /// <summary>
        /// Writes and logs only when the state actually changes. Setting the current state again is
        /// a no-op.
        /// </summary>
        private void SetCallControlState(CallControlState callControlState)
        {
            lock (m_callControlLock)
            {
                if (m_callControlState != callControlState)
                {
                    logger.Debug("Switching CallControlState from '" + m_callControlState + "' to '" + callControlState + "'.");
                    m_callControlState = callControlState;
                }
            }
        }
    }
}
