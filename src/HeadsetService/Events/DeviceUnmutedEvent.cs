/*
 * A controller event that hands its controller and device unchanged to its base.
 */
namespace HeadsetService.Events
{
    public class DeviceUnmutedEvent : AbstractControllerEvent
    {
        public DeviceUnmutedEvent(string controller, string device)
            : base(controller, device)
        {
        }
    }
}
