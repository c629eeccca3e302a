/*
 * Adds nothing to its base; its class name becomes the eventType in serialized JSON.
 */
namespace HeadsetService.Events
{
    public class CallEndedEvent : AbstractCallEvent
    {
        public CallEndedEvent(string controller, string device, string callId)
            : base(controller, device, callId)
        {
        }
    }
}
