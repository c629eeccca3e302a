/*
 * Device event arguments from a controller, adding a device event type to the controller and
 * device the base class keeps.
 */
namespace HeadsetService.Controllers
{
    public class ControllerDeviceEventArgs : AbstractControllerEventArgs
    {
        // Constructor
        public ControllerDeviceEventArgs(IController controller, string device, DeviceEventType eventType)
            : base(controller, device)
        {
            EventType = eventType;
        }

        // Properties
        public DeviceEventType EventType { get; }
    }
}
