/*
 * Reply with only its base fields: id, success flag and a reason that defaults to null.
 */
namespace HeadsetService.Events
{
    public class DeactivateDeviceReply : AbstractServerReply
    {
        public DeactivateDeviceReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
