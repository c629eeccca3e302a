/*
 * Same fields as every call event; serialization labels it with its class name.
 */
namespace HeadsetService.Events
{
    public class CallRejectedEvent : AbstractCallEvent
    {
        public CallRejectedEvent(string controller, string device, string callId)
            : base(controller, device, callId)
        {
        }
    }
}
