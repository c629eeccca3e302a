/*
 * Declares the contract a headset controller exposes to the service: availability and device
 * listing, connecting under a client name, activating a device by name, mute control, and
 * call-state notifications keyed by a call identifier. Enums for call states and for call and
 * device events sit alongside it. Controllers report back through two events, whose delegates each
 * take a single event-args object.
 */
using System.Collections.Generic;

namespace HeadsetService.Controllers
{
    public enum CallControlState
    {
        Idle,
        IncomingCall,
        OutgoingCall,
        ConnectedCall,
        HeldCall,
        TwoCalls
    }

    public enum CallEventType
    {
        CallAccepted,
        CallEnded,
        CallRejected,
        CallHeld,
        CallRetrieved
    }

    public enum DeviceEventType
    {
        DeviceConnected,
        DeviceDisconnected,
        DeviceMuted,
        DeviceUnmuted
    }

    public interface IController
    {
        bool IsAvailable { get; }

        string Name { get; }

        string ActiveDeviceName { get; }

        List<string> DeviceNameList { get; }

        event ControllerDeviceEventHandler OnControllerDeviceEvent;
        
        event ControllerCallEventHandler OnControllerCallEvent;

        void Connect(string clientName);

        void Disconnect();

        bool Activate(string deviceName);

        void Deactivate();

        void Mute();

        void Unmute();

        void IncomingCall(string callId, string caller);

        void OutgoingCall(string callId, string callee);

        void ConnectedCall(string callId);

        void HeldCall(string callId);

        void EndedCall(string callId);

        /// <summary>
        /// Dispose is an ordinary interface member, because IController does not derive from
        /// IDisposable, so callers must invoke it directly.
        /// </summary>
        void Dispose();
    }

    public delegate void ControllerCallEventHandler(ControllerCallEventArgs controllerCallEvent);
    public delegate void ControllerDeviceEventHandler(ControllerDeviceEventArgs controllerDeviceEvent);
}
