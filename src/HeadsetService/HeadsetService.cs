/*
 * Runs as a hidden Windows Forms window that bridges one websocket client to the vendor headset
 * controllers. The constructor reads a debug-visibility flag, a port and the web origins allowed
 * to connect from the registry, starts the WebSocketServer, and then builds every controller whose
 * constructor succeeds. Each incoming
 * text message goes through ProcessMessage to one Process...Request handler, which works on the
 * shared active controller under m_lock and answers with a serialized reply carrying the request
 * id. Controller call and device events travel the other way as server events, and they are sent
 * only after an EstablishConnection request has set m_bConnected. Closing the form stops the
 * server and disposes all controllers.
 */
using NLog;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;
using HeadsetService.Controllers;
using HeadsetService.WebSockets;
using HeadsetService.Events;
using HeadsetService.Requests;

namespace HeadsetService
{

    /// <summary>
    /// Derives from Form, so the window lifetime drives startup and shutdown. The constructor
    /// starts everything, FormClosed tears it down, and SetVisibleCore keeps the window hidden
    /// unless the debug flag is set.
    /// </summary>
    public class HeadsetService : Form
    {
        /// <summary>
        /// Fixed once in the constructor from the registry. It is true only when the ShowDebugForm
        /// value that was read is exactly 1.
        /// </summary>
        private readonly bool m_bShowDebugForm;

        /// <summary>
        /// Guards m_controllers, m_deviceControllerDict and m_activeController. Every request
        /// handler that reads or changes them takes this lock, and so do OnControllerDeviceEvent
        /// and the create, connect, disconnect and dispose helpers.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Assigned and started in the constructor, then stopped and set to null in
        /// HeadsetService_FormClosed. Every reply and forwarded event is sent through it.
        /// </summary>
        private WebSocketServer m_webSocketServer;
        /// <summary>
        /// Holds only the controllers whose construction and event wiring succeeded in
        /// CreateControllers, kept in creation order. It is emptied by DisposeControllers.
        /// </summary>
        private readonly List<IController> m_controllers = new List<IController>();
        /// <summary>
        /// Maps a device name to the controller that reported it, so ActivateDevice can find the
        /// owner of a requested name. It is cleared and refilled on every GetControllers request,
        /// and device connect and disconnect events patch it in between.
        /// </summary>
        private readonly Dictionary<string, IController> m_deviceControllerDict = new Dictionary<string, IController>();
        /// <summary>
        /// The single controller whose device is currently activated, or null when none is. Mute,
        /// unmute and all call requests go to this controller only.
        /// </summary>
        private IController m_activeController = null;
        /// <summary>
        /// Set once an EstablishConnection reply has been sent and cleared when the client
        /// disconnects. Controller events are forwarded only while it is true, but request replies
        /// are sent either way.
        /// </summary>
        private bool m_bConnected = false;
        private System.ComponentModel.IContainer components;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used when neither registry hive yields a port value in the range 1 to 65535.
        /// </summary>
        private static readonly int DEFAULT_PORT = 37789;

        public HeadsetService()
        {
            logger.Debug("HeadsetService starting.");
            // -1 means "not configured". CurrentUser is read first, and LocalMachine is consulted
            // only while the value is still -1.
            int intVal = -1;

            // The debug form is only visible if the registry value is set to 1 (for one user: CurrentUser, or for all users: LocalMachine).
            object objVal = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Unify\HeadsetService", "ShowDebugForm", -1);
            // Registry.GetValue returns null when the key is missing, and it returns the supplied
            // default -1 when the key exists but the value does not. Both cases leave intVal at
            // -1.
            if (objVal != null)
            {
                intVal = (int)objVal;
            }
            // Example: with no CurrentUser value and LocalMachine ShowDebugForm = 1, intVal
            // becomes 1 and the form can be shown. A CurrentUser value of 0 skips this branch, so
            // the form stays hidden whatever LocalMachine holds.
            if (intVal == -1)
            {
                objVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Unify\HeadsetService", "ShowDebugForm", -1);
                if (objVal != null)
                {
                    intVal = (int)objVal;
                }
            }
            m_bShowDebugForm = (intVal == 1);

            // Reset so the port lookup follows the same CurrentUser-then-LocalMachine order,
            // independent of the debug flag result above.
            intVal = -1;
            objVal = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Unify\HeadsetService", "WebSocketPort", -1);
            if (objVal != null)
            {
                intVal = (int)objVal;
            }
            if (intVal == -1)
            {
                objVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Unify\HeadsetService", "WebSocketPort", -1);
                if (objVal != null)
                {
                    intVal = (int)objVal;
                }
            }
            // Zero, negative and out-of-range values all fall back to the default. A stored 70000,
            // 0 or the untouched -1 gives DEFAULT_PORT, while a stored 8080 is used as is.
            if (intVal <= 0 || intVal > 65535)
            {
                intVal = DEFAULT_PORT;
            }

            // Web pages may connect only from the origins listed in AllowedOrigins, separated by ';'
            // (for one user: CurrentUser, or for all users: LocalMachine). A client that is not a
            // web page sends no origin.
            objVal = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Unify\HeadsetService", "AllowedOrigins", null);
            if (objVal == null)
            {
                objVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Unify\HeadsetService", "AllowedOrigins", null);
            }
            string[] allowedOrigins = ((objVal as string) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // Both handlers are attached before Start, so a disconnect or message raised once the
            // server runs already reaches this form.
            m_webSocketServer = new WebSocketServer(intVal, allowedOrigins);
            m_webSocketServer.OnClientDisconnected += WebSocketServer_OnClientDisconnected;
            m_webSocketServer.OnMessage += WebSocketServer_OnMessage;
            m_webSocketServer.Start();

            // The InitializeComponents() needs to be called after the WebSocker server started. 
            // The reason for that is that InitializeComponents() handles the visiblity of this window via SetVisibleCore().
            InitializeComponent();

            // Controller event handlers are wired inside CreateControllers, so controller events
            // can reach the websocket only from this point on.
            CreateControllers();

            // Removed again in HeadsetService_FormClosed. SystemEvents is static, and a handler
            // left attached keeps a reference to this form.
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
            logger.Debug("HeadsetService started.");
        }

        /// <summary>
        /// Raised by SystemEvents when the Windows session ends. Close() raises FormClosed, so
        /// logoff runs the same teardown as an ordinary close.
        /// </summary>
        private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            logger.Debug("User is logging out --> Stop the HeadsetService.");
            this.Close();
        }

