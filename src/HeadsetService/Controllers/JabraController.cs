/*
 * Wraps the Jabra SDK device and integration services behind the controller interface. It keeps a
 * list of connected headsets, lets one be activated by name, and mirrors a softphone's call flow
 * onto that headset. The constructor builds the SDK services with network access blocked and
 * subscribes to device and button events. DeviceAdded and DeviceRemoved maintain a dictionary
 * keyed by ParentInstanceId, which Activate searches to pick the current device. The public call
 * methods drive a small call-state machine with a primary and a secondary call id and set ringer,
 * hook and mute on the headset. TranslatedButtonInput turns headset button presses back into call
 * and device events for subscribers, and a LineBusy signal from another softphone suspends most
 * device writes and button reactions.
 */
using System;
using System.Collections.Generic;
using JabraSDK;
using NLog;

namespace HeadsetService.Controllers
{
    /// <summary>
    /// Jabra HeadsetService controller. Uses Jabra libraries to communicate with Jabra headsets.
    /// </summary>
    public class JabraController : IController
    {
        /// <summary>
        /// One logger shared by every instance of the controller.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constant value returned by the Name property.
        /// </summary>
        private static readonly string NAME = "Jabra";

        /// <summary>
        /// Fixed identifier this client presents to the integration service. ConnectClient and
        /// DisconnectClient both pass it, so the two calls refer to the same registration.
        /// </summary>
        private readonly Guid m_guid = new Guid("A484AFC1-ABC7-4275-A66B-59C69A4A2DD2");

        /// <summary>
        /// Known headsets keyed by ParentInstanceId. DeviceAdded fills it, DeviceRemoved and
        /// Dispose empty it, and every reader and writer locks on the dictionary itself, so
        /// IsAvailable, DeviceNameList and Activate see a consistent set while device events change
        /// it.
        /// </summary>
        private readonly Dictionary<string, IDevice> m_devices = new Dictionary<string, IDevice>();
        /// <summary>
        /// Guards only m_callControlState, through GetCallControlState and SetCallControlState.
        /// Call ids and the boolean flags are read and written without it.
        /// </summary>
        private readonly object m_callControlLock = new object();

        /// <summary>
        /// Desired microphone mute state. Mute and Unmute update it even when the device write is
        /// skipped because another softphone holds the headset. They set it back if the device
        /// write throws.
        /// </summary>
        private bool m_bMuted = false;
        /// <summary>
        /// Last known hook state. OutgoingCall, ConnectedCall and EndedCall set it, and so does the
        /// OffHook button. The button handler compares the new button value against it to decide
        /// whether going on hook ends a call.
        /// </summary>
        private bool m_bOffHook = false;
        /// <summary>
        /// True while this controller has started the ringer or taken the headset off hook. A
        /// LineBusy signal that arrives while it is set counts as this controller's own use and
        /// does not mark the headset as busy with another softphone.
        /// </summary>
        private bool m_bInUseByMe = false;
        /// <summary>
        /// Set by a LineBusy signal this controller did not cause. While it is true, ringer, hook
        /// and mute writes are skipped and most button events are ignored. Call state, ids and the
        /// mute and hook flags still advance.
        /// </summary>
        private bool m_bInUseByOther = false;

        /// <summary>
        /// Created once in the constructor. Dispose releases the device service and clears all
        /// three references; after that, Connect and Disconnect find null and do nothing.
        /// </summary>
        private ServiceFactory m_serviceFactory;
        private IDeviceService m_deviceService;
        private IIntegrationService m_integrationService;
        /// <summary>
        /// Holds the result of ConnectClient. Disconnect, Dispose and UpdateJabraIntegrationService
        /// only touch ClientState while it is true.
        /// </summary>
        private bool m_isConnectedToIntegrationService = false;
        /// <summary>
        /// The headset chosen by Activate. While it is null, every public call method and Mute or
        /// Unmute throws, and button input is ignored.
        /// </summary>
        private IDevice m_currentDevice;
        /// <summary>
        /// Current phase of the softphone call flow. Read and written only through the locked
        /// accessors.
        /// </summary>
        private CallControlState m_callControlState;
        /// <summary>
        /// Id of the call the state refers to. In TwoCalls it is the active or most recent call.
        /// </summary>
        private string m_sPrimaryCallId;
        /// <summary>
        /// Id of the other call. Only set in TwoCalls; cleared when that state collapses back to
        /// one call.
        /// </summary>
        private string m_sSecondaryCallId;

