/*
 * Call request that adds the caller to the call identifier and request id.
 */
namespace HeadsetService.Requests
{
    public class IncomingCallRequest : CallRequest
    {
        public readonly string caller;

        public IncomingCallRequest(int id, string callId, string caller)
            : base(id, callId)
        {
            this.caller = caller;
        }
    }
}
