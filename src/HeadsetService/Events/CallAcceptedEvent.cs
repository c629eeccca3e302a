/*
 * Call event with no fields of its own; serialized with eventType "CallAcceptedEvent".
 */
namespace HeadsetService.Events
{
    public class CallAcceptedEvent : AbstractCallEvent
    {
        public CallAcceptedEvent(string controller, string device, string callId)
            : base(controller, device, callId)
        {
        }
    }
}
