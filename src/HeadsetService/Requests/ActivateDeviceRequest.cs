/*
 * Device activation request, built by Json.NET through this constructor from the id and device
 * values.
 */
namespace HeadsetService.Requests
{
    public class ActivateDeviceRequest : ClientRequest
    {
        public readonly string device;

        public ActivateDeviceRequest(int id, string device)
            : base(id)
        {
            this.device = device;
        }
    }
}
