/*
 * No fields beyond the base call event; the JSON eventType comes from this class name.
 */
namespace HeadsetService.Events
{
    public class CallRetrievedEvent : AbstractCallEvent
    {
        public CallRetrievedEvent(string controller, string device, string callId)
            : base(controller, device, callId)
        {
        }
    }
}
