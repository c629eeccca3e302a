/*
 * Base for controller event arguments, fixing at construction the controller that raised the event
 * and the device name.
 */
namespace HeadsetService.Controllers
{
    public abstract class AbstractControllerEventArgs
    {
        // Constructor
        public AbstractControllerEventArgs(IController controller, string device)
        {
            Controller = controller;
            Device = device;
        }

        // Properties
        public IController Controller { get; }
        public string Device { get; }
    }
}
