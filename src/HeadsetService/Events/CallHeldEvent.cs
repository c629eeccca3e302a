/*
 * Call event whose only distinction is its type name, used as eventType when serialized.
 */
namespace HeadsetService.Events
{
    public class CallHeldEvent : AbstractCallEvent
    {
        public CallHeldEvent(string controller, string device, string callId)
            : base(controller, device, callId)
        {
        }
    }
}
