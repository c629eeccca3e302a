/*
 * Call request naming the callee, on top of the call identifier and request id.
 */
namespace HeadsetService.Requests
{
    public class OutgoingCallRequest : CallRequest
    {
        public readonly string callee;

        public OutgoingCallRequest(int id, string callId, string callee)
            : base(id, callId)
        {
            this.callee = callee;
        }
    }
}
