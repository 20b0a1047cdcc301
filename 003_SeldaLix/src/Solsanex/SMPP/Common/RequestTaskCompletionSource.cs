/*
 * A completion source bound to one SMPP request, whose task finishes with the matching response.
 * Continuations run asynchronously, so code awaiting the response does not run on the thread that
 * completes it.
 */
using System.Threading.Tasks;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Common
{
    internal class RequestTaskCompletionSource : TaskCompletionSource<SmppResponse>
    {
        public SmppRequest Request { get; }
        public string TraceParent { get; }

        public RequestTaskCompletionSource(SmppRequest request) : base(request, TaskCreationOptions.RunContinuationsAsynchronously)
        {
            Request = request;
        }

        public void SetResponse(SmppResponse response)
        {
            // Links the response to its request before completing. TrySetResult ignores any later
            // completion instead of throwing.
            response.SetRequest(Request);
            TrySetResult(response);
        }
    }
}
