/*
 * Base-only reply; serialization writes its class name as the eventType.
 */
namespace HeadsetService.Events
{
    public class MuteDeviceReply : AbstractServerReply
    {
        public MuteDeviceReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
