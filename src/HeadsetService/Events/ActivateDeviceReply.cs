/*
 * Device activation reply that adds a controller name to the base reply fields; reason defaults to
 * null.
 */
namespace HeadsetService.Events
{
    public class ActivateDeviceReply : AbstractServerReply
    {
        public readonly string controller;

        public ActivateDeviceReply(int id, bool successful, string controller, string reason = null)
            : base(id, successful, reason)
        {
            this.controller = controller;
        }
    }
}
