/*
 * Base for server replies, carrying an integer id, a success flag and a reason, each a public
 * field that JSON serialization writes out.
 */
namespace HeadsetService.Events
{
    public abstract class AbstractServerReply : ServerEvent
    {
        public readonly int id;
        public readonly bool successful;
        public readonly string reason;

        public AbstractServerReply(int id, bool successful, string reason)
        {
            this.id = id;
            this.successful = successful;
            this.reason = reason;
        }
    }
}
