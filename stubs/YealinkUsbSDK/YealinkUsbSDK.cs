/*
 * Stand-in for the Yealink USB SDK (namespace YealinkUsbSDK), a vendor runtime that no registry
 * serves and that drives real USB headsets. It holds only the members that YealinkController
 * calls, written from those calls. A stand-in device keeps the state that the program sets on it
 * (HID mode, mute, and its calls by id with their contact) and prints each change to standard
 * output; a call command for an unknown call id is refused. The devices named in the environment
 * variable HEADSET_STANDIN_YEALINK (split by ';') are plugged at start and reported by each device
 * service's first scan; Device.Plug, Device.Unplug and Device.Press let a test or a person drive
 * the device side.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace YealinkUsbSDK
{
    /// <summary>
    /// Each device service adds itself to a static list when it is created. After a 200 ms delay it
    /// runs a first scan that reports the devices plugged so far and raises FirstScanDone. From
    /// then on, Plug, Unplug and Press reach every listed, scanned service through Raise,
    /// synchronously on the caller's thread. A service uninitialized before its delay ends never
    /// scans, and one uninitialized later gets no more events. Mute is one flag for the whole
    /// device, though MuteCall and UnmuteCall still need a known call id.
    /// </summary>
    public enum HidStateDef
    {
        STD_HID,
        YL_HID
    }

    public enum ReturnCodeDef
    {
        SUCCESS,
        INVALID_CALL_ID
    }

    public enum CallAction
    {
        Accept,
        Reject,
        Hold,
        Resume,
        Terminate,
        Mute,
        Unmute
    }

    public class CloudConfig
    {
        public string BaseUrlCapabilities { get; set; }
        public string BaseUrlFirmware { get; set; }
        public bool BlockAllNetworkAccess { get; set; }
        public string Proxy { get; set; }
    }

    public class ConfigurationParams
    {
        public CloudConfig CloudConfig { get; set; }
        public string Reserved { get; set; }
    }

    public class ContactInfo
    {
        public string Name { get; set; }
    }

    public class DeviceAddedEventArgs : EventArgs
    {
        public DeviceAddedEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    public class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(int deviceId)
        {
            DeviceId = deviceId;
        }

        public int DeviceId { get; }
    }

    public class CallActionEventArgs : EventArgs
    {
        public CallActionEventArgs(CallAction type, int callId)
        {
            Type = type;
            CallId = callId;
        }

        public CallAction Type { get; }
        public int CallId { get; }
    }

    public interface IDevice
    {
        int DeviceId { get; }
        string Name { get; }
        string DongleName { get; }
        int ProductId { get; }
    }

    public interface ICallControl
    {
        HidStateDef GetHidWorkingState();
        bool IsYlHidStdHidSupported();
        ReturnCodeDef SetHidWorkingState(HidStateDef hidState);
        ReturnCodeDef MuteCall(int callId);
        ReturnCodeDef UnmuteCall(int callId);
        ReturnCodeDef IncomingCall(int callId, ContactInfo contactInfo);
        ReturnCodeDef OutgoingCall(int callId, ContactInfo contactInfo);
        ReturnCodeDef AnswerCall(int callId);
        ReturnCodeDef HoldCall(int callId, ContactInfo contactInfo);
        ReturnCodeDef ResumeCall(int callId);
        ReturnCodeDef TerminateCall(int callId);
    }

    public interface IDeviceService
    {
        event EventHandler FirstScanDone;
        event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        event EventHandler<CallActionEventArgs> CallActionEventInput;
        void Uninitialize();
    }

    public interface IIntegrationService
    {
        bool ConnectToYealinkConnecter(string appGuid, string clientName);
        void DisconnectFromYealinkConnecter();
        void SetSoftphoneReady(bool ready);
    }

    public class ServiceFactory
    {
        // The stand-in reaches no cloud, so the app id and the configuration change nothing.
        public void SetAppId(string appId)
        {
        }

        public void SetConfigurationParameters(ConfigurationParams configurationParams)
        {
        }

        public IDeviceService CreateDeviceService()
        {
            return new DeviceService();
        }

        public IIntegrationService CreateIntegrationService()
        {
            return new IntegrationService();
        }
    }

    /// <summary>
    /// A call as the stand-in device holds it: its state (ringing, dialing, talking, held) and
    /// its contact.
    /// </summary>
    public class Call
    {
        public string State { get; internal set; }
        public string Contact { get; internal set; }
    }

    /// <summary>
    /// A plugged stand-in headset, or its dongle when it has one.
    /// </summary>
    public class Device : IDevice, ICallControl
    {
        private static readonly List<Device> s_plugged = new List<Device>();
        private static int s_deviceIdCounter;
        private readonly Dictionary<int, Call> m_calls = new Dictionary<int, Call>();

        static Device()
        {
            string names = Environment.GetEnvironmentVariable("HEADSET_STANDIN_YEALINK") ?? string.Empty;
            foreach (string name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                s_plugged.Add(new Device(name, string.Empty));
            }
        }

        private Device(string name, string dongleName)
        {
            DeviceId = Interlocked.Increment(ref s_deviceIdCounter);
            Name = name;
            DongleName = dongleName;
            Print("plugged");
        }

        public int DeviceId { get; }
        public string Name { get; }
        public string DongleName { get; }
        public int ProductId => 0;
        public HidStateDef HidState { get; private set; } = HidStateDef.STD_HID;
        public bool Muted { get; private set; }

        public Dictionary<int, Call> Calls
        {
            get
            {
                lock (m_calls)
                {
                    return new Dictionary<int, Call>(m_calls);
                }
            }
        }

        internal static List<Device> Plugged
        {
            get
            {
                lock (s_plugged)
                {
                    return new List<Device>(s_plugged);
                }
            }
        }

        public static Device Plug(string name, string dongleName = "")
        {
            Device device = new Device(name, dongleName);
            lock (s_plugged)
            {
                s_plugged.Add(device);
            }
            DeviceService.Raise(service => service.OnDeviceAdded(device));
            return device;
        }

        public static void Unplug(string name)
        {
            Device device;
            lock (s_plugged)
            {
                device = s_plugged.Find(d => d.Name == name);
                s_plugged.Remove(device);
            }
            device.Print("unplugged");
            DeviceService.Raise(service => service.OnDeviceRemoved(device.DeviceId));
        }

        public static Device Find(string name)
        {
            return Plugged.Find(d => d.Name == name);
        }

        /// <summary>
        /// A call action taken on the headset, on one of its calls.
        /// </summary>
        public void Press(CallAction callAction, int callId)
        {
            Print("call " + callId + ": " + callAction);
            DeviceService.Raise(service => service.OnCallAction(callAction, callId));
        }

        public HidStateDef GetHidWorkingState()
        {
            return HidState;
        }

        public bool IsYlHidStdHidSupported()
        {
            return true;
        }

        public ReturnCodeDef SetHidWorkingState(HidStateDef hidState)
        {
            HidState = hidState;
            Print("HID working state " + hidState);
            return ReturnCodeDef.SUCCESS;
        }

        public ReturnCodeDef MuteCall(int callId)
        {
            return SetMuted(callId, true);
        }

        public ReturnCodeDef UnmuteCall(int callId)
        {
            return SetMuted(callId, false);
        }

        public ReturnCodeDef IncomingCall(int callId, ContactInfo contactInfo)
        {
            return NewCall(callId, "ringing", contactInfo);
        }

        public ReturnCodeDef OutgoingCall(int callId, ContactInfo contactInfo)
        {
            return NewCall(callId, "dialing", contactInfo);
        }

        public ReturnCodeDef AnswerCall(int callId)
        {
            return SetCallState(callId, "talking");
        }

        public ReturnCodeDef HoldCall(int callId, ContactInfo contactInfo)
        {
            return SetCallState(callId, "held");
        }

        public ReturnCodeDef ResumeCall(int callId)
        {
            return SetCallState(callId, "talking");
        }

        public ReturnCodeDef TerminateCall(int callId)
        {
            lock (m_calls)
            {
                if (!m_calls.Remove(callId))
                {
                    return Refuse(callId, "terminate");
                }
            }
            Print("call " + callId + " ended");
            return ReturnCodeDef.SUCCESS;
        }

        private ReturnCodeDef NewCall(int callId, string state, ContactInfo contactInfo)
        {
            lock (m_calls)
            {
                m_calls[callId] = new Call { State = state, Contact = contactInfo.Name };
            }
            Print("call " + callId + " " + state + " (" + contactInfo.Name + ")");
            return ReturnCodeDef.SUCCESS;
        }

        private ReturnCodeDef SetCallState(int callId, string state)
        {
            lock (m_calls)
            {
                if (!m_calls.ContainsKey(callId))
                {
                    return Refuse(callId, state);
                }
                m_calls[callId].State = state;
            }
            Print("call " + callId + " " + state);
            return ReturnCodeDef.SUCCESS;
        }

        private ReturnCodeDef SetMuted(int callId, bool muted)
        {
            lock (m_calls)
            {
                if (!m_calls.ContainsKey(callId))
                {
                    return Refuse(callId, muted ? "mute" : "unmute");
                }
            }
            Muted = muted;
            Print(muted ? "muted" : "unmuted");
            return ReturnCodeDef.SUCCESS;
        }

        private ReturnCodeDef Refuse(int callId, string command)
        {
            Print(command + " refused: no call " + callId);
            return ReturnCodeDef.INVALID_CALL_ID;
        }

        private void Print(string change)
        {
            Console.WriteLine("Yealink stand-in: " + (string.IsNullOrEmpty(DongleName) ? Name : DongleName) + ": " + change);
        }
    }

    internal class DeviceService : IDeviceService
    {
        private static readonly List<DeviceService> s_services = new List<DeviceService>();
        private bool m_bScanned;

        public DeviceService()
        {
            lock (s_services)
            {
                s_services.Add(this);
            }
            // Like the SDK, the first scan runs in the background, once the caller has had time
            // to subscribe to the events.
            Task.Delay(200).ContinueWith(task => FirstScan());
        }

        public event EventHandler FirstScanDone;
        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        public event EventHandler<CallActionEventArgs> CallActionEventInput;

        internal static void Raise(Action<DeviceService> action)
        {
            List<DeviceService> services;
            lock (s_services)
            {
                services = s_services.FindAll(s => s.m_bScanned);
            }
            services.ForEach(action);
        }

        private void FirstScan()
        {
            lock (s_services)
            {
                if (!s_services.Contains(this))
                {
                    return;
                }
                m_bScanned = true;
            }
            Device.Plugged.ForEach(OnDeviceAdded);
            FirstScanDone?.Invoke(this, EventArgs.Empty);
        }

        internal void OnDeviceAdded(Device device)
        {
            DeviceAdded?.Invoke(this, new DeviceAddedEventArgs(device));
        }

        internal void OnDeviceRemoved(int deviceId)
        {
            DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(deviceId));
        }

        internal void OnCallAction(CallAction callAction, int callId)
        {
            CallActionEventInput?.Invoke(this, new CallActionEventArgs(callAction, callId));
        }

        public void Uninitialize()
        {
            lock (s_services)
            {
                s_services.Remove(this);
            }
        }
    }

    /// <summary>
    /// The SDK's link to the Yealink connecter application: one softphone at a time.
    /// </summary>
    public class IntegrationService : IIntegrationService
    {
        public static string ConnectedClientName { get; private set; }
        public static bool SoftphoneReady { get; private set; }

        public bool ConnectToYealinkConnecter(string appGuid, string clientName)
        {
            ConnectedClientName = clientName;
            Console.WriteLine("Yealink stand-in: softphone '" + clientName + "' connected (" + appGuid + ")");
            return true;
        }

        public void DisconnectFromYealinkConnecter()
        {
            Console.WriteLine("Yealink stand-in: softphone '" + ConnectedClientName + "' disconnected");
            ConnectedClientName = null;
        }

        public void SetSoftphoneReady(bool ready)
        {
            SoftphoneReady = ready;
            Console.WriteLine("Yealink stand-in: softphone " + (ready ? "ready" : "not ready"));
        }
    }
}
