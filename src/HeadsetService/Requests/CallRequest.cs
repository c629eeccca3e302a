/*
 * Base for call requests, adding a call identifier to the request id.
 */
namespace HeadsetService.Requests
{
    public class CallRequest : ClientRequest
    {
        public readonly string callId;

        public CallRequest(int id, string callId)
            : base(id)
        {
            this.callId = callId;
        }
    }
}
