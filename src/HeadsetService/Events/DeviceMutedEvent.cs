/*
 * A controller event that hands its controller and device unchanged to its base.
 */
namespace HeadsetService.Events
{
    public class DeviceMutedEvent : AbstractControllerEvent
    {
        public DeviceMutedEvent(string controller, string device)
            : base(controller, device)
        {
        }
    }
}
