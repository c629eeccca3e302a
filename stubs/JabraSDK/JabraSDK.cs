/*
 * Stand-in for the Jabra device SDK (namespace JabraSDK), a vendor runtime that no registry serves
 * and that drives real USB headsets. It holds only the members that JabraController calls, written
 * from those calls. A stand-in device keeps the state that the program sets on it (HID mode,
 * ringer, hook, microphone mute) and prints each change to standard output. The devices named in
 * the environment variable HEADSET_STANDIN_JABRA (split by ';') are plugged at start and reported
 * by each device service's first scan; Device.Plug, Device.Unplug and Device.Press let a test or a
 * person drive the device side.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JabraSDK
{
    public enum HidState
    {
        StdHid,
        GnHid
    }

    public enum ClientStateId
    {
        NotReadyForTelephony,
        ReadyForTelephony
    }

    public enum ButtonId
    {
        OffHook,
        RejectCall,
        Hold,
        Mute,
        LineBusy
    }

    public class CloudConfig
    {
        public string BaseUrlCapabilities { get; set; }
        public string BaseUrlFirmware { get; set; }
        public bool BlockAllNetworkAccess { get; set; }
        public string Proxy { get; set; }
    }

    public class DeviceCatalogue
    {
        public uint DelayInSecondsBeforeStartingRefresh { get; set; }
        public bool FetchDataForUnknownDevicesInTheBackground { get; set; }
        public string PreloadZipFile { get; set; }
        public bool RefreshAtConnect { get; set; }
        public bool RefreshAtStartup { get; set; }
        public int RefreshScope { get; set; }
    }

    public class ConfigurationParams
    {
        public CloudConfig CloudConfig { get; set; }
        public DeviceCatalogue DeviceCatalogue { get; set; }
        public string Reserved2 { get; set; }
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
        public DeviceRemovedEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    public class RawButtonInputEventArgs : EventArgs
    {
        /// <summary>
        /// These properties have no setter and no constructor here, so they always read null, 0 or
        /// null, whereas the Jabra SDK fills them from the raw HID report.
        /// </summary>
        public string DeviceId { get; }
        public int Usage { get; }
        public int UsagePage { get; }
        public bool? Value { get; }
    }

    public class TranslatedButtonInputEventArgs : EventArgs
    {
        public TranslatedButtonInputEventArgs(ButtonId buttonId, bool? value)
        {
            ButtonId = buttonId;
            Value = value;
        }

        public ButtonId ButtonId { get; }
        public bool? Value { get; }
    }

    public interface IDevice
    {
        string Name { get; }
        string AudioDeviceName { get; }
        int ProductId { get; }
        string ParentInstanceId { get; }
        bool IsGnHidStdHidSupported { get; }
        HidState GetHidWorkingState();
        bool SetHidWorkingState(HidState hidState);
        void SetMicrophoneMuted(bool muted);
        void SetRinger(bool ringing);
        void SetHookState(bool offHook);
    }

    public interface IDeviceService
    {
        event EventHandler FirstScanDone;
        event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        event EventHandler<RawButtonInputEventArgs> RawButtonInput;
        event EventHandler<TranslatedButtonInputEventArgs> TranslatedButtonInput;
    }

    public interface IIntegrationService
    {
        ClientStateId ClientState { get; set; }
        bool ConnectClient(Guid clientGuid, string clientName, Version version);
        void DisconnectClient(Guid clientGuid);
    }

    public class ServiceFactory
    {
        // The stand-in reaches no cloud and has no catalogue, so the client id and the
        // configuration change nothing.
        public void SetClientId(string clientId)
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
    /// A plugged stand-in headset.
    /// </summary>
    public class Device : IDevice
    {
        private static readonly List<Device> s_plugged = new List<Device>();
        private static int s_instanceCounter;

        static Device()
        {
            string names = Environment.GetEnvironmentVariable("HEADSET_STANDIN_JABRA") ?? string.Empty;
            foreach (string name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                s_plugged.Add(new Device(name));
            }
        }

        private Device(string name)
        {
            Name = name;
            ParentInstanceId = "USB\\JABRA\\" + Interlocked.Increment(ref s_instanceCounter);
            Print("plugged");
        }

        public string Name { get; }
        /// <summary>
        /// This stub gives the device name as the audio device name, while the Jabra SDK reports
        /// the Windows audio endpoint name, which can differ.
        /// </summary>
        public string AudioDeviceName => Name;
        /// <summary>
        /// The product id is always 0 in this stub, whereas the Jabra SDK reports the headset's USB
        /// product id.
        /// </summary>
        public int ProductId => 0;
        public string ParentInstanceId { get; }
        public bool IsGnHidStdHidSupported => true;
        public HidState HidState { get; private set; } = HidState.StdHid;
        public bool Ringing { get; private set; }
        public bool OffHook { get; private set; }
        public bool MicrophoneMuted { get; private set; }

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

        public static Device Plug(string name)
        {
            Device device = new Device(name);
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
            DeviceService.Raise(service => service.OnDeviceRemoved(device));
        }

        public static Device Find(string name)
        {
            return Plugged.Find(d => d.Name == name);
        }

        /// <summary>
        /// A button on the headset: the services report it as translated button input.
        /// </summary>
        public void Press(ButtonId buttonId, bool? value)
        {
            Print("button " + buttonId + " " + value);
            DeviceService.Raise(service => service.OnTranslatedButtonInput(buttonId, value));
        }

        public HidState GetHidWorkingState()
        {
            return HidState;
        }

        public bool SetHidWorkingState(HidState hidState)
        {
            HidState = hidState;
            Print("HID working state " + hidState);
            return true;
        }

        public void SetMicrophoneMuted(bool muted)
        {
            MicrophoneMuted = muted;
            Print(muted ? "microphone muted" : "microphone unmuted");
        }

        public void SetRinger(bool ringing)
        {
            Ringing = ringing;
            Print(ringing ? "ringer on" : "ringer off");
        }

        public void SetHookState(bool offHook)
        {
            OffHook = offHook;
            Print(offHook ? "off hook" : "on hook");
        }

        private void Print(string change)
        {
            Console.WriteLine("Jabra stand-in: " + Name + ": " + change);
        }
    }

    internal class DeviceService : IDeviceService, IDisposable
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
        public event EventHandler<TranslatedButtonInputEventArgs> TranslatedButtonInput;

        // Stand-in devices send no raw HID reports.
        public event EventHandler<RawButtonInputEventArgs> RawButtonInput
        {
            add { }
            remove { }
        }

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

        internal void OnDeviceRemoved(Device device)
        {
            DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(device));
        }

        internal void OnTranslatedButtonInput(ButtonId buttonId, bool? value)
        {
            TranslatedButtonInput?.Invoke(this, new TranslatedButtonInputEventArgs(buttonId, value));
        }

        public void Dispose()
        {
            lock (s_services)
            {
                s_services.Remove(this);
            }
        }
    }

    /// <summary>
    /// The SDK's link to the telephony integration: one client at a time.
    /// </summary>
    public class IntegrationService : IIntegrationService
    {
        public static string ConnectedClientName { get; private set; }
        public static ClientStateId CurrentClientState { get; private set; }

        public ClientStateId ClientState
        {
            get { return CurrentClientState; }
            set
            {
                CurrentClientState = value;
                Console.WriteLine("Jabra stand-in: client state " + value);
            }
        }

        public bool ConnectClient(Guid clientGuid, string clientName, Version version)
        {
            ConnectedClientName = clientName;
            Console.WriteLine("Jabra stand-in: client '" + clientName + "' connected (" + clientGuid + ", " + version + ")");
            return true;
        }

        public void DisconnectClient(Guid clientGuid)
        {
            Console.WriteLine("Jabra stand-in: client '" + ConnectedClientName + "' disconnected (" + clientGuid + ")");
            ConnectedClientName = null;
        }
    }
}
