/*
 * Connection request carrying a client name beside the request id; Json.NET fills both through the
 * constructor.
 */
namespace HeadsetService.Requests
{
    public class EstablishConnectionRequest : ClientRequest
    {
        public readonly string clientName;

        public EstablishConnectionRequest(int id, string clientName)
            : base(id)
        {
            this.clientName = clientName;
        }
    }
}