        /// <summary>
        /// Any request to show the window becomes a request to hide it unless m_bShowDebugForm is
        /// true. Hiding always passes through unchanged. The window handle is created even while
        /// hidden, so that Close() raises FormClosed and ends the message loop.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            base.SetVisibleCore(value && m_bShowDebugForm);
        }

        /// <summary>
        /// Runs once when the form closes, whatever called Close.
        /// </summary>
        private void HeadsetService_FormClosed(object sender, FormClosedEventArgs e)
        {
            logger.Debug("HeadsetService stopping.");
            SystemEvents.SessionEnded -= SystemEvents_SessionEnded;

            if (m_webSocketServer != null)
            {
                // The message handler is detached before Stop, so no further request reaches
                // ProcessMessage while the controllers are being disposed below.
                m_webSocketServer.OnMessage -= WebSocketServer_OnMessage;
                m_webSocketServer.Stop();
                // Set to null so the check above skips Stop if this handler runs a second time.
                m_webSocketServer = null;
            }

            // Deactivates the active controller and disposes every controller under m_lock, after
            // the websocket side has been shut down.
            DisposeControllers();
            logger.Debug("HeadsetService stopped");
        }

        /// <summary>
        /// Tries each vendor controller in turn. A constructor or event subscription that throws is
        /// logged, and that vendor is left out of m_controllers, while the remaining vendors are
        /// still tried.
        /// </summary>
        private void CreateControllers()
        {
            logger.Debug("CreateControllers.");
            lock (m_lock)
            {
                try
                {
                    // Construction and event wiring share one try, so a controller is added to the
                    // list only if both succeed.
                    JabraController jabraController = new JabraController();
                    jabraController.OnControllerCallEvent += OnControllerCallEvent;
                    jabraController.OnControllerDeviceEvent += OnControllerDeviceEvent;
                    m_controllers.Add(jabraController);
                }
                catch (Exception e)
                {
                    logger.Warn("Jabra controller is unavailable: " + e.ToString());
                }

                // Same pattern as above. A failure of the previous controller does not stop this
                // one from being tried.
                try
                {
                    PolyController polyController = new PolyController();
                    polyController.OnControllerCallEvent += OnControllerCallEvent;
                    polyController.OnControllerDeviceEvent += OnControllerDeviceEvent;
                    m_controllers.Add(polyController);
                }
                catch (Exception e)
                {
                    logger.Warn("Poly controller is unavailable: " + e.ToString());
                }

                try
                {
                    EposController eposController = new EposController();
                    eposController.OnControllerCallEvent += OnControllerCallEvent;
                    eposController.OnControllerDeviceEvent += OnControllerDeviceEvent;
                    m_controllers.Add(eposController);
                }
                catch (Exception e)
                {
                    logger.Warn("Epos controller is unavailable: " + e.ToString());
                }

                try
                {
                    YealinkController yealinkController = new YealinkController();
                    yealinkController.OnControllerCallEvent += OnControllerCallEvent;
                    yealinkController.OnControllerDeviceEvent += OnControllerDeviceEvent;
                    m_controllers.Add(yealinkController);
                }
                catch (Exception e)
                {
                    logger.Warn("Yealink controller is unavailable: " + e.ToString());
                }
            }
            logger.Debug("CreateControllers end.");
        }

