/*
 * Reply with the base id, success flag and reason; reason defaults to null.
 */
namespace HeadsetService.Events
{
    public class KeepAliveReply : AbstractServerReply
    {
        public KeepAliveReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
