/*
 * Plain data holder pairing a controller name with its device names, serialized as an element of
 * ControllerListReply's array.
 */
namespace HeadsetService.Events
{
    public class Controller
    {
        public readonly string name;
        public readonly string[] devices;

        public Controller(string name, string[] devices)
        {
            this.name = name;
            this.devices = devices;
        }
    }
}
