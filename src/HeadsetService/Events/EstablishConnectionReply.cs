/*
 * Reply holding just the id, success flag and optional reason from its base class.
 */
namespace HeadsetService.Events
{
    public class EstablishConnectionReply : AbstractServerReply
    {
        public EstablishConnectionReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
