/*
 * Parses client requests in two steps: DeserializeRequestType reads requestType from the whole
 * message, then a typed method deserializes only the text after the content key into the matching
 * request class. The cut assumes content is the last field and the message ends with a single
 * closing brace. Input without that key is logged and parsed whole.
 */
using HeadsetService.Events;
using NLog;
using Newtonsoft.Json;

namespace HeadsetService.Requests
{
    public class RequestDeserializer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Minimal shape for reading requestType alone; Json.NET skips the other fields and passes
        /// the value through the constructor.
        /// </summary>
        private class ClientRequestType
        {
            public readonly RequestType requestType;

            public ClientRequestType(RequestType requestType)
            {
                this.requestType = requestType;
            }
        }

        /// <summary>
        /// Matched as exact text, with no space allowed between the closing quote and the colon.
        /// </summary>
        private static readonly string CONTENT = "\"content\":";
        private static readonly int CONTENT_SIZE = CONTENT.Length;

        // Forbid contruction
        private RequestDeserializer()
        {
        }

        // JSON request structure
        // { "version" : <int>, "messageType" : "request", "reqID" : <int>, "requestType" : "<value>", "content" : }
        // Since it is not possible to directly decode such a structure, decode the "content" field linked to the "requestType"
        private static string ExtractContent(string request)
        {
            if (!string.IsNullOrEmpty(request))
            {
                int indexContent = request.IndexOf(CONTENT);
                if (indexContent > 0)
                {
                    indexContent += CONTENT_SIZE;
                    // Skips the 10-character key and drops the final character, the outer closing
                    // brace: {"reqID":1,"content":{"device":"A"}} gives {"device":"A"}.
                    return request.Substring(indexContent, request.Length - indexContent - 1);
                }
            }
            // Null, empty or content-less input is returned unchanged, so the caller deserializes
            // the whole message instead.
            logger.Warn($"ExtractContent - Content is invalid: {request}");
            return request;
        }

        // To match with latest API V2 specification
        public static RequestType DeserializeRequestType(string request)
        {
            return JsonConvert.DeserializeObject<ClientRequestType>(request).requestType;
        }

        // To match with latest API V2 specification
        public static ClientRequest DeserializeClientRequest(string request)
        {
            return JsonConvert.DeserializeObject<ClientRequest>(ExtractContent(request));
        }

        public static EstablishConnectionRequest DeserializeEstablishConnectionRequest(string request)
        {
            return JsonConvert.DeserializeObject<EstablishConnectionRequest>(ExtractContent(request));
        }

        public static ActivateDeviceRequest DeserializeActivateDeviceRequest(string request)
        {
            return JsonConvert.DeserializeObject<ActivateDeviceRequest>(ExtractContent(request));
        }

        public static CallRequest DeserializeCallRequest(string request)
        {
            return JsonConvert.DeserializeObject<CallRequest>(ExtractContent(request));
        }

        public static IncomingCallRequest DeserializeIncomingCallRequest(string request)
        {
            return JsonConvert.DeserializeObject<IncomingCallRequest>(ExtractContent(request));
        }

        public static OutgoingCallRequest DeserializeOutgoingCallRequest(string request)
        {
            return JsonConvert.DeserializeObject<OutgoingCallRequest>(ExtractContent(request));
        }
    }
}
