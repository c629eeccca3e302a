/*
 * Plain reply type; only its name sets it apart from the other base-only replies.
 */
namespace HeadsetService.Events
{
    public class IncomingCallReply : AbstractServerReply
    {
        public IncomingCallReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
