/*
 * No fields of its own; serialized like every reply, with its class name as eventType.
 */
namespace HeadsetService.Events
{
    public class HeldCallReply : AbstractServerReply
    {
        public HeldCallReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
