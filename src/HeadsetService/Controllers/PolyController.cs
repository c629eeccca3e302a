/*
 * Drives a headset through the Plantronics COM session API. It registers a session, tracks the one
 * device the hub reports as active, and mirrors the host application's call lifecycle onto that
 * headset as call commands. It also turns headset call actions and mute changes back into
 * controller events. The expected order is: construct (subscribes to device add/remove), Connect
 * (registers the session, subscribes to call events, scans for a device), Activate with the
 * reported product name, the call and mute methods, then Deactivate, Disconnect and Dispose. Calls
 * are tracked by a small state machine over CallControlState with at most a primary and a
 * secondary PolyCall. COM callbacks and the public methods share the device fields, the two call
 * slots and m_bMuted, but only the state enum is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Interop.Plantronics;
using NLog;

namespace HeadsetService.Controllers
{
    public class PolyController: IController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly string NAME = "Poly";

        /// <summary>
        /// Local view of the headset mute state. Mute and Unmute use it to skip redundant device
        /// writes, and the CallState_MuteON/OFF handlers use it so a DeviceMuted or DeviceUnmuted
        /// event is raised only on an actual change.
        /// </summary>
        private bool m_bMuted;

        /// <summary>
        /// Session filled by Register in Connect and cleared by Disconnect; every call command and
        /// active-device lookup goes through it, so those paths need Connect to have run.
        /// </summary>
        private COMSession m_session;
        private ICOMSessionManager m_sessionManager;
        /// <summary>
        /// The same COM object as m_sessionManager, cast to its event interface so the device
        /// add/remove handler can be attached and later detached.
        /// </summary>
        private ICOMSessionManagerEvents_Event m_sessionManagerEvents;
        /// <summary>
        /// The session cast to its call-event interface; kept so Disconnect can detach the handler
        /// before unregistering.
        /// </summary>
        private ICOMCallEvents_Event m_callEvents;
        /// <summary>
        /// Device the client activated. It is either null or the same object as m_hubActiveDevice
        /// (ReplaceHubActiveDevice keeps them in step), and every call and mute method throws while
        /// it is null.
        /// </summary>
        private PolyDevice m_currentDevice;
        /// <summary>
        /// Device the hub currently reports as active, found by FirstScan and refreshed on every
        /// add/remove event; it is the only device this controller lists or lets the client
        /// activate.
        /// </summary>
        private PolyDevice m_hubActiveDevice;
        private readonly object m_callControlLock = new object();
        /// <summary>
        /// Read and written only through GetCallControlState and SetCallControlState, which take
        /// m_callControlLock.
        /// </summary>
        private CallControlState m_callControlState;
        /// <summary>
        /// The call the current state describes; in TwoCalls it is the call last made active by
        /// ConnectedCall, or the survivor promoted by EndedCall.
        /// </summary>
        private PolyCall m_primaryCall;
        /// <summary>
        /// Set only in TwoCalls and cleared when either of the two calls ends.
        /// </summary>
        private PolyCall m_secondaryCall;

        /// <summary>
        /// Available means the hub reported an active device, whether or not the client has
        /// activated it.
        /// </summary>
        public virtual bool IsAvailable => (m_hubActiveDevice != null);

        public string Name => NAME;

        public string ActiveDeviceName
        {
            get
            {
                if (m_currentDevice != null)
                {
                    return m_currentDevice.ProductName;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Holds zero or one name, because only the hub's active device is tracked.
        /// </summary>
        public List<string> DeviceNameList
        {
            get
            {
                List<string> deviceNames = new List<string>();

                if (m_hubActiveDevice != null)
                {
                    deviceNames.Add(m_hubActiveDevice.ProductName);
                }
                return deviceNames;
            }
        }

        public event ControllerDeviceEventHandler OnControllerDeviceEvent;
        public event ControllerCallEventHandler OnControllerCallEvent;

        /// <summary>
        /// Subscribes to device add/remove as soon as the manager exists, so device events can
        /// arrive before Connect. In that case GetHubActiveDevice has no session, its exception is
        /// caught, and the handler finds no device.
        /// </summary>
        public PolyController()
        {
            logger.Debug("PolyController constructor");
            m_sessionManager = new COMSessionManager();
            m_sessionManagerEvents = (ICOMSessionManagerEvents_Event)m_sessionManager;
            m_sessionManagerEvents.onDeviceStateChanged += SessionManagerEvents_onDeviceStateChanged;
            logger.Debug("PolyController constructor end");
        }

        /// <summary>
        /// Disconnects first so the session is unregistered while the manager is still referenced,
        /// then detaches the device handler. Any exception is logged and swallowed, so disposal
        /// never throws to the caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                logger.Debug("Poly Dispose");
                Disconnect();
                if (m_sessionManagerEvents != null)
                {
                    m_sessionManagerEvents.onDeviceStateChanged -= SessionManagerEvents_onDeviceStateChanged;
                    m_sessionManagerEvents = null;
                }
                m_sessionManager = null;
                logger.Debug("Poly Dispose end");
            }
            catch (Exception e)
            {
                logger.Error("Exception stopping Poly" + e.ToString());
            }
        }

        /// <summary>
        /// Register fills m_session, the call-event handler is attached to that session, and only
        /// then does FirstScan query and announce the active device. Exceptions from Register
        /// propagate to the caller.
        /// </summary>
        public void Connect(string clientName)
        {
            logger.Debug("Connect");
            m_sessionManager.Register(clientName, out m_session);
            m_callEvents = (ICOMCallEvents_Event)m_session;
            m_callEvents.onCallStateChanged += CallEvents_onCallStateChanged;
            FirstScan();
            logger.Debug("Connect end");
        }

        /// <summary>
        /// Does nothing when no session is registered, so calling it before Connect or twice is
        /// harmless. It leaves the device fields and tracked calls as they are.
        /// </summary>
        public void Disconnect()
        {
            logger.Debug("Disconnect");
            if (m_session != null)
            {
                m_callEvents.onCallStateChanged -= CallEvents_onCallStateChanged;
                m_callEvents = null;
                m_sessionManager.Unregister(m_session);
                m_session = null;
            }
            logger.Debug("Disconnect end");
        }

        /// <summary>
        /// Only the hub's active device can be activated. Its product name is compared
        /// case-insensitively, so "HEADSET A" matches "headset a". A successful activation forgets
        /// any tracked calls and returns the state to Idle.
        /// </summary>
        public bool Activate(string deviceName)
        {
            try
            {
                logger.Debug("Activate - Device name: " + deviceName);
                // A null deviceName throws inside the try, is logged, and also yields false.
                if (m_hubActiveDevice == null ||
                    m_hubActiveDevice.ProductName.ToLowerInvariant() != deviceName.ToLowerInvariant())
                {
                    logger.Debug("Activate end - Device not found.");
                    return false;
                } 
                
                m_currentDevice = m_hubActiveDevice;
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

        public void Deactivate()
        {
            logger.Debug("Deactivate");
            if (m_currentDevice != null)
            {
                ResetCallControlState();
                m_currentDevice = null;
            }
            logger.Debug("Deactivate end");
        }

        /// <summary>
        /// The flag is set before the device write, so a CallState_MuteON event for this change
        /// finds it already set and raises no DeviceMuted event. If the write throws, the flag is
        /// restored and the exception is rethrown.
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
                // Decided by the local flag alone; the device is not queried.
                if (m_bMuted)
                {
                    logger.Debug("Device already muted.");
                }
                else
                {
                    m_bMuted = true;
                    m_currentDevice.Device.DeviceListener.mute = true;
                }
            }
            catch (Exception e)
            {
                logger.Error("Set DeviceListener.mute Exception: " + e.ToString());
                m_bMuted = false;
                throw e;
            }
        }

        /// <summary>
        /// Mirror of Mute: the flag is cleared before the device write and restored to true if the
        /// write throws.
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
                    m_currentDevice.Device.DeviceListener.mute = false;
                }
                else
                {
                    logger.Debug("Device already unmuted.");
                }
            }
            catch (Exception e)
            {
                logger.Error("Set DeviceListener.mute Exception: " + e.ToString());
                m_bMuted = true;
                throw e;
            }
        }

        /// <summary>
        /// Announces a ringing call to the headset. From Idle, ConnectedCall or HeldCall it creates
        /// a new PolyCall and sends IncomingCall. The call becomes the primary when idle or when no
        /// primary is tracked; otherwise it becomes the secondary and the state moves to TwoCalls.
        /// A repeat while ringing only updates the host id, and a call arriving while dialling out
        /// or with two calls is logged and ignored.
        /// </summary>
        public void IncomingCall(string callId, string caller)
        {
            logger.Debug("IncomingCall - CallId: " + callId + ", caller: " + caller);
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }
            var controlState = GetCallControlState();
            switch (controlState)
            {
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                case CallControlState.Idle:
                    try
                    {
                        PolyCall call = new PolyCall(callId);
                        logger.Debug("IncomingCall - Creating Poly Call - PolyCallId: " + call.PolyCallId);
                        m_session.GetCallCommand().IncomingCall(call,
                            new PolyContact(caller),
                            CallRingTone.RingTone_Unknown,
                            CallAudioRoute.AudioRoute_ToHeadset);
                        // Example: ConnectedCall with primary "A", then IncomingCall("B") puts B
                        // in the secondary slot and moves to TwoCalls, with A left as primary and
                        // not held.
                        if (CallControlState.Idle == controlState || null == m_primaryCall)
                        {
                            m_primaryCall = call;
                            SetCallControlState(CallControlState.IncomingCall);
                        }
                        else
                        {
                            m_secondaryCall = call;
                            SetCallControlState(CallControlState.TwoCalls);
                            logger.Debug("IncomingCall - Two calls. Primary: " + m_primaryCall.CallId +
                                         ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("IncomingCall Exception: " + e.ToString());
                        throw e;
                    }
                    break;
                // The same id again is a no-op. A different id is treated as the host renaming the
                // ringing call: the existing PolyCall keeps its PolyCallId, so the headset still
                // recognises it, and only CallId changes.
                case CallControlState.IncomingCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("IncomingCall - The call '" + callId + "' is already ringing.");
                        }
                        else
                        {
                            logger.Debug("IncomingCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                    }
                    break;
                case CallControlState.OutgoingCall:
                case CallControlState.TwoCalls:
                    logger.Debug("IncomingCall - Unexpected incoming call while in state '" + controlState + "'.");
                    break;
            }
        }

        /// <summary>
        /// Same structure as IncomingCall but sends OutgoingCall and enters OutgoingCall. A repeat
        /// while dialling only updates the id, and an outgoing call while ringing or with two calls
        /// is ignored.
        /// </summary>
        public void OutgoingCall(string callId, string callee)
        {
            logger.Debug("OutgoingCall - CallId: " + callId + ", callee: " + callee);
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }
            var controlState = GetCallControlState();
            switch (controlState)
            {
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                case CallControlState.Idle:
                    try
                    {
                        PolyCall call = new PolyCall(callId);
                        logger.Debug("OutgoingCall - Creating Poly Call - PolyCallId: " + call.PolyCallId);
                        m_session.GetCallCommand().OutgoingCall(call, new PolyContact(callee), CallAudioRoute.AudioRoute_ToHeadset);
                        // Starting a second call while one is connected or held gives TwoCalls
                        // with the new call as secondary.
                        if (CallControlState.Idle == controlState || null == m_primaryCall)
                        {
                            m_primaryCall = call;
                            SetCallControlState(CallControlState.OutgoingCall);
                        }
                        else
                        {
                            m_secondaryCall = call;
                            SetCallControlState(CallControlState.TwoCalls);
                            logger.Debug("OutgoingCall - Two calls. Primary: " + m_primaryCall.CallId +
                                         ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("OutgoingCall Exception: " + e.ToString());
                        throw e;
                    }
                    break;
                // Renaming works as in IncomingCall; the PolyCallId the headset knows is kept.
                case CallControlState.OutgoingCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("OutgoingCall - The call '" + callId + "' is already ringing back.");
                        }
                        else
                        {
                            logger.Debug("OutgoingCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                    }
                    break;
                case CallControlState.IncomingCall:
                case CallControlState.TwoCalls:
                    logger.Debug("OutgoingCall - Unexpected outgoing call while in state '" + controlState + "'.");
                    break;
            }
        }

        /// <summary>
        /// Moves the named call to connected on the headset. From Idle, the call was never
        /// announced, so it is inserted. From ringing or dialling it is answered, and from HeldCall
        /// it is resumed. In ConnectedCall only the id may be renamed. In TwoCalls the named call
        /// is made primary and active. A mismatched id in the single-call states is taken as a
        /// rename of the primary.
        /// </summary>
        public void ConnectedCall(string callId)
        {
            logger.Debug("ConnectedCall - CallId: " + callId);
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }
            var controlState = GetCallControlState();
            switch (controlState)
            {
                case CallControlState.Idle:
                    try
                    {
                        PolyCall call = new PolyCall(callId);
                        logger.Debug("ConnectedCall - Inserting Poly Call - PolyCallId: " + call.PolyCallId);
                        // Inserted with an empty contact name because this method receives no
                        // party for the call.
                        m_session.GetCallCommand().InsertCall(call, new PolyContact(string.Empty));
                        m_primaryCall = call;
                        SetCallControlState(CallControlState.ConnectedCall);
                    }
                    catch (Exception e)
                    {
                        logger.Error("InsertCall Exception: " + e.ToString());
                        throw e;
                    }
                    break;
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                        try
                        {
                            logger.Debug("ConnectedCall - Answering Poly Call - PolyCallId: " + m_primaryCall.PolyCallId);
                            m_session.GetCallCommand().AnsweredCall(m_primaryCall);
                            SetCallControlState(CallControlState.ConnectedCall);
                        }
                        catch (Exception e)
                        {
                            logger.Error("AnsweredCall Exception: " + e.ToString());
                            throw e;
                        }
                    }
                    break;
                case CallControlState.HeldCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                        try
                        {
                            logger.Debug("ConnectedCall - Resuming Poly Call - PolyCallId: " + m_primaryCall.PolyCallId);
                            m_session.GetCallCommand().ResumeCall(m_primaryCall);
                            // Held is cleared after the resume so the TwoCalls and EndedCall logic
                            // later read the right hold state.
                            m_primaryCall.Held = false;
                            SetCallControlState(CallControlState.ConnectedCall);
                        }
                        catch (Exception e)
                        {
                            logger.Error("ResumeCall Exception: " + e.ToString());
                            throw e;
                        }
                    }
                    break;
                case CallControlState.ConnectedCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("ConnectedCall - The call '" + callId + "' is already connected.");
                        }
                        else
                        {
                            logger.Debug("ConnectedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                    }
                    break;
                // The call named connected must become primary; if it is the secondary, the slots
                // swap. Then the other call is held unless already held, and the primary is
                // resumed if it was held or answered if it never was. Example: primary A
                // connected, secondary B ringing, ConnectedCall("B") swaps the slots, holds A and
                // answers B. The state stays TwoCalls.
                case CallControlState.TwoCalls:
                    if (null != m_primaryCall && null != m_secondaryCall)
                    {
                        bool bHandled = false;
                        if (m_primaryCall.CallId == callId)
                        {
                            bHandled = true;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            PolyCall call = m_secondaryCall;
                            m_secondaryCall = m_primaryCall;
                            m_primaryCall = call;
                            bHandled = true;
                        }
                        if (bHandled)
                        {
                            try
                            {
                                // Held records what this class has told the headset, so the hold
                                // command is sent only once per call.
                                if (false == m_secondaryCall.Held)
                                {
                                    logger.Debug("ConnectedCall - Holding Poly Call - PolyCallId: " + m_secondaryCall.PolyCallId);
                                    m_session.GetCallCommand().HoldCall(m_secondaryCall);
                                    m_secondaryCall.Held = true;
                                }
                                if (true == m_primaryCall.Held)
                                {
                                    logger.Debug("ConnectedCall - Resuming Poly Call - PolyCallId: " + m_primaryCall.PolyCallId);
                                    m_session.GetCallCommand().ResumeCall(m_primaryCall);
                                    m_primaryCall.Held = false;
                                }
                                else
                                {
                                    logger.Debug("ConnectedCall - Answering Poly Call - PolyCallId: " + m_primaryCall.PolyCallId);
                                    m_session.GetCallCommand().AnsweredCall(m_primaryCall);
                                }
                                logger.Debug("ConnectedCall - Two calls. Primary: " + m_primaryCall.CallId +
                                             ", secondary: " + m_secondaryCall.CallId);
                            }
                            catch (Exception e)
                            {
                                logger.Error("ResumeCall Exception: " + e.ToString());
                                throw e;
                            }
                        }
                        else
                        {
                            // An id matching neither call is logged and nothing is sent.
                            logger.Debug("ConnectedCall - Unexpected connected call with callId '" + callId + "'. Primary: " + m_primaryCall.CallId +
                                         ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Puts the named call on hold. From ConnectedCall the primary is held and the state
        /// becomes HeldCall. In HeldCall only a rename can happen. In TwoCalls the matching call is
        /// held without swapping slots or changing state, so the primary may end up held while the
        /// secondary is still active. Holds during ringing, dialling or Idle are ignored.
        /// </summary>
        public void HeldCall(string callId)
        {
            logger.Debug("HeldCall - CallId: " + callId);
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }
            var controlState = GetCallControlState();
            switch (controlState)
            {
                case CallControlState.Idle:
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                    logger.Debug("HeldCall - Unexpected held call while in state '" + controlState + "'.");
                    break;
                case CallControlState.ConnectedCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("HeldCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                        try
                        {
                            logger.Debug("HeldCall - Holding Poly Call - PolyCallId: " + m_primaryCall.PolyCallId);
                            m_session.GetCallCommand().HoldCall(m_primaryCall);
                            m_primaryCall.Held = true;
                            SetCallControlState(CallControlState.HeldCall);
                        }
                        catch (Exception e)
                        {
                            logger.Error("HoldCall Exception: " + e.ToString());
                            throw e;
                        }
                    }
                    break;
                case CallControlState.HeldCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId == callId)
                        {
                            logger.Debug("HeldCall - The call '" + callId + "' is already held.");
                        }
                        else
                        {
                            logger.Debug("HeldCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                    }
                    break;
                case CallControlState.TwoCalls:
                    if (null != m_primaryCall && null != m_secondaryCall)
                    {
                        PolyCall heldCall = null;
                        if (m_primaryCall.CallId == callId)
                        {
                            heldCall = m_primaryCall;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            heldCall = m_secondaryCall;
                        }
                        if (null != heldCall)
                        {
                            try
                            {
                                // Skips the command if this class already held the call, so
                                // repeated HeldCall reports send one hold.
                                if (false == heldCall.Held)
                                {
                                    logger.Debug("HeldCall - Holding Poly Call - PolyCallId: " + heldCall.PolyCallId);
                                    m_session.GetCallCommand().HoldCall(heldCall);
                                    heldCall.Held = true;
                                }
                                logger.Debug("HeldCall - Two calls. Primary: " + m_primaryCall.CallId +
                                             ", secondary: " + m_secondaryCall.CallId);
                            }
                            catch (Exception e)
                            {
                                logger.Error("HoldCall Exception: " + e.ToString());
                                throw e;
                            }
                        }
                        else
                        {
                            logger.Debug("HeldCall - Unexpected held call with callId '" + callId + "'. Primary: " + m_primaryCall.CallId +
                                         ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Tells the headset a call has ended. With one tracked call, any id is accepted (a
        /// different one is a rename), the call is terminated, the primary slot is cleared and the
        /// state returns to Idle. With two calls, the named one is terminated, the survivor ends up
        /// as primary, and the state follows the survivor's Held flag.
        /// </summary>
        public void EndedCall(string callId)
        {
            logger.Debug("EndedCall - CallId: " + callId);
            if (m_currentDevice == null)
            {
                throw new Exception("No activated device.");
            }
            var controlState = GetCallControlState();
            switch (controlState)
            {
                case CallControlState.Idle:
                    logger.Debug("EndedCall - Unexpected ended call while in state '" + controlState + "'.");
                    break;
                case CallControlState.IncomingCall:
                case CallControlState.OutgoingCall:
                case CallControlState.ConnectedCall:
                case CallControlState.HeldCall:
                    if (null != m_primaryCall)
                    {
                        if (m_primaryCall.CallId != callId)
                        {
                            logger.Debug("EndedCall - CallId changed from '" + m_primaryCall.CallId + "' to '" + callId + "'.");
                            m_primaryCall.CallId = callId;
                        }
                        try
                        {
                            logger.Debug("EndedCall - Terminating Poly Call - PolyCallId: " + m_primaryCall.PolyCallId);
                            m_session.GetCallCommand().TerminateCall(m_primaryCall);
                            // The slot and state are cleared only after TerminateCall returns; if
                            // it throws, the call stays tracked and the exception reaches the
                            // caller.
                            m_primaryCall = null;
                            SetCallControlState(CallControlState.Idle);
                        }
                        catch (Exception e)
                        {
                            logger.Error("TerminateCall Exception: " + e.ToString());
                            throw e;
                        }
                    }
                    break;
                case CallControlState.TwoCalls:
                    if (null != m_primaryCall && null != m_secondaryCall)
                    {
                        PolyCall endedCall = null;
                        // When the primary ends, the secondary is promoted so m_primaryCall always
                        // names the remaining call.
                        if (m_primaryCall.CallId == callId)
                        {
                            endedCall = m_primaryCall;
                            m_primaryCall = m_secondaryCall;
                            m_secondaryCall = null;
                        }
                        else if (m_secondaryCall.CallId == callId)
                        {
                            endedCall = m_secondaryCall;
                            m_secondaryCall = null;
                        }
                        if (null != endedCall)
                        {
                            try
                            {
                                logger.Debug("EndedCall - Terminating Poly Call - PolyCallId: " + endedCall.PolyCallId);
                                m_session.GetCallCommand().TerminateCall(endedCall);
                                // Example: primary B connected, secondary A held, EndedCall("B")
                                // promotes A; A.Held is true, so the state becomes HeldCall rather
                                // than ConnectedCall.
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
                            catch (Exception e)
                            {
                                logger.Error("TerminateCall Exception: " + e.ToString());
                                throw e;
                            }
                        }
                        else
                        {
                            logger.Debug("EndedCall - Unexpected ended call with callId '" + callId + "'. Primary: " + m_primaryCall.CallId +
                                         ", secondary: " + m_secondaryCall.CallId);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs once from Connect, after the session exists, so a device already present at
        /// start-up is announced to subscribers without waiting for an add event.
        /// </summary>
        private void FirstScan()
        {
            logger.Debug("FirstScan");

            m_hubActiveDevice = GetHubActiveDevice();
            if (m_hubActiveDevice != null)
            {
                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_hubActiveDevice.ProductName,
                    DeviceEventType.DeviceConnected));
            }

            logger.Debug("FirstScan end");
        }

        /// <summary>
        /// Wraps the hub's active device in a new PolyDevice. A missing device is detected through
        /// the exception from the lookup or the wrapper rather than a null check, and yields null;
        /// the exception details are not logged.
        /// </summary>
        private PolyDevice GetHubActiveDevice()
        {
            logger.Debug("GetHubActiveDevice");

            try
            {
                PolyDevice device = new PolyDevice(m_session.GetActiveDevice());
                logger.Debug("GetHubActiveDevice end - Poly device: " + device.ProductName);
                return device;
            }
            catch
            {
                logger.Debug("GetHubActiveDevice end - No Poly device connected.");
                return null;
            }
        }

        /// <summary>
        /// Runs on a COM callback. Only Added and Removed are acted on, and any other state is
        /// ignored. Exceptions are logged here so they do not propagate back into the COM caller.
        /// </summary>
        private void SessionManagerEvents_onDeviceStateChanged(COMStateDeviceEventArgs e)
        {
            logger.Debug("SessionManagerEvents_onDeviceStateChanged - Device State: " + e.DeviceState);

            try
            {
                switch (e.DeviceState)
                {
                    case DeviceChangeState.DeviceState_Added:
                        OnDeviceAdded();
                        break;
                    case DeviceChangeState.DeviceState_Removed:
                        OnDeviceRemoved();
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error("DeviceStateChanged handling exception: " + ex);
            }
        }

        /// <summary>
        /// With a device already tracked, the hub may now report a different one, so the old
        /// wrapper is released and the hub is asked again. With none tracked, the new device is
        /// looked up and announced.
        /// </summary>
        private void OnDeviceAdded()
        {
            logger.Debug("OnDeviceAdded");

            if (m_hubActiveDevice != null)
            {
                ReplaceHubActiveDevice();
            }
            else
            {
                m_hubActiveDevice = GetHubActiveDevice();
                if (m_hubActiveDevice != null)
                {
                    FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_hubActiveDevice.ProductName,
                        DeviceEventType.DeviceConnected));
                }
            }
            logger.Debug("OnDeviceAdded end");
        }

        /// <summary>
        /// A removal while nothing is tracked changes nothing. Otherwise the hub is asked again,
        /// since the removed device may or may not have been the active one.
        /// </summary>
        private void OnDeviceRemoved()
        {
            logger.Debug("OnDeviceRemoved");

            if (m_hubActiveDevice != null)
            {
                ReplaceHubActiveDevice();
            }
            logger.Debug("OnDeviceRemoved end");
        }

        /// <summary>
        /// Releases the hub's active device and asks the hub for its active device again, after a
        /// device was added or removed. Another product (or none) is reported as the old device
        /// disconnected, and the current device is dropped, then as the new one connected; the
        /// same product stays the current device.
        /// </summary>
        private void ReplaceHubActiveDevice()
        {
            PolyDevice oldDevice = m_hubActiveDevice;
            // The COM object is released before the lookup; after this only the old wrapper's
            // cached ProductName is used.
            m_hubActiveDevice.ReleaseDevice();
            m_hubActiveDevice = GetHubActiveDevice();
            // Devices are matched by product name, case-sensitively, unlike Activate. Example: old
            // "Headset A", new lookup null, so the current device is dropped and only
            // DeviceDisconnected is raised.
            if (m_hubActiveDevice == null || m_hubActiveDevice.ProductName != oldDevice.ProductName)
            {
                if (null != m_currentDevice)
                {
                    logger.Debug("ReplaceHubActiveDevice - Current Device removed");
                    ResetCallControlState();
                    m_currentDevice = null;
                }
                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, oldDevice.ProductName,
                    DeviceEventType.DeviceDisconnected));
                if (m_hubActiveDevice != null)
                {
                    FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_hubActiveDevice.ProductName,
                        DeviceEventType.DeviceConnected));
                }
            }
            else if (null != m_currentDevice)
            {
                // The old device object was released: the current device is the hub's new one
                m_currentDevice = m_hubActiveDevice;
            }
        }

        /// <summary>
        /// Turns headset-side call actions into controller events, but only while a device is
        /// activated and the event's call id matches a tracked PolyCall; other calls are ignored.
        /// Each case also checks the state, so an accept or reject is reported only while ringing
        /// and a hold only when there is a connected call. Apart from m_bMuted, no tracked state
        /// changes here; calls change state only when the host then calls ConnectedCall, HeldCall
        /// or EndedCall.
        /// </summary>
        private void CallEvents_onCallStateChanged(COMCallEventArgs e)
        {
            logger.Debug("SessionCallEvents_onCallStateChanged - State: " + e.CallState + ", CallId: " + e.call.Id);

            if (null != m_currentDevice)
            {
                // e.call.Id is the PolyCallId this class assigned, not the host's id.
                PolyCall call = GetPolyCall(e.call.Id);
                if (null != call)
                {
                    switch (e.CallState)
                    {
                        case CallState.CallState_AcceptCall:
                            if (GetCallControlState() == CallControlState.IncomingCall)
                            {
                                // Subscribers receive the host's CallId, translated from the
                                // headset's numeric id.
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.ProductName,
                                    CallEventType.CallAccepted, call.CallId));
                            }
                            break;
                        case CallState.CallState_RejectCall:
                            if (GetCallControlState() == CallControlState.IncomingCall)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.ProductName,
                                    CallEventType.CallRejected, call.CallId));
                            }
                            break;
                        case CallState.CallState_HoldCall:
                            if (GetCallControlState() == CallControlState.ConnectedCall ||
                                GetCallControlState() == CallControlState.TwoCalls)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.ProductName,
                                    CallEventType.CallHeld, call.CallId));
                            }
                            break;
                        case CallState.CallState_Resumecall:
                            if (GetCallControlState() == CallControlState.HeldCall ||
                                GetCallControlState() == CallControlState.TwoCalls)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.ProductName,
                                    CallEventType.CallRetrieved, call.CallId));
                            }
                            break;
                        case CallState.CallState_TerminateCall:
                            if (GetCallControlState() != CallControlState.Idle)
                            {
                                FireControllerCallEvent(new ControllerCallEventArgs(this, m_currentDevice.ProductName,
                                    CallEventType.CallEnded, call.CallId));
                            }
                            break;
                        // Mute changes are seen only while a tracked call exists, since this
                        // switch sits inside the GetPolyCall check; the flag update keeps Mute and
                        // Unmute consistent with the headset.
                        case CallState.CallState_MuteON:
                            if (!m_bMuted)
                            {
                                m_bMuted = true;
                                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_currentDevice.ProductName,
                                    DeviceEventType.DeviceMuted));
                            }
                            break;
                        case CallState.CallState_MuteOFF:
                            if (m_bMuted)
                            {
                                m_bMuted = false;
                                FireControllerDeviceEvent(new ControllerDeviceEventArgs(this, m_currentDevice.ProductName,
                                    DeviceEventType.DeviceUnmuted));
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Linear match of the headset's numeric id against the two slots; returns null for
        /// untracked calls, including after a reset.
        /// </summary>
        private PolyCall GetPolyCall(int polyCallId)
        {
            if (null != m_primaryCall && m_primaryCall.PolyCallId == polyCallId)
            {
                return m_primaryCall;
            }
            else if (null != m_secondaryCall && m_secondaryCall.PolyCallId == polyCallId)
            {
                return m_secondaryCall;
            }
            return null;
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed, so a faulty handler cannot break a COM
        /// callback or the method that raised the event.
        /// </summary>
        private void FireControllerDeviceEvent(ControllerDeviceEventArgs controllerDeviceEventArgs)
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
        /// Same isolation as FireControllerDeviceEvent, for call events.
        /// </summary>
        private void FireControllerCallEvent(ControllerCallEventArgs controllerCallEventArgs)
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

        /// <summary>
        /// Only forgets the tracked calls and returns to Idle; no terminate commands are sent to
        /// the headset.
        /// </summary>
        private void ResetCallControlState()
        {
            m_primaryCall = null;
            m_secondaryCall = null;
            SetCallControlState(CallControlState.Idle);
        }

        /// <summary>
        /// Takes a snapshot under the lock. Callers switch on that snapshot, so the state can
        /// change between the read and the action.
        /// </summary>
        private CallControlState GetCallControlState()
        {
            CallControlState callControlState;
            lock (m_callControlLock)
            {
                callControlState = m_callControlState;
            }
            return callControlState;
        }

        /// <summary>
        /// Logs and writes only on an actual change; setting the current state again is a no-op.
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

        #region PolyCall

        /// <summary>
        /// Call object handed to the COM call commands. The headset reports events by ICOMCall.Id,
        /// which maps to PolyCallId. CallId holds the host's id and can be renamed, while Held
        /// records whether a hold command was sent.
        /// </summary>
        private class PolyCall: COMCall, ICOMCall
        {
            /// <summary>
            /// Shared by all instances and pre-incremented, so the first call gets id 1 and each
            /// new call gets the next number.
            /// </summary>
            private static int s_iPolyCallIdCounter;

            public PolyCall(string callId)
            {
                CallId = callId;
                PolyCallId = ++s_iPolyCallIdCounter;
                Held = false;
            }

            public string CallId { get; set; }
            public int PolyCallId { get; private set; }
            public bool Held { get; set; }

            /// <summary>
            /// Conferences are not modelled: the getter always returns 0 and writes are discarded.
            /// </summary>
            int ICOMCall.ConferenceId
            {
                get
                {
                    return 0;
                }
                set
                {
                }
            }

            /// <summary>
            /// The setter writes PolyCallId, so an id assigned from the COM side becomes the value
            /// GetPolyCall matches.
            /// </summary>
            int ICOMCall.Id
            {
                get
                {
                    return PolyCallId;
                }
                set
                {
                    PolyCallId = value;
                }
            }

            /// <summary>
            /// Always reports not in a conference; writes are discarded.
            /// </summary>
            bool ICOMCall.InConference
            {
                get
                {
                    return false;
                }
                set
                {
                }
            }
        }

        /// <summary>
        /// Contact carrying only a name: Name and FriendlyName both return it, every other string
        /// is empty, Id is 0, and all setters discard their value.
        /// </summary>
        private class PolyContact : COMContact, ICOMContact
        {
            private readonly string m_name;

            public PolyContact(string name)
            {
                m_name = name;
            }

            string ICOMContact.Email
            {
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }

            string ICOMContact.FriendlyName
            {
                get
                {
                    return m_name;
                }
                set
                {
                }
            }

            string ICOMContact.HomePhone
            {
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }

            int ICOMContact.Id
            {
                get
                {
                    return 0;
                }
                set
                {
                }
            }

            string ICOMContact.MobilePhone
            {
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }

            string ICOMContact.Name
            {
                get
                {
                    return m_name;
                }
                set
                {
                }
            }

            string ICOMContact.Phone
            {
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }

            string ICOMContact.SipUri
            {
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }

            string ICOMContact.WorkPhone
            {
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }
        }

        #endregion

        #region PolyDevice

        /// <summary>
        /// Wraps a COMDevice and caches ProductId and ProductName when constructed, so both stay
        /// readable after ReleaseDevice clears Device.
        /// </summary>
        private class PolyDevice
        {
            public PolyDevice(COMDevice device)
            {
                Device = device;
                ProductId = device.ProductId;
                // Falls back to InternalName when the product name is null or empty, so the name
                // used for listing and activation is set whenever InternalName is.
                if (string.IsNullOrEmpty(device.ProductName))
                {
                    ProductName = device.InternalName;
                }
                else
                {
                    ProductName = device.ProductName;
                }
            }

            public COMDevice Device { get; private set; }

            public int ProductId { get; }

            public string ProductName { get; }

            /// <summary>
            /// Releases the runtime callable wrapper through Marshal.ReleaseComObject and clears
            /// Device, so a second call does nothing.
            /// </summary>
            public void ReleaseDevice()
            {
                if (null != Device)
                {
                    Marshal.ReleaseComObject(Device);
                    Device = null;
                }
            }
        }

        #endregion
    }
}
