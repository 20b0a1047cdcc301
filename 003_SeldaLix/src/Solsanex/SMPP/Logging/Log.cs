/*
 * Static logging helpers for the SMPP components. Each method takes the connection, session,
 * client or server behind an event as an ILogProvider, looks up its ILog through a shared
 * LoggerCache, and writes a fixed message at a fixed level. The Debug-level messages for PDUs and
 * failed requests check IsEnabled first, so no message is built when Debug is off. Dispose removes
 * a provider's cache entry.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Logging
{
	[ComVisible(false)]
	internal static class Log
	{
		/// <summary>
		/// Shared by all callers; LoggerCache stores its entries in a ConcurrentDictionary.
		/// </summary>
		private static readonly LoggerCache s_logger = new LoggerCache();

	    /// <summary>
	    /// Drops the provider's entry so the cache no longer holds the provider as a key; a later
	    /// lookup creates a new entry.
	    /// </summary>
	    internal static void Dispose(ILogProvider logProvider)
	    {
            s_logger.Remove(logProvider);
	    }

        public static void ConnectionEstablished(SmppConnection connection)
		{
			s_logger[connection].Info("{0} => {1} Connection established.", connection.LocalEndPoint, connection.RemoteEndPoint);
		}

		public static void Error(ILogProvider provider, string errorText)
		{
			s_logger[provider].Error(errorText);
		}

		public static void Error(ILogProvider provider, Exception ex, string errorText)
		{
			s_logger[provider].Error(ex, errorText);
		}

		public static void SendPDU(SmppSession smppSession, SmppPDU pdu)
		{
			var log = s_logger[smppSession];
			// Checking first skips the call entirely when Debug is off.
			if (log.IsEnabled(LogLevel.Debug))
				log.Debug("Send PDU: {0}", pdu);
		}

		public static void ReceivePDU(SmppSession smppSession, SmppPDU pdu)
		{
			var log = s_logger[smppSession];
			if (log.IsEnabled(LogLevel.Debug))
				log.Debug("PDU Received: {0}", pdu);
		}

		public static void CorruptedResponse(SmppSession smppSession, Exception ex)
		{
			s_logger[smppSession].Warn(ex, "Corrupted response PDU: " + ex.Message);
		}

		public static void CannotReadPDU(SmppSession smppSession, Exception ex)
		{
			s_logger[smppSession].Error(ex, "Cannot read PDU.");
		}

		public static void HandlerNotFoundForCommand(SmppSession smppSession, CommandSet command)
		{
			s_logger[smppSession].Warn("Handler not found for request Command {0}", command);
		}

		public static void Disconnected(SmppSession smppSession)
		{
			s_logger[smppSession].Info("{0} disconnected.", smppSession.Connection);
		}

		public static void SendRequestFailed(SmppClientBase smppClient, SmppResponse resp)
		{
			SendRequestFailed(s_logger[smppClient], resp);
		}

		public static void SendRequestFailed(SmppSession smppSession, SmppResponse resp)
		{
			SendRequestFailed(s_logger[smppSession], resp);
		}

		/// <summary>
		/// Three client statuses get a prefix naming the cause; any other status leaves the message
		/// null, which formats as an empty string in the {0} slot.
		/// </summary>
		private static void SendRequestFailed(ILog log, SmppResponse resp)
		{
			string message = null;
			if (resp.Header.Status == CommandStatus.SMPPCLIENT_NOCONN)
				message = "SMPP Session closed. ";
			else if (resp.Header.Status == CommandStatus.SMPPCLIENT_UNBOUND)
				message = "SMPP Session unbound. ";
			else if (resp.Header.Status == CommandStatus.SMPPCLIENT_RCVTIMEOUT)
				message = string.Format("Response timeout for request {0}. ", resp.GetRequest());

			SendRequestFailed(log, resp, message);
		}

		private static void SendRequestFailed(ILog log, SmppResponse resp, string message)
		{
			if (log.IsEnabled(LogLevel.Debug))
				log.Debug("{0}Return response {1}", message, resp);
		}

		public static void ReturnResponseOnCanceledRequest(SmppSession smppSession, SmppResponse resp)
		{
			// Shares the Debug-level output path with failed sends, with a fixed prefix for a
			// canceled request.
			SendRequestFailed(s_logger[smppSession], resp, "Request operation is canceled. ");
		}

		public static void CannotFindRequestForResponse(SmppSession smppSession, SmppResponse nackResp)
		{
			s_logger[smppSession].Warn("Cannot find request for response {0}. Response was received after ResponseTimeout or with wrong sequence_number.", nackResp);
		}

		public static void CannotSendResponse(SmppSession smppSession, SmppResponse resp)
		{
			s_logger[smppSession].Warn("Unable to send response PDU. {0}", resp);
		}

        public static void GenericNackReceived(SmppSession smppSession, SmppResponse resp)
        {
            // Logged at Error level, and the status is appended to the text rather than passed as
            // an argument.
            s_logger[smppSession].Error("GENERIC_NACK received. Status: " + resp.Header.Status);
        }

	    internal static void SessionInitTimeout(SmppServer smppServer, Socket socket)
	    {
            // Before a session exists the message goes through the server's logger and shows the
            // socket's two endpoints.
            s_logger[smppServer].Warn("{0} => {1} session initialization timeout. Closing the connection.", socket.LocalEndPoint, socket.RemoteEndPoint);
	    }

	    internal static void SessionInitTimeout(SmppSession session)
	    {
	        s_logger[session].Warn("{0} session initialization timeout. Closing the connection.", session);
	    }

	    internal static void InactivityTimeout(SmppSession session)
	    {
	        s_logger[session].Warn("{0} Inactivity timeout. Closing the connection.", session);
	    }

	    internal static void AcceptConnection(SmppServer smppServer, Socket socket)
	    {
            s_logger[smppServer].Debug("{0} => {1} accepting connection", socket.LocalEndPoint, socket.RemoteEndPoint);
	    }

	    internal static void AcceptConnectionFailed(SmppServer smppServer, Exception ex)
	    {
	        s_logger[smppServer].Warn(ex, "Accept connection failed.");
	    }

	    /// <summary>
	    /// This overload reports the socket error code at Error level, while the one without a code
	    /// logs at Warning level.
	    /// </summary>
	    internal static void AcceptConnectionFailed(SmppServer smppServer, Exception ex, SocketError socketError)
	    {
	        s_logger[smppServer].Error(ex, "Accept connection failed. ErrorCode:" + socketError);
	    }
	}
}
