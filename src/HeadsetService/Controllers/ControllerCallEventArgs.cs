/*
 * Call event arguments from a controller: besides the controller and device kept by the base
 * class, they carry a call event type and call identifier.
 */
namespace HeadsetService.Controllers
{
    public class ControllerCallEventArgs : AbstractControllerEventArgs
    {
        // Constructor
        public ControllerCallEventArgs(IController controller, string device, CallEventType eventType, string callId)
            : base(controller, device)
        {
            EventType = eventType;
            CallId = callId;
        }

        // Properties
        public CallEventType EventType { get; }
        public string CallId { get; }
    }
}