        /// <summary>
        /// Jabra HeadsetService controller constructor.
        /// </summary>
        public JabraController()
        {
            logger.Debug("JabraController constructor");

            // Blocks all network access and turns off every device catalogue refresh and
            // background fetch for unknown devices.
            var configParams = new ConfigurationParams
            {
                CloudConfig = new CloudConfig
                {
                    BaseUrlCapabilities = string.Empty,
                    BaseUrlFirmware = string.Empty,
                    BlockAllNetworkAccess = true,
                    Proxy = string.Empty,
                },
                DeviceCatalogue = new DeviceCatalogue
                {
                    DelayInSecondsBeforeStartingRefresh = 0,
                    FetchDataForUnknownDevicesInTheBackground = false,
                    PreloadZipFile = string.Empty,
                    RefreshAtConnect = false,
                    RefreshAtStartup = false,
                    RefreshScope = 0,
                },
                Reserved2 = string.Empty,
            };

            // The client id and configuration are applied to the factory before either service is
            // created from it.
            m_serviceFactory = new ServiceFactory();
            m_serviceFactory.SetClientId("Contoso");
            m_serviceFactory.SetConfigurationParameters(configParams);

            m_deviceService = m_serviceFactory.CreateDeviceService();
            // All five handlers are attached as soon as the device service exists. Dispose
            // detaches exactly this set.
            m_deviceService.FirstScanDone += FirstScanDone;
            m_deviceService.DeviceAdded += DeviceAdded;
            m_deviceService.DeviceRemoved += DeviceRemoved;
            m_deviceService.RawButtonInput += RawButtonInput;
            m_deviceService.TranslatedButtonInput += TranslatedButtonInput;

            // Only creates the integration service. The client is registered with it later, by
            // Connect.
            m_integrationService = m_serviceFactory.CreateIntegrationService();

            logger.Debug("JabraController constructor end");
        }

        /// <summary>
        /// Stops Jabra and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Any exception during teardown is logged and not rethrown, so Dispose never throws. A
            // throw part way through skips the remaining steps.
            try
            {
                logger.Debug("Jabra Dispose");
                if (m_deviceService != null)
                {
                    // Handlers are removed before the service is disposed, so events raised
                    // afterward no longer reach this controller.
                    m_deviceService.FirstScanDone -= FirstScanDone;
                    m_deviceService.DeviceAdded -= DeviceAdded;
                    m_deviceService.DeviceRemoved -= DeviceRemoved;
                    m_deviceService.RawButtonInput -= RawButtonInput;
                    m_deviceService.TranslatedButtonInput -= TranslatedButtonInput;
                    ((IDisposable)m_deviceService).Dispose();
                    m_deviceService = null;
                }
                if (m_integrationService != null)
                {
                    // Same teardown order as Disconnect: mark the client not ready, then
                    // disconnect with the same GUID used by Connect.
                    if (m_isConnectedToIntegrationService)
                    {
                        m_integrationService.ClientState = ClientStateId.NotReadyForTelephony;
                        m_integrationService.DisconnectClient(m_guid);
                        m_isConnectedToIntegrationService = false;
                    }
                    m_integrationService = null;
                }
                if (m_serviceFactory != null)
                {
                    m_serviceFactory = null;
                }
                // The device list is cleared under its lock, like every other access to it.
                lock (m_devices)
                {
                    m_devices.Clear();
                }
                logger.Debug("Jabra Dispose end");
            }
            catch (Exception e)
            {
                logger.Error("Exception stopping Jabra" + e.ToString());
            }
        }

        /// <summary>
        /// True if the device is plugged.
        /// </summary>
        public virtual bool IsAvailable
        {
            // True as soon as any headset with a ParentInstanceId is known, whether or not one has
            // been activated.
            get
            {
                var result = false;
                lock (m_devices)
                {
                    result = m_devices.Count > 0;
                }
                return result;
            }
        }

        /// <summary>
        /// The controller name.
        /// </summary>
        public string Name
        {
            get { return NAME; }
        }

