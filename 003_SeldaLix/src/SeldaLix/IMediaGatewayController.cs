using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// COM-visible callback contract between the sip stack and the host; the fixed GUID identifies
    /// it to COM clients, so changing it or reordering members breaks existing callers.
    /// </summary>
    [ComVisible(true), Guid("E32CC74D-9CA4-4685-8E56-AB4249C3C9EB")]
    public interface IMediaGatewayController
   {
        // called by sip stack.
        void OnCreatedSession_UAS(
            // this can be used by sip stack for further notification
            ISIPUserAgent sipUA,
            // local sip statck uses it to negotiate with its local sdp agent
            // no data should be accessed from this thread
            // no other calls to remote sdp agent should be done
            ISDPAgent remoteSDPAgent,
            // remote party. Already parsed by sip stack for security reasons.
            // Can be used to select local media controller and not to do
            // unnecessary call to create local part of session
            string fromURI,
            // local address of the recently created session
            // Will not be required when sip agent deployed on the same machine
            string callerIpAddress,
            // remote addres of the party
            // Will not be required when sip agent deployed on the same machine
            string calledIpAddress,
            // for fine tuning
            string toURI,
            // where to send BYE, re-INVITE, etc.
            string remoteContactURI,
            // complete (raw) set of headers received for INVITE. Can be used for
            // further analysis
            IMessageHeaders headers,

            // for authentication if needed
            string authUserName,
            // use existing call id. Useful for diagnostics
            string callId,

            // only created session manager has the right to access created session
            // in secure way. Can be also used to report call status
            out ISIPUserAgentManager sipUAManager,
            // created local sdp
            out ISDPAgent localSDPAgent,
            // suggested name for logging for local sdp agent
            out string name
        );

        void OnError(string message);
        /// <summary>
        /// Called for every incoming sip message; messageInfo carries the remote endpoint already
        /// formatted, fromHost and fromPort carry it split out.
        /// </summary>
        bool OnReceivedSipMessage(
            // raw sip message
            string message, 
            // remote address and port in format <203.0.113.20:5060>
            string messageInfo,
            string fromHost,
            int fromPort,
            // sip callid header
            string callId,
            // first to for requests
            string lineStr,
            string method,
            int statusCode,
            // true for request
            bool requestOrResponse);
        /// <summary>
        /// Mirror of OnReceivedSipMessage for outgoing messages, with the destination in toHost and
        /// toPort.
        /// </summary>
        void OnTransmittedSipMessage(
            // raw sip message
            string message,
            // remote address and port in format <203.0.113.20:5060>
            string messageInfo,
            string toHost,
            int toPort,
            // sip callid header
            string callId,
            // first to for requests
            string lineStr,
            string method,
            int statusCode,
            // true for request
            bool requestOrResponse);

        /// <summary>
        /// Reports a request the stack rejected; only the method is given, not a status code.
        /// </summary>
        void OnProcessedReceivedSipRequestWithError(
            // raw sip message that is rejected
            string message,
            // remote address and port in format <203.0.113.20:5060>
            string messageInfo,
            string fromHost,
            int fromPort,
            // Request that is rejected for some reason
            string method);

        /// <summary>
        /// Logging sink for the stack; GetLogLevel lets callers skip building messages above the
        /// current level.
        /// </summary>
        void WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel);
        LogLevel GetLogLevel();
        void SDM(string eventType, string eventTypeData);

        /// <summary>
        /// Members named by one letter are kept as they stand; their meaning is not shown here.
        /// </summary>
        string D(string s);
        string E(string s);
        int V(string pk, string d, string s);
        void LW();
        /// <summary>
        /// Time is returned through an out parameter and is in UTC.
        /// </summary>
        void GetDateTimeNowUtc(out DateTime now);
        void OnD();
    }
}
