/*
 * Stand-in for the Plantronics Hub's COM types (namespace Interop.Plantronics) that
 * src/Interop/Plantronics and PolyController use and nobody defines. The Hub is a vendor runtime
 * that no registry serves, and there is no COM here. These files are compiled together with
 * src/Interop/Plantronics. A stand-in device keeps the state that the program sets on it (mute,
 * and its calls by id with their state and contact) and prints each change to standard output;
 * a call command for an unknown call is refused. The devices named in the environment variable
 * HEADSET_STANDIN_POLY (split by ';') are plugged at start; the last one plugged is the Hub's
 * active device. COMDevice.Plug, COMDevice.Unplug and COMDevice.Press let a test or a person
 * drive the device side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Interop.Plantronics
{
    public interface COMCall : ICOMCall
    {
    }

    public interface COMContact : ICOMContact
    {
    }

    public class COMCallEventArgs
    {
        public COMCallEventArgs(COMCall call, CallState callState)
        {
            this.call = call;
            CallState = callState;
        }

        public COMCall call { get; }
        public CallState CallState { get; }
    }

    public class COMStateDeviceEventArgs
    {
        public COMStateDeviceEventArgs(DeviceChangeState deviceState)
        {
            DeviceState = deviceState;
        }

        public DeviceChangeState DeviceState { get; }
    }

    /// <summary>
    /// A call as the stand-in device holds it: its state (ringing, dialing, talking, held) and
    /// its contact.
    /// </summary>
    public class COMDeviceCall
    {
        internal COMCall Call { get; set; }
        public string State { get; internal set; }
        public string Contact { get; internal set; }
    }

    public class COMDeviceListener
    {
        private readonly COMDevice m_device;
        private bool m_bMute;

        internal COMDeviceListener(COMDevice device)
        {
            m_device = device;
        }

        public bool mute
        {
            get { return m_bMute; }
            set
            {
                m_bMute = value;
                m_device.Print(value ? "muted" : "unmuted");
            }
        }
    }

    /// <summary>
    /// A plugged stand-in headset.
    /// </summary>
    public class COMDevice
    {
        private static readonly List<COMDevice> s_plugged = new List<COMDevice>();
        private readonly Dictionary<int, COMDeviceCall> m_calls = new Dictionary<int, COMDeviceCall>();

        static COMDevice()
        {
            string names = Environment.GetEnvironmentVariable("HEADSET_STANDIN_POLY") ?? string.Empty;
            foreach (string name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                s_plugged.Add(new COMDevice(name));
            }
        }

        private COMDevice(string name)
        {
            ProductName = name;
            InternalName = name;
            DeviceListener = new COMDeviceListener(this);
            Print("plugged");
        }

        public int ProductId => 0;
        public string ProductName { get; }
        public string InternalName { get; }
        public COMDeviceListener DeviceListener { get; }

        public Dictionary<int, COMDeviceCall> Calls
        {
            get
            {
                lock (m_calls)
                {
                    return new Dictionary<int, COMDeviceCall>(m_calls);
                }
            }
        }

        /// <summary>
        /// The Hub's active device: the last one plugged that is still plugged.
        /// </summary>
        internal static COMDevice Active
        {
            get
            {
                lock (s_plugged)
                {
                    if (s_plugged.Count == 0)
                    {
                        throw new COMException("No device is attached.");
                    }
                    return s_plugged[s_plugged.Count - 1];
                }
            }
        }

        public static COMDevice Plug(string name)
        {
            COMDevice device = new COMDevice(name);
            lock (s_plugged)
            {
                s_plugged.Add(device);
            }
            COMSessionManager.Raise(new COMStateDeviceEventArgs(DeviceChangeState.DeviceState_Added));
            return device;
        }

        public static void Unplug(string name)
        {
            COMDevice device;
            lock (s_plugged)
            {
                device = s_plugged.Find(d => d.ProductName == name);
                s_plugged.Remove(device);
            }
            device.Print("unplugged");
            COMSessionManager.Raise(new COMStateDeviceEventArgs(DeviceChangeState.DeviceState_Removed));
        }

        /// <summary>
        /// A button on the headset, which the Hub reports as a call state of one of its calls. The
        /// state is named without its prefix (AcceptCall for CallState_AcceptCall), because the
        /// embedded interop enum cannot be named outside the program.
        /// </summary>
        public void Press(int callId, string callState)
        {
            Print("call " + callId + ": " + callState);
            COMSession.Raise(new COMCallEventArgs(Calls[callId].Call, (CallState)Enum.Parse(typeof(CallState), "CallState_" + callState)));
        }

        internal void NewCall(COMCall call, string state, COMContact contact)
        {
            lock (m_calls)
            {
                m_calls[call.Id] = new COMDeviceCall { Call = call, State = state, Contact = contact.Name };
            }
            Print("call " + call.Id + " " + state + " (" + contact.Name + ")");
        }

        internal void SetCallState(COMCall call, string state)
        {
            lock (m_calls)
            {
                if (!m_calls.ContainsKey(call.Id))
                {
                    throw new COMException("Unknown call " + call.Id + ".");
                }
                if (state == null)
                {
                    m_calls.Remove(call.Id);
                }
                else
                {
                    m_calls[call.Id].State = state;
                }
            }
            Print("call " + call.Id + " " + (state ?? "ended"));
        }

        internal void Print(string change)
        {
            Console.WriteLine("Poly stand-in: " + ProductName + ": " + change);
        }
    }

    /// <summary>
    /// The Hub's call commands, which act on its active device.
    /// </summary>
    public class COMCallCommand
    {
        public void IncomingCall(COMCall call, COMContact contact, CallRingTone ringTone, CallAudioRoute audioRoute)
        {
            COMDevice.Active.NewCall(call, "ringing", contact);
        }

        public void OutgoingCall(COMCall call, COMContact contact, CallAudioRoute audioRoute)
        {
            COMDevice.Active.NewCall(call, "dialing", contact);
        }

        public void InsertCall(COMCall call, COMContact contact)
        {
            COMDevice.Active.NewCall(call, "talking", contact);
        }

        public void AnsweredCall(COMCall call)
        {
            COMDevice.Active.SetCallState(call, "talking");
        }

        public void HoldCall(COMCall call)
        {
            COMDevice.Active.SetCallState(call, "held");
        }

        public void ResumeCall(COMCall call)
        {
            COMDevice.Active.SetCallState(call, "talking");
        }

        public void TerminateCall(COMCall call)
        {
            COMDevice.Active.SetCallState(call, null);
        }
    }

    /// <summary>
    /// A plug-in's session with the Hub, which reports call states from the device.
    /// </summary>
    public class COMSession : ICOMCallEvents_Event
    {
        private static readonly List<COMSession> s_sessions = new List<COMSession>();
        private readonly COMCallCommand m_callCommand = new COMCallCommand();

        internal COMSession(string pluginName)
        {
            PluginName = pluginName;
            lock (s_sessions)
            {
                s_sessions.Add(this);
            }
        }

        public event ICOMCallEvents_onCallStateChangedEventHandler onCallStateChanged;

        public string PluginName { get; }

        public COMDevice GetActiveDevice()
        {
            return COMDevice.Active;
        }

        public COMCallCommand GetCallCommand()
        {
            return m_callCommand;
        }

        internal void Close()
        {
            lock (s_sessions)
            {
                s_sessions.Remove(this);
            }
        }

        internal static void Raise(COMCallEventArgs callEventArgs)
        {
            List<COMSession> sessions;
            lock (s_sessions)
            {
                sessions = new List<COMSession>(s_sessions);
            }
            sessions.ForEach(session => session.onCallStateChanged?.Invoke(callEventArgs));
        }
    }

    /// <summary>
    /// The Hub's session manager, which registers plug-ins and reports plugged and unplugged
    /// devices.
    /// </summary>
    public class COMSessionManager : ICOMSessionManager, ICOMSessionManagerEvents_Event
    {
        private static readonly List<COMSessionManager> s_sessionManagers = new List<COMSessionManager>();

        public COMSessionManager()
        {
            lock (s_sessionManagers)
            {
                s_sessionManagers.Add(this);
            }
        }

        public event ICOMSessionManagerEvents_onDeviceStateChangedEventHandler onDeviceStateChanged;

        public static List<string> RegisteredPluginNames { get; } = new List<string>();

        public void Register(string PluginName, out COMSession pSession)
        {
            pSession = new COMSession(PluginName);
            lock (RegisteredPluginNames)
            {
                RegisteredPluginNames.Add(PluginName);
            }
            Console.WriteLine("Poly stand-in: session '" + PluginName + "' registered");
        }

        public void Unregister(COMSession pSession)
        {
            pSession.Close();
            lock (RegisteredPluginNames)
            {
                RegisteredPluginNames.Remove(pSession.PluginName);
            }
            Console.WriteLine("Poly stand-in: session '" + pSession.PluginName + "' unregistered");
        }

        internal static void Raise(COMStateDeviceEventArgs deviceEventArgs)
        {
            List<COMSessionManager> sessionManagers;
            lock (s_sessionManagers)
            {
                sessionManagers = new List<COMSessionManager>(s_sessionManagers);
            }
            sessionManagers.ForEach(sessionManager => sessionManager.onDeviceStateChanged?.Invoke(deviceEventArgs));
        }
    }
}
