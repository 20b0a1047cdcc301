/*
 * Builds and links response PDUs for requests. The private CreateResponse picks the response class
 * that pairs with the request type and gives it the request's client. The public overloads call it
 * and may set a status. SetRequest and GetRequest store and read the back-link from a response to
 * its request, over the same ten request/response pairs.
 */
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
    internal static class SmppPduExtension
    {
        internal static TResponse CreateResponse<TResponse>(this SmppRequest<TResponse> request) 
            where TResponse : SmppResponse
        {
            // Casting to the non-generic SmppRequest binds the call to the private overload;
            // without the cast this method would call itself.
            return (TResponse)CreateResponse((SmppRequest)request);
        }

        internal static TResponse CreateResponse<TResponse>(this SmppRequest<TResponse> request, CommandStatus status) 
            where TResponse : SmppResponse
        {
            // If the request type has no case in the factory, the cast value is null.
            var response = (TResponse)CreateResponse((SmppRequest)request);
            response.Header.Status = status;

            return response;
        }

        internal static SmppResponse CreateResponse(this SmppRequest request, CommandStatus status)
        {
            // Because request is typed as SmppRequest, this binds to the private parameterless
            // overload below.
            var response = request.CreateResponse();
            response.Header.Status = status;

            return response;
        }

        /// <summary>
        /// Only the ten request types listed have a case; any other request type leaves response
        /// null, and null is returned.
        /// </summary>
        private static SmppResponse CreateResponse(this SmppRequest request)
        {
            SmppResponse response = null;

            switch (request)
            {
                case Bind bind:
                    response = new BindResp(bind);
                    break;
                case UnBind unBind:
                    response = new UnBindResp(unBind);
                    break;
                case EnquireLink enquireLink:
                    response = new EnquireLinkResp(enquireLink);
                    break;
                case SubmitSm submitSm:
                    response = new SubmitSmResp(submitSm);
                    break;
                case SubmitMulti submitMulti:
                    response = new SubmitMultiResp(submitMulti);
                    break;
                case QuerySm querySm:
                    response = new QuerySmResp(querySm);
                    break;
                case CancelSm cancelSm:
                    response = new CancelSmResp(cancelSm);
                    break;
                case ReplaceSm replaceSm:
                    response = new ReplaceSmResp(replaceSm);
                    break;
                case DeliverSm deliverSm:
                    response = new DeliverSmResp(deliverSm);
                    break;
                case DataSm dataSm:
                    response = new DataSmResp(dataSm);
                    break;
            }

            // The response takes the request's client, so GetEncodingMapper on the response goes
            // through the same client as the request.
            response?.SetClient(request.Client);

            return response;
        }

        internal static void SetRequest(this SmppResponse response, SmppRequest request)
        {
            // A case applies only when the request and response types form a matching pair. A
            // mismatched pair, such as a SubmitSm with a DeliverSmResp, matches nothing, and no
            // link is made.
            switch (request)
            {
                case Bind bind when response is BindResp bindResp:
                    bindResp.Request = bind;
                    break;
                case UnBind unBind when response is UnBindResp unBindResp:
                    unBindResp.Request = unBind;
                    break;
                case EnquireLink enquireLink when response is EnquireLinkResp enquireLinkResp:
                    enquireLinkResp.Request = enquireLink;
                    break;
                case SubmitSm submitSm when response is SubmitSmResp submitSmResp:
                    submitSmResp.Request = submitSm;
                    break;
                case SubmitMulti submitMulti when response is SubmitMultiResp submitMultiResp:
                    submitMultiResp.Request = submitMulti;
                    break;
                case QuerySm querySm when response is QuerySmResp querySmResp:
                    querySmResp.Request = querySm;
                    break;
                case CancelSm cancelSm when response is CancelSmResp cancelSmResp:
                    cancelSmResp.Request = cancelSm;
                    break;
                case ReplaceSm replaceSm when response is ReplaceSmResp replaceSmResp:
                    replaceSmResp.Request = replaceSm;
                    break;
                case DeliverSm deliverSm when response is DeliverSmResp deliverSmResp:
                    deliverSmResp.Request = deliverSm;
                    break;
                case DataSm dataSm when response is DataSmResp dataSmResp:
                    dataSmResp.Request = dataSm;
                    break;
            }
        }

        /// <summary>
        /// Returns null for response types not listed, and for a response whose Request was never
        /// set.
        /// </summary>
        internal static SmppRequest GetRequest(this SmppResponse response)
        {
            switch (response)
            {
                case BindResp bindResp:
                    return bindResp.Request;
                case UnBindResp unBindResp:
                    return unBindResp.Request;
                case EnquireLinkResp enquireLinkResp:
                    return enquireLinkResp.Request;
                case SubmitSmResp submitSmResp:
                    return submitSmResp.Request;
                case SubmitMultiResp submitMultiResp:
                    return submitMultiResp.Request;
                case QuerySmResp querySmResp:
                    return querySmResp.Request;
                case CancelSmResp cancelSmResp:
                    return cancelSmResp.Request;
                case ReplaceSmResp replaceSmResp:
                    return replaceSmResp.Request;
                case DeliverSmResp deliverSmResp:
                    return deliverSmResp.Request;
                case DataSmResp dataSmResp:
                    return dataSmResp.Request;
            }

            return null;
        }
    }
}
