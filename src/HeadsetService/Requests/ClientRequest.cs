/*
 * A request holding only an integer id that is fixed at construction.
 */
namespace HeadsetService.Requests
{
    public class ClientRequest
    {
        public readonly int id;

        public ClientRequest(int id)
        {
            this.id = id;
        }
    }
}