        /// <summary>
        /// Used only at close. The active controller is deactivated before any controller is
        /// disposed, so its device is released while its controller still exists. Each step has its
        /// own try, so one failure does not stop the rest.
        /// </summary>
        private void DisposeControllers()
        {
            logger.Debug("DisposeControllers.");
            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.Deactivate();
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Deactivating controller '" + m_activeController.Name + "' failed: " + e.ToString());
                    }
                    // Cleared even when Deactivate threw, so nothing further is forwarded to a
                    // controller that is about to be disposed.
                    m_activeController = null;
                }
                foreach (IController controller in m_controllers)
                {
                    try
                    {
                        // Handlers are removed before Dispose, so events the controller raises
                        // while disposing do not reach this form.
                        controller.OnControllerCallEvent -= OnControllerCallEvent;
                        controller.OnControllerDeviceEvent -= OnControllerDeviceEvent;
                        controller.Dispose();
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Dispose of controller '" + controller.Name + "' failed: " + e.ToString());
                    }
                }
                // After this the list is empty and no controller is referenced from it.
                m_controllers.Clear();
            }
            logger.Debug("DisposeControllers end.");
        }

        /// <summary>
        /// Called on EstablishConnection with the client's name. Every controller in m_controllers
        /// is connected, each in its own try, so a failing controller is only logged and the others
        /// still connect.
        /// </summary>
        private void ConnectControllers(string clientName)
        {
            logger.Debug("ConnectControllers.");
            lock (m_lock)
            {
                foreach (IController controller in m_controllers)
                {
                    try
                    {
                        controller.Connect(clientName);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Connecting controller '" + controller.Name + "' failed: " + e.ToString());
                    }
                }
            }
            logger.Debug("ConnectControllers end.");
        }

        /// <summary>
        /// Runs when the websocket client goes away. The active controller is deactivated and
        /// dropped first, then every controller is disconnected, each step with its own try.
        /// </summary>
        private void DisconnectControllers()
        {
            logger.Debug("DisconnectControllers.");
            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.Deactivate();
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Deactivating controller '" + m_activeController.Name + "' failed: " + e.ToString());
                    }
                    // A client that connects next starts with no active device.
                    m_activeController = null;
                }
                foreach (IController controller in m_controllers)
                {
                    try
                    {
                        controller.Disconnect();
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Disconnecting controller '" + controller.Name + "' failed: " + e.ToString());
                    }
                }
            }
            logger.Debug("DisconnectControllers end.");
        }

        /// <summary>
        /// Turns a controller's call event into the matching server event. The five handled types
        /// map one to one, each carrying the controller name, device and call id. It touches none
        /// of the collections and takes no lock.
        /// </summary>
        private void OnControllerCallEvent(ControllerCallEventArgs controllerCallEvent)
        {
            logger.Debug("OnControllerCallEvent - Controller: " + controllerCallEvent.Controller.Name + ", Device: " + controllerCallEvent.Device + ", Event: " + controllerCallEvent.EventType);

            ServerEvent serverEvent = null;
            switch (controllerCallEvent.EventType)
            {
                case CallEventType.CallAccepted:
                    serverEvent = new CallAcceptedEvent(controllerCallEvent.Controller.Name,
                                                        controllerCallEvent.Device,
                                                        controllerCallEvent.CallId);
                    break;

                case CallEventType.CallEnded:
                    serverEvent = new CallEndedEvent(controllerCallEvent.Controller.Name,
                                                     controllerCallEvent.Device,
                                                     controllerCallEvent.CallId);
                    break;

                case CallEventType.CallRejected:
                    serverEvent = new CallRejectedEvent(controllerCallEvent.Controller.Name,
                                                        controllerCallEvent.Device,
                                                        controllerCallEvent.CallId);
                    break;

                case CallEventType.CallHeld:
                    serverEvent = new CallHeldEvent(controllerCallEvent.Controller.Name,
                                                    controllerCallEvent.Device,
                                                    controllerCallEvent.CallId);
                    break;

                case CallEventType.CallRetrieved:
                    serverEvent = new CallRetrievedEvent(controllerCallEvent.Controller.Name,
                                                         controllerCallEvent.Device,
                                                         controllerCallEvent.CallId);
                    break;

                // Any other event type leaves serverEvent null, so nothing is sent.
                default:
                    logger.Warn("OnControllerCallEvent - Unknown event: " + controllerCallEvent.EventType);
                    break;

            }

            // Events are dropped, not queued, while no client has completed EstablishConnection. A
            // call event raised before the handshake is only written to the log.
            if (m_bConnected && serverEvent != null)
            {
                string serializedEvent = EventSerializer.SerializeServerEvent(serverEvent);
                m_webSocketServer.Send(serializedEvent);
            }

            logger.Debug("OnControllerCallEvent end.");
        }

        /// <summary>
        /// Keeps m_deviceControllerDict in step with plug events and forwards each change. A
        /// disconnect that leaves the active controller without a device is reported as a
        /// controller deactivation instead of a plain disconnect.
        /// </summary>
        private void OnControllerDeviceEvent(ControllerDeviceEventArgs controllerDeviceEvent)
        {
            logger.Debug("OnControllerDeviceEvent - Controller: " + controllerDeviceEvent.Controller.Name + ", Device: " + controllerDeviceEvent.Device + ", Event: " + controllerDeviceEvent.EventType);

            ServerEvent serverEvent = null;
            switch (controllerDeviceEvent.EventType)
            {
                case DeviceEventType.DeviceConnected:
                    lock (m_lock)
                    {
                        // A repeated connect for a name already in the map is ignored, so the
                        // first controller recorded for that name keeps it.
                        if (!m_deviceControllerDict.ContainsKey(controllerDeviceEvent.Device))
                        {
                            m_deviceControllerDict.Add(controllerDeviceEvent.Device, controllerDeviceEvent.Controller);
                        }
                    }

                    serverEvent = new DeviceConnectedEvent(controllerDeviceEvent.Controller.Name,
                                                           controllerDeviceEvent.Device);
                    break;

                case DeviceEventType.DeviceDisconnected:
                    lock (m_lock)
                    {
                        // Guarded, so a disconnect for a name that was never recorded changes
                        // nothing here.
                        if (m_deviceControllerDict.ContainsKey(controllerDeviceEvent.Device))
                        {
                            m_deviceControllerDict.Remove(controllerDeviceEvent.Device);
                        }

                        // The active device counts as lost only when the event comes from the
                        // active controller and that controller now reports an empty
                        // ActiveDeviceName. If it still reports a name, the event goes out as a
                        // plain DeviceDisconnectedEvent and the controller stays active.
                        if (m_activeController != null && m_activeController == controllerDeviceEvent.Controller &&
                            string.IsNullOrEmpty(m_activeController.ActiveDeviceName))
                        {
                            // The active device is disconnected --> Deactivate the active controller and send a ControllerDeactivatedEvent.
                            logger.Debug("OnControllerDeviceEvent - The active device was disconnected.");
                            // Only the reference is dropped; Deactivate is not called here. Until
                            // a new ActivateDevice succeeds, mute and call requests are answered
                            // with "There is no active device."
                            m_activeController = null;
                            serverEvent = new ControllerDeactivatedEvent(controllerDeviceEvent.Controller.Name, 
                                                                         controllerDeviceEvent.Device,
                                                                         "The active device was disconnected.");
                        }
                        else
                        {
                            serverEvent = new DeviceDisconnectedEvent(controllerDeviceEvent.Controller.Name, 
                                                                      controllerDeviceEvent.Device);
                        }
                    }
                    break;

                // Mute and unmute changes are forwarded as they are and leave the shared state
                // untouched.
                case DeviceEventType.DeviceMuted:
                    serverEvent = new DeviceMutedEvent(controllerDeviceEvent.Controller.Name,
                                                               controllerDeviceEvent.Device);
                    break;

                case DeviceEventType.DeviceUnmuted:
                    serverEvent = new DeviceUnmutedEvent(controllerDeviceEvent.Controller.Name,
                                                         controllerDeviceEvent.Device);
                    break;

                default:
                    logger.Warn("OnControllerDeviceEvent - Unknown event: " + controllerDeviceEvent.EventType);
                    break;
            }

            // Same gate as for call events: without a completed handshake the event is dropped
            // after any map update above.
            if (m_bConnected && serverEvent != null)
            {
                string serializedEvent = EventSerializer.SerializeServerEvent(serverEvent);
                m_webSocketServer.Send(serializedEvent);
            }

            logger.Debug("OnControllerDeviceEvent end.");
        }

        /// <summary>
        /// The handshake flag is cleared before the controllers are disconnected, so events they
        /// raise while disconnecting are no longer sent.
        /// </summary>
        private void WebSocketServer_OnClientDisconnected()
        {
            logger.Debug("WebSocketServer_OnClientDisconnected.");
            m_bConnected = false;
            DisconnectControllers();
            logger.Debug("WebSocketServer_OnClientDisconnected end.");
        }

        /// <summary>
        /// Any exception from parsing or handling is caught and logged here, so it does not
        /// propagate into the WebSocketServer. When deserializing throws, no reply is sent for that
        /// message.
        /// </summary>
        private void WebSocketServer_OnMessage(string message)
        {
            try
            {
                ProcessMessage(message);
            }
            catch (Exception e)
            {
                logger.Error("Error processing message: " + e.ToString());
            }
        }

        /// <summary>
        /// Reads only the request type first, then deserializes the same message again into the
        /// shape that type needs. Each branch passes the typed request to exactly one handler, and
        /// every handler sends exactly one reply.
        /// </summary>
        private void ProcessMessage(string message)
        {
            RequestType requestType = RequestDeserializer.DeserializeRequestType(message);
            switch (requestType)
            {
                // The braces give each case its own scope, so several branches can reuse the local
                // name clientRequest or callRequest.
                case RequestType.EstablishConnection:
                    {
                        logger.Debug("ProcessMessage - Received an EstablishConnection request.");
                        EstablishConnectionRequest establishConnectionRequest = RequestDeserializer.DeserializeEstablishConnectionRequest(message);
                        ProcessEstablishConnectionRequest(establishConnectionRequest);
                    }
                    break;

                case RequestType.KeepAlive:
                    {
                        ClientRequest clientRequest = RequestDeserializer.DeserializeClientRequest(message);
                        ProcessKeepAliveRequest(clientRequest);
                    }
                    break;

                case RequestType.GetControllers:
                    {
                        logger.Debug("ProcessMessage - Received a GetControllers request.");
                        ClientRequest clientRequest = RequestDeserializer.DeserializeClientRequest(message);
                        ProcessGetControllersRequest(clientRequest);
                    }
                    break;

                case RequestType.ActivateDevice:
                    {
                        logger.Debug("ProcessMessage - Received an ActivateDevice request.");
                        ActivateDeviceRequest activateDeviceRequest = RequestDeserializer.DeserializeActivateDeviceRequest(message);
                        ProcessActivateDeviceRequest(activateDeviceRequest);
                    }
                    break;

                case RequestType.DeactivateDevice:
                    {
                        logger.Debug("ProcessMessage - Received a DeactivateDevice request.");
                        ClientRequest clientRequest = RequestDeserializer.DeserializeClientRequest(message);
                        ProcessDeactivateDeviceRequest(clientRequest);
                    }
                    break;

                case RequestType.MuteDevice:
                    {
                        logger.Debug("ProcessMessage - Received a MuteDevice request.");
                        ClientRequest clientRequest = RequestDeserializer.DeserializeClientRequest(message);
                        ProcessMuteDeviceRequest(clientRequest);
                    }
                    break;

                case RequestType.UnmuteDevice:
                    {
                        logger.Debug("ProcessMessage - Received an UnmuteDevice request.");
                        ClientRequest clientRequest = RequestDeserializer.DeserializeClientRequest(message);
                        ProcessUnmuteDeviceRequest(clientRequest);
                    }
                    break;

                case RequestType.IncomingCall:
                    {
                        logger.Debug("ProcessMessage - Received an IncomingCall request.");
                        IncomingCallRequest incomingCallRequest = RequestDeserializer.DeserializeIncomingCallRequest(message);
                        ProcessIncomingCallRequest(incomingCallRequest);
                    }
                    break;

                case RequestType.OutgoingCall:
                    {
                        logger.Debug("ProcessMessage - Received an OutgoingCall request.");
                        OutgoingCallRequest outgoingCallRequest = RequestDeserializer.DeserializeOutgoingCallRequest(message);
                        ProcessOutgoingCallRequest(outgoingCallRequest);
                    }
                    break;

                case RequestType.ConnectedCall:
                    {
                        logger.Debug("ProcessMessage - Received a ConnectedCall request.");
                        CallRequest callRequest = RequestDeserializer.DeserializeCallRequest(message);
                        ProcessConnectedCallRequest(callRequest);
                    }
                    break;

                case RequestType.HeldCall:
                    {
                        logger.Debug("ProcessMessage - Received a HeldCall request.");
                        CallRequest callRequest = RequestDeserializer.DeserializeCallRequest(message);
                        ProcessHeldCallRequest(callRequest);
                    }
                    break;

                case RequestType.EndedCall:
                    {
                        logger.Debug("ProcessMessage - Received an EndedCall request.");
                        CallRequest callRequest = RequestDeserializer.DeserializeCallRequest(message);
                        ProcessEndedCallRequest(callRequest);
                    }
                    break;

                // Unrecognised request types are logged and get no reply.
                default:
                    logger.Warn("ProcessMessage - Unkown request: " + requestType);
                    break;
            }
        }

        /// <summary>
        /// The reply is always a success. It is sent before m_bConnected is set and before the
        /// controllers are connected, so the client gets the reply before any controller event can
        /// be forwarded. A controller that fails to connect only shows up in the log.
        /// </summary>
        private void ProcessEstablishConnectionRequest(EstablishConnectionRequest establishConnectionRequest)
        {
            logger.Debug("ProcessEstablishConnectionRequest - Id: " + establishConnectionRequest.id + ", clientName: " + establishConnectionRequest.clientName);

            string establishConnectionReply = EventSerializer.SerializeServerEvent(new EstablishConnectionReply(establishConnectionRequest.id, true, null));
            logger.Debug("ProcessEstablishConnectionRequest - Send EstablishConnectionReply: " + establishConnectionReply);
            m_webSocketServer.Send(establishConnectionReply);
            m_bConnected = true;

            ConnectControllers(establishConnectionRequest.clientName);

            logger.Debug("ProcessEstablishConnectionRequest end.");
        }

        /// <summary>
        /// Echoes the request id with success. It touches no shared state and takes no lock.
        /// </summary>
        private void ProcessKeepAliveRequest(ClientRequest clientRequest)
        {
            string keepAliveReply = EventSerializer.SerializeServerEvent(new KeepAliveReply(clientRequest.id, true, null));
            m_webSocketServer.Send(keepAliveReply);
        }

        /// <summary>
        /// Rebuilds the device map from scratch under the lock, then replies with each available
        /// controller and its device names. A controller whose IsAvailable is false is left out of
        /// both the map and the reply.
        /// </summary>
        private void ProcessGetControllersRequest(ClientRequest clientRequest)
        {
            logger.Debug("ProcessGetControllersRequest - Id: " + clientRequest.id);

            List<Controller> controllerList = new List<Controller>();
            ControllerListReply controllerListReply;
            try
            {
                lock (m_lock)
                {
                    // First we should calculate the new device list.
                    m_deviceControllerDict.Clear();

                    // Gathering list of available devices from all available controllers.
                    foreach (IController controller in m_controllers)
                    {
                        // Example: one available controller with devices A and B, plus one
                        // unavailable controller, gives a map {A, B} and a reply with a single
                        // Controller entry listing A and B.
                        if (controller.IsAvailable)
                        {
                            List<string> availableControllerDevices = controller.DeviceNameList;
                            foreach (string device in availableControllerDevices)
                            {
                                // When two controllers report the same device name, the first
                                // controller keeps it, as for a repeated connect event.
                                if (!m_deviceControllerDict.ContainsKey(device))
                                {
                                    m_deviceControllerDict.Add(device, controller);
                                }
                            }

                            // An available controller with no devices still appears in the reply,
                            // with an empty array.
                            controllerList.Add(new Controller(controller.Name, availableControllerDevices.ToArray()));
                        }
                    }
                }

                controllerListReply = new ControllerListReply(clientRequest.id, true, controllerList.ToArray(), null);
            }
            catch (Exception e)
            {
                logger.Error("Error gathering available controllers: " + e.ToString());
                // On failure the reply still lists the controllers gathered before the exception,
                // and the map keeps whatever was added up to that point.
                controllerListReply = new ControllerListReply(clientRequest.id, false, controllerList.ToArray(), e.Message);
            }

            string serializedReply = EventSerializer.SerializeServerEvent(controllerListReply);
            logger.Debug("ProcessGetControllersRequest - Send ControllerListReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);
            logger.Debug("ProcessGetControllersRequest end.");
        }

        /// <summary>
        /// Looks up the controller that owns the device in the map built by GetControllers or by
        /// device events, so a device can be activated only after it has been listed or reported
        /// connected. Only one device is active at a time: a different active device is deactivated
        /// first, and a request for the already active device succeeds without calling Activate
        /// again.
        /// </summary>
        private void ProcessActivateDeviceRequest(ActivateDeviceRequest activateDeviceRequest)
        {
            logger.Debug("ProcessActivateDeviceRequest - Id: " + activateDeviceRequest.id + ", device: " + activateDeviceRequest.device);

            ActivateDeviceReply activateDeviceReply = null;

            lock (m_lock)
            {
                // An unknown device name fails with the controller name "N/A".
                if (m_deviceControllerDict.ContainsKey(activateDeviceRequest.device))
                {
                    IController controller = m_deviceControllerDict[activateDeviceRequest.device];
                    // An active controller that reports an empty ActiveDeviceName is not
                    // deactivated here. It is replaced only if the new activation below succeeds.
                    if (m_activeController != null && !string.IsNullOrEmpty(m_activeController.ActiveDeviceName))
                    {
                        if (m_activeController.ActiveDeviceName == activateDeviceRequest.device)
                        {
                            logger.Debug("The requested device is already activated.");
                            activateDeviceReply = new ActivateDeviceReply(activateDeviceRequest.id, true, m_activeController.Name, null);
                        }
                        else
                        {
                            // Deactivating device and controller first.
                            logger.Debug("Deactivating device'" + m_activeController.ActiveDeviceName + "' first.");
                            try
                            {
                                // A failing Deactivate is only logged. The old controller is
                                // dropped either way, so activation of the new device still goes
                                // ahead.
                                m_activeController.Deactivate();
                            }
                            catch (Exception e)
                            {
                                logger.Warn("Error deactivating the actve device: " + e.ToString());
                            }
                            m_activeController = null;
                        }
                    }

                    if (activateDeviceReply == null)
                    {
                        // No active controller yet (or then it has been deactivated above) --> We need to activate one.
                        try
                        {
                            // Activate returning false and Activate throwing both give a failed
                            // reply naming the controller. In either case m_activeController keeps
                            // its earlier value, which is null after a switch above.
                            if (controller.Activate(activateDeviceRequest.device))
                            {
                                m_activeController = controller;
                                activateDeviceReply = new ActivateDeviceReply(activateDeviceRequest.id, true, controller.Name, null);
                            }
                            else
                            {
                                activateDeviceReply = new ActivateDeviceReply(activateDeviceRequest.id, false, controller.Name, "The controller refused to activate the device '" + activateDeviceRequest.device + "'.");
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error("Error activating device: " + e.ToString());
                            activateDeviceReply = new ActivateDeviceReply(activateDeviceRequest.id, false, controller.Name, "The controller failed to activate the device '" + activateDeviceRequest.device + "': " + e.Message);
                        }
                    }
                }
                else
                {
                    activateDeviceReply = new ActivateDeviceReply(activateDeviceRequest.id, false, "N/A", "The requested device (" + activateDeviceRequest.device + ") is unavailable.");
                }
            }

            // Serialized and sent outside the lock, after m_activeController has been updated.
            string serializedReply = EventSerializer.SerializeServerEvent(activateDeviceReply);
            logger.Debug("ProcessActivateDeviceRequest - Send ActivateDeviceReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);
            logger.Debug("ProcessActivateDeviceRequest end.");
        }

        private void ProcessDeactivateDeviceRequest(ClientRequest clientRequest)
        {
            logger.Debug("ProcessDeactivateDeviceRequest - Id: " + clientRequest.id);
            DeactivateDeviceReply deactivateDeviceReply;

            lock (m_lock)
            {
                // Whatever controller is active gets deactivated; the request carries no device
                // name to match.
                if (m_activeController != null)
                {
                    string activeDeviceName = m_activeController.ActiveDeviceName;
                    try
                    {
                        m_activeController.Deactivate();
                        deactivateDeviceReply = new DeactivateDeviceReply(clientRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error deactivating the actve device: " + e.ToString());
                        deactivateDeviceReply = new DeactivateDeviceReply(clientRequest.id, false, e.Message);
                    }
                    // Dropped even when Deactivate failed, so the client may get a failed reply
                    // while no device is active here any more.
                    m_activeController = null;
                }
                else
                {
                    // Asking to deactivate with nothing active is reported as a failure, not as a
                    // no-op success.
                    deactivateDeviceReply = new DeactivateDeviceReply(clientRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(deactivateDeviceReply);
            logger.Debug("ProcessDeactivateDeviceRequest - Send DeactivateDeviceReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessDeactivateDeviceRequest end.");
        }

        /// <summary>
        /// Forwards mute to the active controller only. No active controller gives a failed reply
        /// with a fixed message, an exception gives a failed reply with its message, and otherwise
        /// the reply is a success. The call handlers below follow the same shape.
        /// </summary>
        private void ProcessMuteDeviceRequest(ClientRequest clientRequest)
        {
            logger.Debug("ProcessMuteDeviceRequest - Id: " + clientRequest.id);
            MuteDeviceReply muteDeviceReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.Mute();
                        muteDeviceReply = new MuteDeviceReply(clientRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error muting the active device: " + e.ToString());
                        muteDeviceReply = new MuteDeviceReply(clientRequest.id, false, e.Message);
                    }
                }
                else
                {
                    muteDeviceReply = new MuteDeviceReply(clientRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(muteDeviceReply);
            logger.Debug("ProcessMuteDeviceRequest - Send MuteDeviceReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessMuteDeviceRequest end.");
        }

        /// <summary>
        /// Mirror of ProcessMuteDeviceRequest with Unmute on the active controller and its own
        /// reply type.
        /// </summary>
        private void ProcessUnmuteDeviceRequest(ClientRequest clientRequest)
        {
            logger.Debug("ProcessUnmuteDeviceRequest - Id: " + clientRequest.id);
            UnmuteDeviceReply unmuteDeviceReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.Unmute();
                        unmuteDeviceReply = new UnmuteDeviceReply(clientRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error unmuting the active device: " + e.ToString());
                        unmuteDeviceReply = new UnmuteDeviceReply(clientRequest.id, false, e.Message);
                    }
                }
                else
                {
                    unmuteDeviceReply = new UnmuteDeviceReply(clientRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(unmuteDeviceReply);
            logger.Debug("ProcessUnmuteDeviceRequest - Send UnmuteDeviceReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessUnmuteDeviceRequest end.");
        }

        /// <summary>
        /// Passes the client's call id and caller to the active controller. Success means only that
        /// the controller took the notification without throwing.
        /// </summary>
        private void ProcessIncomingCallRequest(IncomingCallRequest incomingCallRequest)
        {
            logger.Debug("ProcessIncomingCallRequest - Id: " + incomingCallRequest.id + ", callId: " + incomingCallRequest.callId + ", caller: " + incomingCallRequest.caller);
            IncomingCallReply incomingCallReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.IncomingCall(incomingCallRequest.callId, incomingCallRequest.caller);
                        incomingCallReply = new IncomingCallReply(incomingCallRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error notifying incoming call: " + e.ToString());
                        incomingCallReply = new IncomingCallReply(incomingCallRequest.id, false, e.Message);
                    }
                }
                else
                {
                    incomingCallReply = new IncomingCallReply(incomingCallRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(incomingCallReply);
            logger.Debug("ProcessIncomingCallRequest - Send IncomingCallReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessIncomingCallRequest end.");
        }

        /// <summary>
        /// Mirror of ProcessIncomingCallRequest, passing the callee instead of the caller.
        /// </summary>
        private void ProcessOutgoingCallRequest(OutgoingCallRequest outgoingCallRequest)
        {
            logger.Debug("ProcessOutgoingCallRequest - Id: " + outgoingCallRequest.id + ", callId: " + outgoingCallRequest.callId + ", callee: " + outgoingCallRequest.callee);
            OutgoingCallReply outgoingCallReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.OutgoingCall(outgoingCallRequest.callId, outgoingCallRequest.callee);
                        outgoingCallReply = new OutgoingCallReply(outgoingCallRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error notifying outgoing call: " + e.ToString());
                        outgoingCallReply = new OutgoingCallReply(outgoingCallRequest.id, false, e.Message);
                    }
                }
                else
                {
                    outgoingCallReply = new OutgoingCallReply(outgoingCallRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(outgoingCallReply);
            logger.Debug("ProcessOutgoingCallRequest - Send OutgoingCallReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessOutgoingCallRequest end.");
        }

        /// <summary>
        /// Only the call id reaches the controller for connected, held and ended calls. These three
        /// handlers differ only in the controller method and the reply type.
        /// </summary>
        private void ProcessConnectedCallRequest(CallRequest callRequest)
        {
            logger.Debug("ProcessConnectedCallRequest - Id: " + callRequest.id + ", callId: " + callRequest.callId);
            ConnectedCallReply connectedCallReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.ConnectedCall(callRequest.callId);
                        connectedCallReply = new ConnectedCallReply(callRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error notifying connected call: " + e.ToString());
                        connectedCallReply = new ConnectedCallReply(callRequest.id, false, e.Message);
                    }
                }
                else
                {
                    connectedCallReply = new ConnectedCallReply(callRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(connectedCallReply);
            logger.Debug("ProcessConnectedCallRequest - Send ConnectedCallReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessConnectedCallRequest end.");
        }

        /// <summary>
        /// Calls HeldCall on the active controller. There is no request type for resuming a call; a
        /// retrieve travels only as a CallRetrieved event from a controller to the client.
        /// </summary>
        private void ProcessHeldCallRequest(CallRequest callRequest)
        {
            logger.Debug("ProcessHeldCallRequest - Id: " + callRequest.id + ", callId: " + callRequest.callId);
            HeldCallReply heldCallReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.HeldCall(callRequest.callId);
                        heldCallReply = new HeldCallReply(callRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error notifying held call: " + e.ToString());
                        heldCallReply = new HeldCallReply(callRequest.id, false, e.Message);
                    }
                }
                else
                {
                    heldCallReply = new HeldCallReply(callRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(heldCallReply);
            logger.Debug("ProcessHeldCallRequest - Send HeldCallReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessHeldCallRequest end.");
        }

        /// <summary>
        /// Ending a call leaves m_activeController unchanged, so the device stays active for the
        /// next call.
        /// </summary>
        private void ProcessEndedCallRequest(CallRequest callRequest)
        {
            logger.Debug("ProcessEndedCallRequest - Id: " + callRequest.id + ", callId: " + callRequest.callId);
            EndedCallReply endedCallReply;

            lock (m_lock)
            {
                if (m_activeController != null)
                {
                    try
                    {
                        m_activeController.EndedCall(callRequest.callId);
                        endedCallReply = new EndedCallReply(callRequest.id, true, null);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error notifying ended call: " + e.ToString());
                        endedCallReply = new EndedCallReply(callRequest.id, false, e.Message);
                    }
                }
                else
                {
                    endedCallReply = new EndedCallReply(callRequest.id, false, "There is no active device.");
                }
            }

            string serializedReply = EventSerializer.SerializeServerEvent(endedCallReply);
            logger.Debug("ProcessEndedCallRequest - Send EndedCallReply: " + serializedReply);
            m_webSocketServer.Send(serializedReply);

            logger.Debug("ProcessEndedCallRequest end.");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // base.Dispose releases the label and the form's other child controls; components is
            // disposed first whenever it is set.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HeadsetService));
            this.lbDebugForm = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbDebugForm
            // 
            this.lbDebugForm.AutoSize = true;
            this.lbDebugForm.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbDebugForm.Location = new System.Drawing.Point(32, 66);
            this.lbDebugForm.Name = "lbDebugForm";
            this.lbDebugForm.Size = new System.Drawing.Size(268, 24);
            this.lbDebugForm.TabIndex = 0;
            this.lbDebugForm.Text = "Headset Service\'s debug form.";
            // 
            // HeadsetService
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(334, 161);
            this.Controls.Add(this.lbDebugForm);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "HeadsetService";
            this.Text = "Headset Service";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HeadsetService_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// The only control on the form. It is seen only when m_bShowDebugForm lets the window
        /// become visible.
        /// </summary>
        private Label lbDebugForm;
    }
}
