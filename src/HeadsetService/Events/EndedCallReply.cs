/*
 * Base reply fields only; the class name sets eventType when serialized.
 */
namespace HeadsetService.Events
{
    public class EndedCallReply : AbstractServerReply
    {
        public EndedCallReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
