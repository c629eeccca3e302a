/*
 * Reply that carries an array of Controller entries, each a name with its devices, beside the base
 * reply fields.
 */
namespace HeadsetService.Events
{
    public class ControllerListReply : AbstractServerReply
    {
        public readonly Controller[] controllers;

        public ControllerListReply(int id, bool successful, Controller[] controllers, string reason = null)
            : base(id, successful, reason)
        {
            this.controllers = controllers;
        }
    }
}
