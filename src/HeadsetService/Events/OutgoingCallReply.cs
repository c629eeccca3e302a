/*
 * Reply adding nothing to its base; reason is optional and defaults to null.
 */
namespace HeadsetService.Events
{
    public class OutgoingCallReply : AbstractServerReply
    {
        public OutgoingCallReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
