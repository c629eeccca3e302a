/*
 * Reply with only the base fields; reason stays null when the caller omits it.
 */
namespace HeadsetService.Events
{
    public class ConnectedCallReply : AbstractServerReply
    {
        public ConnectedCallReply(int id, bool successful, string reason = null)
            : base(id, successful, reason)
        {
        }
    }
}
