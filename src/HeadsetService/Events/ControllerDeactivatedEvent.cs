/*
 * Controller event adding a reason text to the controller and device names, written as a reason
 * field in JSON.
 */
namespace HeadsetService.Events
{
    public class ControllerDeactivatedEvent : AbstractControllerEvent
    {
        public readonly string reason;

        public ControllerDeactivatedEvent(string controller, string device, string reason)
            : base(controller, device)
        {
            this.reason = reason;
        }
    }
}
