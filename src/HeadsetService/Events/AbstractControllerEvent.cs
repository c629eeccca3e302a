/*
 * Base for server events tied to a controller; its public controller and device names become JSON
 * fields when serialized.
 */
namespace HeadsetService.Events
{
    public abstract class AbstractControllerEvent : ServerEvent
    {
        public readonly string controller;
        public readonly string device;

        public AbstractControllerEvent(string controller, string device)
        {
            this.controller = controller;
            this.device = device;
        }
    }
}
