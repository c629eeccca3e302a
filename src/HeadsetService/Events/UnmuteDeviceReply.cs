/*
 * Base-only reply whose class name becomes the eventType in its JSON envelope.
 */
namespace HeadsetService.Events
{
    public class UnmuteDeviceReply : AbstractServerReply
    {
        public UnmuteDeviceReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