        /// <summary>
        /// The audio device name of the current activated device.
        /// </summary>
        public string ActiveDeviceName
        {
            get
            {
                // The name comes from GetAudioDeviceName, so Name is preferred and AudioDeviceName
                // is the fallback. Returns empty when nothing is activated.
                if (m_currentDevice != null)
                {
                    return GetAudioDeviceName(m_currentDevice);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The list of audio device names available to this controller.
        /// </summary>
        public List<string> DeviceNameList
        {
            get
            {
                // Builds a new list on every read, copying under the lock. Devices whose names are
                // both empty are skipped. Two headsets with the same name both appear, as
                // identical entries.
                var list = new List<string>();
                lock (m_devices)
                {
                    foreach (IDevice device in m_devices.Values)
                    {
                        var deviceName = GetAudioDeviceName(device);
                        if (!string.IsNullOrEmpty(deviceName))
                        {
                            list.Add(deviceName);
                        }
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Notifies of a headset event.
        /// </summary>
        public event ControllerDeviceEventHandler OnControllerDeviceEvent;

        /// <summary>
        /// Notifies of a call event.
        /// </summary>
        public event ControllerCallEventHandler OnControllerCallEvent;

        /// <summary>
        /// Connects the controller to the service.
        /// </summary>
        /// <param name="clientName">The client name.</param>
        public void Connect(string clientName)
        {
            logger.Debug("Connect");
            if (m_integrationService != null)
            {
                m_isConnectedToIntegrationService = m_integrationService.ConnectClient(m_guid, clientName, new Version(1, 0, 0, 0));
                logger.Debug("IsConnectedToIntegrationService: " + m_isConnectedToIntegrationService);
            }
            logger.Debug("Connect end");
        }

        /// <summary>
        /// Disconnects the controller from the service.
        /// </summary>
        public void Disconnect()
        {
            logger.Debug("Disconnect");
            // Acts only if Connect succeeded. The client is marked not ready before it is
            // disconnected.
            if (m_integrationService != null && m_isConnectedToIntegrationService)
            {
                m_integrationService.ClientState = ClientStateId.NotReadyForTelephony;
                m_integrationService.DisconnectClient(m_guid);
                m_isConnectedToIntegrationService = false;
            }
            logger.Debug("Disconnect end");
        }

        /// <summary>
        /// Activates the device.
        /// </summary>
        /// <param name="deviceName">The device name.</param>
        /// <returns>True if the device was activated.</returns>
        public bool Activate(string deviceName)
        {
            // Any exception outside the HID step is logged and turned into a false return.
            try
            {
                logger.Debug("Activate - Device name: " + deviceName);

                IDevice foundDevice = null;
                lock (m_devices)
                {
                    // Matching is case-insensitive on the GetAudioDeviceName result, and the first
                    // match in dictionary order wins. For example, "Jabra Evolve" finds a device
                    // named "JABRA EVOLVE". If two headsets share a name, only one of them can
                    // ever be chosen.
                    if (m_devices.Count > 0)
                    {
                        logger.Debug("Activate - Count: " + m_devices.Count + ", looking for: " + deviceName);
                        foreach (IDevice device in m_devices.Values)
                        {
                            var value = GetAudioDeviceName(device);
                            logger.Debug("Activate - Foreach Device: " + value);
                            // A null deviceName throws here when ToLowerInvariant is called on it.
                            // The outer catch turns that into false.
                            if (deviceName.ToLowerInvariant() == value.ToLowerInvariant())
                            {
                                foundDevice = device;
                                break;
                            }
                        }
                    }
                }

                // When no device matches, the previously activated device, if any, stays current.
                if (foundDevice == null)
                {
                    logger.Debug("Activate end - Device not found.");
                    return false;
                }
                // Replaces any earlier activation without deactivating it first. The call state
                // for the new device is reset below.
                m_currentDevice = foundDevice;

                // The HID mode switch has its own try, so a failure there is only logged and
                // activation still succeeds. The switch to GnHid happens only when the device
                // supports it and is not already in that mode.
                try
                {
                    var curHid = m_currentDevice.GetHidWorkingState();
                    var isGnHidSupported = m_currentDevice.IsGnHidStdHidSupported;

                    logger.Debug("Activate - Current HID state: " + curHid + ", GnHidStdHidSupported: " + isGnHidSupported);

                    if (isGnHidSupported && curHid != HidState.GnHid)
                    {
                        var result = m_currentDevice.SetHidWorkingState(HidState.GnHid);
                        logger.Debug("Activate - HID state set to GN_HID. Result: " + result);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Activate - Error while setting HID state to GN: " + e.ToString());
                }

                // If the client is connected, the integration service is told ReadyForTelephony,
                // since m_currentDevice is now set.
                UpdateJabraIntegrationService();

                // Drops call ids and returns to Idle. The mute, hook and in-use flags are left as
                // they were.
                ResetCallControlState();

                logger.Debug("Activate end - ProductID: " + m_currentDevice.ProductId);
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Activate Exception: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deactivates the device.
        /// </summary>
        public void Deactivate()
        {
            logger.Debug("Deactivate");
            // Does nothing when no device is active. The call state is reset before the device is
            // cleared, and the integration service is then told NotReadyForTelephony. No ringer or
            // hook command is sent to the headset.
            if (m_currentDevice != null)
            {
                ResetCallControlState();

                m_currentDevice = null;

                UpdateJabraIntegrationService();
            }
            logger.Debug("Deactivate end");
        }

        /// <summary>
        /// Mutes the microphone.
        /// </summary>
        public void Mute()
        {
            logger.Debug("Mute");

            // Throws when no device is activated, before any state changes.
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            try
            {
                // When the flag already says muted, nothing is sent to the headset, whatever the
                // headset's own state.
                if (m_bMuted)
                {
                    logger.Debug("Device already muted.");
                }
                else
                {
                    // The flag is set before the device write, so when another softphone holds the
                    // headset only the flag changes.
                    m_bMuted = true;

                    if (m_bInUseByOther)
                    {
                        logger.Debug("Not proceeding with 'SetMicrophoneMuted' because the device is in use by other softphone.");
                        return;
                    }

                    m_currentDevice.SetMicrophoneMuted(true);
                }
            }
            catch (Exception e)
            {
                logger.Error("SetMicrophoneMuted Exception: " + e.ToString());
                // Restores the flag to unmuted and rethrows to the caller.
                m_bMuted = false;
                throw e;
            }
        }

        /// <summary>
        /// Unmutes the microphone.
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
                // Mirror of Mute: only a muted flag leads to a device write, and the flag is
                // cleared first.
                if (m_bMuted)
                {
                    m_bMuted = false;

                    if (m_bInUseByOther)
                    {
                        logger.Debug("Not proceeding with 'SetMicrophoneMuted' because the device is in use by other softphone.");
                        return;
                    }

                    m_currentDevice.SetMicrophoneMuted(false);
                }
                else
                {
                    logger.Debug("Device already unmuted.");
                }
            }
            catch (Exception e)
            {
                logger.Error("SetMicrophoneMuted Exception: " + e.ToString());
                // Restores the muted flag and rethrows.
                m_bMuted = true;
                throw e;
            }
        }

        /// <summary>
        /// Indicates to the controller that an incoming call has started.
        /// </summary>
        /// <param name="callId">The opaque call identifier.</param>
        /// <param name="caller">The caller number.</param>
        public void IncomingCall(string callId, string caller)
        {
            logger.Debug("IncomingCall - CallId: " + callId + ", caller: " + caller);

            // Like every call method, throws when nothing is activated.
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            var ccs = GetCallControlState();
            switch (ccs)
            {
                // From Idle, the ringer starts unless another softphone holds the headset. The
                // state then moves to IncomingCall and the id is recorded either way. If SetRinger
                // throws, state and id stay unchanged and the exception reaches the caller.
                case CallControlState.Idle:
                    try
                    {
                        logger.Debug("IncomingCall - Start ringer.");

                        if (m_bInUseByOther)
                        {
                            logger.Debug("Not proceeding with 'SetRinger' because the device is in use by other softphone.");
                        }
                        else
                        {
                            m_currentDevice.SetRinger(true);
                            // Marks the headset as driven by this controller, so the LineBusy
                            // signal caused by our own ringing is not read as another softphone.
                            m_bInUseByMe = true;
                        }
                        SetCallControlState(CallControlState.IncomingCall);
                        m_sPrimaryCallId = callId;
                    }
                    catch (Exception e)
                    {
                        logger.Error("SetRinger Exception: " + e.ToString());
                        throw e;
                    }
                    break;
                case CallControlState.IncomingCall:
                    // A repeated notice with a different id replaces the stored id without
                    // touching the ringer.
                    if (m_sPrimaryCallId == callId)
                    {
                        logger.Debug("IncomingCall - The call '" + callId + "' is already ringing.");
                    }
                    else
                    {
                        logger.Debug("IncomingCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                        m_sPrimaryCallId = callId;
                    }
                    break;
                // An incoming notice during an outgoing call is only logged.
                case CallControlState.OutgoingCall:
                    logger.Debug("IncomingCall - Unexpected incoming call while in state '" + ccs + "'.");
                    break;
                // A second call during a connected or held call moves to TwoCalls. The existing id
                // becomes secondary and the new one primary; no ringer is started. Example:
                // connected "A", then IncomingCall("B") gives primary "B" and secondary "A".
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    SetCallControlState(CallControlState.TwoCalls);
                    m_sSecondaryCallId = m_sPrimaryCallId;
                    m_sPrimaryCallId = callId;
                    logger.Debug("IncomingCall - Two calls. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    break;
                // A third call is only logged; the two stored ids are kept.
                case CallControlState.TwoCalls:
                    logger.Debug("IncomingCall - Unexpected incoming call while in state '" + ccs + "'.");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Indicates to the controller that an outgoing call has started.
        /// </summary>
        /// <param name="callId">The opaque call identifier.</param>
        /// <param name="callee">The callee number.</param>
        public void OutgoingCall(string callId, string callee)
        {
            logger.Debug("OutgoingCall - CallId: " + callId + ", callee: " + callee);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            var ccs = GetCallControlState();
            switch (ccs)
            {
                // From Idle, the headset goes off hook unless another softphone holds it.
                // m_bOffHook is set in both cases, then the state and id are recorded. A throw
                // from SetHookState leaves state and id unchanged and is rethrown.
                case CallControlState.Idle:
                    try
                    {
                        logger.Debug("OutgoingCall - Off hook.");

                        if (m_bInUseByOther)
                        {
                            logger.Debug("Not proceeding with 'SetHookState' because the device is in use by other softphone.");
                        }
                        else
                        {
                            m_currentDevice.SetHookState(true);
                            m_bInUseByMe = true;
                        }
                        m_bOffHook = true;

                        SetCallControlState(CallControlState.OutgoingCall);
                        m_sPrimaryCallId = callId;
                    }
                    catch (Exception e)
                    {
                        logger.Error("SetHookState Exception: " + e.ToString());
                        throw e;
                    }
                    break;
                case CallControlState.OutgoingCall:
                    // Same duplicate and id-change handling as IncomingCall, for the ringing-back
                    // phase.
                    if (m_sPrimaryCallId == callId)
                    {
                        logger.Debug("OutgoingCall - The call '" + callId + "' is already ringing back.");
                    }
                    else
                    {
                        logger.Debug("OutgoingCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                        m_sPrimaryCallId = callId;
                    }
                    break;
                // An outgoing notice while the headset is ringing is only logged.
                case CallControlState.IncomingCall:
                    logger.Debug("OutgoingCall - Unexpected outgoing call while in state '" + ccs + "'.");
                    break;
                // Same two-call transition as in IncomingCall: the current call becomes secondary.
                // Example: held "A", then OutgoingCall("C") gives primary "C" and secondary "A".
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    SetCallControlState(CallControlState.TwoCalls);
                    m_sSecondaryCallId = m_sPrimaryCallId;
                    m_sPrimaryCallId = callId;
                    logger.Debug("OutgoingCall - Two calls. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    break;
                case CallControlState.TwoCalls:
                    logger.Debug("OutgoingCall - Unexpected outgoing call while in state '" + ccs + "'.");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Indicates to the controller that a call has connected. This includes an incoming
        /// call that was answered, or an outgoing call that the far side answered.
        /// </summary>
        /// <param name="callId">The opaque call identifier.</param>
        public void ConnectedCall(string callId)
        {
            logger.Debug("ConnectedCall - CallId: " + callId);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            var ccs = GetCallControlState();
            switch (ccs)
            {
                // Idle and IncomingCall share the off-hook path. Coming from IncomingCall, the id
                // is updated and the ringer stopped first, so ringing ends before the hook change.
                // A throw from SetHookState is rethrown with the state not yet changed.
                case CallControlState.Idle:
                case CallControlState.IncomingCall:
                    if (ccs == CallControlState.IncomingCall)
                    {
                        if (callId != m_sPrimaryCallId)
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                            m_sPrimaryCallId = callId;
                        }
                        InternalStopRinging();
                    }
                    try
                    {
                        logger.Debug("ConnectedCall - Off hook.");

                        if (m_bInUseByOther)
                        {
                            logger.Debug("Not proceeding with 'SetHookState' because the device is in use by other softphone.");
                        }
                        else
                        {
                            m_currentDevice.SetHookState(true);
                            m_bInUseByMe = true;
                        }
                        m_bOffHook = true;

                        SetCallControlState(CallControlState.ConnectedCall);
                    }
                    catch (Exception e)
                    {
                        logger.Error("SetHookState Exception: " + e.ToString());
                        throw e;
                    }

                    break;
                case CallControlState.OutgoingCall:
                // From OutgoingCall or HeldCall the headset is already off hook, so only the id
                // and state change and no device write is made.
                case CallControlState.HeldCall:
                    if (m_sPrimaryCallId != callId)
                    {
                        logger.Debug("ConnectedCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                        m_sPrimaryCallId = callId;
                    }
                    SetCallControlState(CallControlState.ConnectedCall);
                    break;
                case CallControlState.ConnectedCall:
                    // A repeat for an already connected call changes nothing except a differing
                    // id.
                    if (m_sPrimaryCallId == callId)
                    {
                        logger.Debug("ConnectedCall - The call '" + callId + "' is already connected.");
                    }
                    else
                    {
                        logger.Debug("ConnectedCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                        m_sPrimaryCallId = callId;
                    }
                    break;
                case CallControlState.TwoCalls:
                    // In TwoCalls, connecting the call that is not primary swaps the two ids, so
                    // the connected call becomes primary. Example: primary "B", secondary "A",
                    // then ConnectedCall("A") gives primary "A" and secondary "B". The state stays
                    // TwoCalls.
                    if (m_sPrimaryCallId != callId)
                    {
                        m_sSecondaryCallId = m_sPrimaryCallId;
                        m_sPrimaryCallId = callId;
                    }
                    logger.Debug("ConnectedCall - Two calls. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Indicates to the controller that a call has held. This includes a call that is held
        /// for an attended transfer operation.
        /// </summary>
        /// <param name="callId">The opaque call identifier.</param>
        public void HeldCall(string callId)
        {
            logger.Debug("HeldCall - CallId: " + callId);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            var ccs = GetCallControlState();
            switch (ccs)
            {
                // A hold notice before any call is connected is only logged.
                case CallControlState.Idle:
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                    logger.Debug("HeldCall - Unexpected held call while in state '" + ccs + "'.");
                    break;
                // Moves a connected call to HeldCall. The hook state on the headset is not
                // changed.
                case CallControlState.ConnectedCall:
                    if (m_sPrimaryCallId != callId)
                    {
                        logger.Debug("HeldCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                        m_sPrimaryCallId = callId;
                    }
                    SetCallControlState(CallControlState.HeldCall);
                    break;
                case CallControlState.HeldCall:
                    if (m_sPrimaryCallId == callId)
                    {
                        logger.Debug("HeldCall - The call '" + callId + "' is already held.");
                    }
                    else
                    {
                        logger.Debug("HeldCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                        m_sPrimaryCallId = callId;
                    }
                    break;
                case CallControlState.TwoCalls:
                    // Holding the primary call swaps the ids, so the other call becomes primary.
                    // Example: primary "B", secondary "A", then HeldCall("B") gives primary "A"
                    // and secondary "B". Holding the secondary, or an unknown id, leaves the ids
                    // as they are, and the state stays TwoCalls.
                    if (m_sPrimaryCallId == callId)
                    {
                        m_sPrimaryCallId = m_sSecondaryCallId;
                        m_sSecondaryCallId = callId;
                        logger.Debug("HeldCall - Two calls. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    }
                    else if (m_sSecondaryCallId == callId)
                    {
                        logger.Debug("HeldCall - Two calls. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    }
                    else
                    {
                        logger.Debug("HeldCall - Unexpected held call with callId '" + callId + "'. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Indicates to the controller that a call has ended.
        /// </summary>
        /// <param name="callId">The opaque call identifier.</param>
        public void EndedCall(string callId)
        {
            logger.Debug("EndedCall - CallId: " + callId);

            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }

            var ccs = GetCallControlState();
            switch (ccs)
            {
                // An end notice while Idle is only logged.
                case CallControlState.Idle:
                    logger.Debug("EndedCall - Unexpected ended call while in state '" + ccs + "'.");
                    break;
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    // In single-call states, a mismatched id is only logged; the call is ended
                    // regardless.
                    if (m_sPrimaryCallId != callId)
                    {
                        logger.Debug("EndedCall - CallId changed from '" + m_sPrimaryCallId + "' to '" + callId + "'.");
                    }

                    if (ccs == CallControlState.IncomingCall)
                    {
                        // Ringing is stopped only when the call was still ringing in.
                        InternalStopRinging();
                    }
                    // Clears mute so the next call starts unmuted. InternalUnmute logs device
                    // errors instead of throwing.
                    InternalUnmute();

                    try
                    {
                        logger.Debug("EndedCall - On hook.");

                        // The headset goes on hook unless another softphone holds it. Then the
                        // state returns to Idle and the primary id is cleared. A throw from
                        // SetHookState is rethrown with state and id unchanged.
                        if (m_bInUseByOther)
                        {
                            logger.Debug("Not proceeding with 'SetHookState' because the device is in use by other softphone.");
                        }
                        else
                        {
                            m_currentDevice.SetHookState(false);
                            m_bInUseByMe = false;
                        }
                        m_bOffHook = false;

                        SetCallControlState(CallControlState.Idle);
                        m_sPrimaryCallId = null;
                    }
                    catch (Exception e)
                    {
                        logger.Error("SetHookState Exception: " + e.ToString());
                        throw e;
                    }

                    break;
                case CallControlState.TwoCalls:
                    // Ending one of two calls collapses to ConnectedCall. Ending the primary
                    // promotes the secondary; ending the secondary keeps the primary. Example:
                    // primary "B", secondary "A", then EndedCall("B") leaves connected "A". An
                    // unknown id is logged, but the secondary is still dropped. The hook is not
                    // touched.
                    if (m_sPrimaryCallId == callId)
                    {
                        m_sPrimaryCallId = m_sSecondaryCallId;
                    }
                    else if (m_sSecondaryCallId != callId)
                    {
                        logger.Debug("EndedCall - Unexpected ended call with callId '" + callId + "'. Primary: " + m_sPrimaryCallId + ", secondary: " + m_sSecondaryCallId);
                    }
                    m_sSecondaryCallId = null;
                    SetCallControlState(CallControlState.ConnectedCall);
                    logger.Debug("EndedCall - Connected call: " + m_sPrimaryCallId);
                    break;
                default:
                    break;
            }
        }

        void FirstScanDone(object sender, EventArgs e)
        {
            // Only logged; device entries come from DeviceAdded.
            logger.Debug("FirstScanDone");
        }

        /// <summary>
        /// Devices with no ParentInstanceId are ignored, since that value is the dictionary key. A
        /// device whose key is already present keeps the first entry, but a DeviceConnected event
        /// is still raised. Exceptions are logged and not rethrown.
        /// </summary>
        void DeviceAdded(object sender, DeviceAddedEventArgs deviceAddedEventArgs)
        {
            try
            {
                var device = deviceAddedEventArgs.Device;
                if (device != null)
                {
                    if (string.IsNullOrEmpty(device.ParentInstanceId))
                    {
                        logger.Debug("DeviceAdded - Ignoring device without ParentInstanceId: " + GetAudioDeviceName(device));
                        return;
                    }
                    logger.Debug("DeviceAdded - Device: " + device.Name + ", AudioDeviceName: " + device.AudioDeviceName + ", ProductId: " + device.ProductId + ", ParentInstanceId: " + device.ParentInstanceId);

                    lock (m_devices)
                    {
                        if (!m_devices.ContainsKey(device.ParentInstanceId))
                        {
                            m_devices.Add(device.ParentInstanceId, device);
                        }
                    }

                    var deviceAudioName = GetAudioDeviceName(device);
                    // Raised after the lock is released, with the name from GetAudioDeviceName,
                    // which may be empty.
                    FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, deviceAudioName, DeviceEventType.DeviceConnected));
                }
            }
            catch (Exception e)
            {
                logger.Error("DeviceAdded Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Mirror of DeviceAdded. The DeviceDisconnected event is raised whether or not the device
        /// was in the dictionary.
        /// </summary>
        void DeviceRemoved(object sender, DeviceRemovedEventArgs deviceRemovedEventArgs)
        {
            try
            {
                var device = deviceRemovedEventArgs.Device;
                if (device != null)
                {
                    if (string.IsNullOrEmpty(device.ParentInstanceId))
                    {
                        logger.Debug("DeviceRemoved - Ignoring device without ParentInstanceId: " + GetAudioDeviceName(device));
                        return;
                    }
                    logger.Debug("DeviceRemoved - Device: " + device.Name + ", AudioDeviceName: " + device.AudioDeviceName + ", ProductId: " + device.ProductId + ", ParentInstanceId: " + device.ParentInstanceId);

                    lock (m_devices)
                    {
                        if (m_devices.ContainsKey(device.ParentInstanceId))
                        {
                            m_devices.Remove(device.ParentInstanceId);
                        }
                    }

                    // Removal of the active headset is matched by ParentInstanceId and handled
                    // like Deactivate: call state reset, device cleared, and the integration
                    // service told NotReadyForTelephony.
                    if (m_currentDevice != null && m_currentDevice.ParentInstanceId == device.ParentInstanceId)
                    {
                        logger.Debug("DeviceRemoved - Current Device removed");
                        ResetCallControlState();
                        m_currentDevice = null;
                        UpdateJabraIntegrationService();
                    }

                    var deviceAudioName = GetAudioDeviceName(device);
                    FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, deviceAudioName, DeviceEventType.DeviceDisconnected));
                }
            }
            catch (Exception e)
            {
                logger.Error("DeviceRemoved Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Prefers Name over AudioDeviceName and returns empty when both are empty. The device must
        /// not be null.
        /// </summary>
        string GetAudioDeviceName(IDevice device)
        {
            if (!string.IsNullOrEmpty(device.Name))
            {
                return device.Name;
            }
            if (!string.IsNullOrEmpty(device.AudioDeviceName))
            {
                return device.AudioDeviceName;
            }
            return string.Empty;
        }

        void RawButtonInput(object sender, RawButtonInputEventArgs e)
        {
            // Raw input is only logged; all reactions use the translated events.
            logger.Debug("Jabra RawButtonInput - DeviceId: " + e.DeviceId + ", Usage: " + e.Usage + ", UsagePage: " + e.UsagePage + ", Value: " + e.Value);
        }

        void TranslatedButtonInput(object sender, TranslatedButtonInputEventArgs e)
        {
            logger.Debug("Jabra TranslatedButtonInput - button: " + e.ButtonId + ", Value: " + e.Value);

            // Button events are ignored while no device is activated, including LineBusy, so the
            // in-use flag does not change then.
            if (m_currentDevice == null)
            {
                return;
            }

            switch (e.ButtonId)
            {
                case ButtonId.LineBusy:
                    // A true value marks the headset as busy with another softphone, unless this
                    // controller is ringing or off hook. A false or missing value clears that
                    // mark. A true value while m_bInUseByMe is set changes nothing.
                    if (e.Value.HasValue && e.Value.Value)
                    {
                        if (!m_bInUseByMe)
                        {
                            logger.Debug("The device is in use by other softphone.");
                            m_bInUseByOther = true;
                        }
                    }
                    else if (m_bInUseByOther)
                    {
                        logger.Debug("The device is no longer in use by other softphone.");
                        m_bInUseByOther = false;
                    }

                    break;
                case ButtonId.Mute:
                    {
                        if (m_bInUseByOther)
                        {
                            logger.Debug("Ignoring event because the device is in use by other softphone.");
                            return;
                        }
                        try
                        {
                            // A missing value counts as unmuted. The button's state is written
                            // back to the headset, and the DeviceMuted or DeviceUnmuted event is
                            // raised even if that write failed.
                            m_bMuted = e.Value.HasValue && e.Value.Value;
                            m_currentDevice.SetMicrophoneMuted(m_bMuted);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("SetMicrophoneMuted Exception: " + ex.ToString());
                        }

                        if (m_bMuted)
                        {
                            FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, GetAudioDeviceName(m_currentDevice), DeviceEventType.DeviceMuted));
                        }
                        else
                        {
                            FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, GetAudioDeviceName(m_currentDevice), DeviceEventType.DeviceUnmuted));
                        }
                    }
                    break;
                case ButtonId.RejectCall:
                    if (m_bInUseByOther)
                    {
                        logger.Debug("Ignoring event because the device is in use by other softphone.");
                        return;
                    }
                    // Only a true value during IncomingCall raises CallRejected, with the primary
                    // id. No local state changes here.
                    if (e.Value.HasValue && e.Value.Value && GetCallControlState() == CallControlState.IncomingCall)
                    {
                        FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallRejected, m_sPrimaryCallId));
                    }
                    break;
                case ButtonId.OffHook:
                    {
                        if (m_bInUseByOther)
                        {
                            logger.Debug("Ignoring event because the device is in use by other softphone.");
                            return;
                        }
                        // A missing value counts as on hook. Going off hook during IncomingCall
                        // raises CallAccepted. Going on hook raises CallEnded only if the last
                        // known state was off hook and the call state is past ringing. Example:
                        // ConnectedCall with m_bOffHook true, then a false value raises CallEnded.
                        // The value is stored in every case, and going on hook while ringing is
                        // not reported.
                        var value = e.Value.HasValue && e.Value.Value;
                        if (value)
                        {
                            if (GetCallControlState() == CallControlState.IncomingCall)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallAccepted, m_sPrimaryCallId));
                            }
                        }
                        else if (value != m_bOffHook && GetCallControlState() != CallControlState.Idle && GetCallControlState() != CallControlState.IncomingCall)
                        {
                            FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallEnded, m_sPrimaryCallId));
                        }
                        m_bOffHook = value;
                    }
                    break;
                case ButtonId.Hold:
                    {
                        if (m_bInUseByOther)
                        {
                            logger.Debug("Ignoring event because the device is in use by other softphone.");
                            return;
                        }
                        // The value is not checked; the event depends only on the call state.
                        // ConnectedCall raises CallHeld and HeldCall raises CallRetrieved, and in
                        // TwoCalls nothing is raised.
                        if (GetCallControlState() == CallControlState.ConnectedCall)
                        {
                            FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallHeld, m_sPrimaryCallId));
                        }
                        else if (GetCallControlState() == CallControlState.HeldCall)
                        {
                            FireControllerCallEvent(new ControllerCallEventArgs(this, GetAudioDeviceName(m_currentDevice), CallEventType.CallRetrieved, m_sPrimaryCallId));
                        }
                    }
                    break;
                default:
                    if (m_bInUseByOther)
                    {
                        logger.Debug("Ignoring event because the device is in use by other softphone.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Exceptions from subscribers are logged, not propagated, so device handling continues.
        /// With several subscribers, a throw in one skips those after it.
        /// </summary>
        void FireControllerDeviceEvent(ControllerDeviceEventArgs controllerDeviceEventArgs)
        {
            if (OnControllerDeviceEvent != null)
            {
                try
                {
                    OnControllerDeviceEvent(controllerDeviceEventArgs);
                }
                catch (Exception e)
                {
                    logger.Error("OnControllerDeviceEvent failure: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Same guarded invocation as FireControllerDeviceEvent, for call events.
        /// </summary>
        void FireControllerCallEvent(ControllerCallEventArgs controllerCallEventArgs)
        {
            if (OnControllerCallEvent != null)
            {
                try
                {
                    OnControllerCallEvent(controllerCallEventArgs);
                }
                catch (Exception e)
                {
                    logger.Error("OnControllerCallEvent failure: " + e.ToString());
                }
            }
        }

        private void UpdateJabraIntegrationService()
        {
            // Does nothing unless Connect succeeded. The client is ready for telephony exactly
            // when a device is activated.
            if (m_isConnectedToIntegrationService)
            {
                if (m_currentDevice != null)
                {
                    m_integrationService.ClientState = ClientStateId.ReadyForTelephony;
                    logger.Debug(string.Format("UpdateJabraIntegrationService: ReadyForTelephony - device: {0}, AudioDeviceName: {1}, ProductId: {2}, ParentInstanceId: {3}", m_currentDevice.Name, m_currentDevice.AudioDeviceName, m_currentDevice.ProductId, m_currentDevice.ParentInstanceId));
                }
                else
                {
                    m_integrationService.ClientState = ClientStateId.NotReadyForTelephony;
                    logger.Debug("UpdateJabraIntegrationService: NotReadyForTelephony");
                }
            }
        }

        /// <summary>
        /// Clears both call ids and returns to Idle without sending anything to the headset.
        /// </summary>
        private void ResetCallControlState()
        {
            m_sPrimaryCallId = null;
            m_sSecondaryCallId = null;
            SetCallControlState(CallControlState.Idle);
        }

        /// <summary>
        /// Used by EndedCall. Unlike Unmute, it needs no activated device to avoid throwing, never
        /// throws, and clears the flag even when the write is skipped or fails.
        /// </summary>
        private void InternalUnmute()
        {
            if (m_currentDevice != null)
            {
                try
                {
                    m_bMuted = false;

                    if (m_bInUseByOther)
                    {
                        logger.Debug("Not proceeding with 'SetMicrophoneMuted' because the device is in use by other softphone.");
                        return;
                    }

                    m_currentDevice.SetMicrophoneMuted(false);
                }
                catch (Exception e)
                {
                    logger.Error("SetMicrophoneMuted Exception: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Unlike IncomingCall, device failures here are only logged. m_bInUseByMe is cleared only
        /// after a successful ringer write; ConnectedCall sets it again when it takes the headset
        /// off hook.
        /// </summary>
        private void InternalStopRinging()
        {
            if (m_currentDevice != null)
            {
                try
                {
                    if (m_bInUseByOther)
                    {
                        logger.Debug("Not proceeding with 'SetRinger' because the device is in use by other softphone.");
                        return;
                    }

                    m_currentDevice.SetRinger(false);
                    m_bInUseByMe = false;
                }
                catch (Exception e)
                {
                    logger.Error("SetRinger Exception: " + e.ToString());
                }
            }
        }

        private CallControlState GetCallControlState()
        {
            // Reads under the lock shared with SetCallControlState.
            lock (m_callControlLock)
            {
                return m_callControlState;
            }
        }

        private void SetCallControlState(CallControlState callControlState)
        {
            lock (m_callControlLock)
            {
                // Setting the current state again is a no-op and is not logged.
                if (m_callControlState != callControlState)
                {
                    logger.Debug("Switching CallControlState from '" + m_callControlState + "' to '" + callControlState + "'.");
                    m_callControlState = callControlState;
                }
            }
        }
    }
}
