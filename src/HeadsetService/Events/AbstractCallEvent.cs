/*
 * Base for call events sent to the client, adding a call identifier to the controller and device
 * names.
 */
namespace HeadsetService.Events
{
    public abstract class AbstractCallEvent : AbstractControllerEvent
    {
        public readonly string callId;

        public AbstractCallEvent(string controller, string device, string callId)
            : base(controller, device)
        {
            this.callId = callId;
        }
    }
}
