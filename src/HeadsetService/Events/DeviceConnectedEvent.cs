/*
 * A controller event that hands its controller and device unchanged to its base.
 */
namespace HeadsetService.Events
{
    public class DeviceConnectedEvent : AbstractControllerEvent
    {
        public DeviceConnectedEvent(string controller, string device)
            : base(controller, device)
        {
        }
    }
}
