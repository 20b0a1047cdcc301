// Stand-in for the SMPP library's event delegates, exceptions, licence entry, concatenation info and small helper types.
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.Parameters;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP
{
	public delegate void DisconnectedEventHandler(object sender);
	public delegate void UnBindEventHandler(object sender, UnBind data);
	public delegate void DataSmEventHandler(object sender, DataSm data);
	public delegate void EnquireLinkEventHandler(object sender, EnquireLink data);
	public delegate void AlertNotificationEventHandler(object sender, AlertNotification data);
	public delegate void DeliverSmEventHandler(object sender, DeliverSm data);
	public delegate void BindRespEventHandler(object sender, BindResp data);
	public delegate void BindEventHandler(object sender, Bind data);
	public delegate void OutBindEventHandler(object sender, OutBind data);
	public delegate void SubmitSmEventHandler(object sender, SubmitSm data);
	public delegate void SubmitMultiEventHandler(object sender, SubmitMulti data);
	public delegate void QuerySmEventHandler(object sender, QuerySm data);
	public delegate void CancelSmEventHandler(object sender, CancelSm data);
	public delegate void ReplaceSmEventHandler(object sender, ReplaceSm data);
	public delegate void ClientConnectedEventHandler(object sender, SmppServerClient client);
	public delegate void ClientDisconnectedEventHandler(object sender, SmppServerClient client);
	public delegate void ClientBindEventHandler(object sender, SmppServerClient client, Bind data);
	public delegate void ClientOutBindEventHandler(object sender, SmppOutbindServerClient client, OutBind data);
	public delegate void ClientUnBindEventHandler(object sender, SmppServerClient client, UnBind data);
	public delegate void ClientSubmitSmEventHandler(object sender, SmppServerClient client, SubmitSm data);
	public delegate void ClientSubmitMultiEventHandler(object sender, SmppServerClient client, SubmitMulti data);
	public delegate void ClientDataSmEventHandler(object sender, SmppServerClient client, DataSm data);
	public delegate void ClientQuerySmEventHandler(object sender, SmppServerClient client, QuerySm data);
	public delegate void ClientCancelSmEventHandler(object sender, SmppServerClient client, CancelSm data);
	public delegate void ClientReplaceSmEventHandler(object sender, SmppServerClient client, ReplaceSm data);
	public delegate void ClientEnquireLinkEventHandler(object sender, SmppServerClient client, EnquireLink data);

	/// <summary>Entry for the licence text; the library files hold no licence check, so the text is accepted and not used.</summary>
	public static class LicenseManager
	{
		public static void SetLicense(string licenseText)
		{
		}
	}

	internal static class ByteArray
	{
		public static string ToHexString(ArraySegment<byte> data) => BitConverter.ToString(data.Array, data.Offset, data.Count).Replace("-", "");
	}

	public static class DelegateExtensions
	{
		/// <summary>
		/// True when a subscriber is attached other than the SmppServer relays that forward client events to the server's events
		/// (whether those have subscribers is asked through SmppServer.HasSubscription).
		/// </summary>
		public static bool HasExternalSubscriptions(this Delegate handler)
		{
			return handler != null && handler.GetInvocationList().Any(d => !(d.Target is SmppServer));
		}
	}

	public class SmppException : Exception
	{
		public SmppException(string message) : base(message) { }
		public SmppException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class SmppConnectionException : SmppException
	{
		public SmppConnectionException(string message) : base(message) { }
	}

	public class GenericNackSmppException : SmppException
	{
		public SmppRequest Request { get; }
		public GenericNack Response { get; }

		public GenericNackSmppException(SmppRequest request, GenericNack response)
			: base($"generic_nack received for {request}. Status: {response.Header.Status}")
		{
			Request = request;
			Response = response;
		}
	}

	public class SmppReaderException : SmppException
	{
		public CommandSet Command { get; }
		public CommandStatus Status { get; }
		public uint Sequence { get; }

		public SmppReaderException(string message, uint sequence, CommandStatus status, Exception innerException) : base(message, innerException)
		{
			Sequence = sequence;
			Status = status;
		}

		public SmppReaderException(CommandSet command, CommandStatus status, uint sequence, string message, Exception innerException = null)
			: this(message, sequence, status, innerException)
		{
			Command = command;
		}
	}

	public class CertificateValidationEventArgs : EventArgs
	{
		public X509Certificate Certificate { get; }
		public X509Chain Chain { get; }
		public SslPolicyErrors SslPolicyErrors { get; }
		public bool Accepted { get; set; }

		public CertificateValidationEventArgs(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			Certificate = certificate;
			Chain = chain;
			SslPolicyErrors = sslPolicyErrors;
			Accepted = sslPolicyErrors == SslPolicyErrors.None;
		}
	}

	/// <summary>Concatenation info of one segment, from the UDH (8/16-bit reference) or the SAR parameters.</summary>
	public class Concatenation
	{
		public ConcatenationType Type { get; }
		public ushort ReferenceNumber { get; }
		public byte Total { get; }
		public byte SequenceNumber { get; }

		public Concatenation(ConcatenationType type, ushort referenceNumber, byte total, byte sequenceNumber)
		{
			Type = type;
			ReferenceNumber = referenceNumber;
			Total = total;
			SequenceNumber = sequenceNumber;
		}

		public static Concatenation TryGet(SmppPDU pdu)
		{
			var headers = (pdu as IUserData)?.UserData?.Headers;
			if (headers != null)
			{
				var h8 = headers.Of<ConcatenatedShortMessages8bit>().FirstOrDefault();
				if (h8 != null)
					return new Concatenation(ConcatenationType.UDH8bit, h8.ReferenceNumber, h8.Total, h8.SequenceNumber);
				var h16 = headers.Of<ConcatenatedShortMessage16bit>().FirstOrDefault();
				if (h16 != null)
					return new Concatenation(ConcatenationType.UDH16bit, h16.ReferenceNumber, h16.Total, h16.SequenceNumber);
			}
			return TryGetFromOptional(pdu);
		}

		public static Concatenation TryGetFromOptional(SmppPDU pdu)
		{
			var parameters = (pdu as IOptionalParameters)?.Parameters;
			var reference = parameters?.Of<SARReferenceNumberParamter>().FirstOrDefault();
			var total = parameters?.Of<SARTotalSegmentsParameter>().FirstOrDefault();
			var sequence = parameters?.Of<SARSequenceNumberParameter>().FirstOrDefault();
			if (reference == null || total == null || sequence == null)
				return null;
			return new Concatenation(ConcatenationType.SAR, reference.ReferenceNumber, total.TotalSegments, sequence.SequenceNumber);
		}
	}
}

namespace Solsanex.SMPP.Common
{
	/// <summary>A named distribution list as a submit_multi destination.</summary>
	public class DistributionList : IAddress
	{
		public string Address { get; set; }
		public DistributionList(string name) { Address = name; }
		public override string ToString() => Address;
	}

	/// <summary>Stopwatch timestamps of an outgoing request.</summary>
	internal struct SendStat
	{
		public long Initiated, Started, BeforeSerialize, AfterSerialize, PreparedForSend, SendStarted, SendCompleted, ResponseReceived;
	}

	/// <summary>Stopwatch timestamps of an incoming request.</summary>
	internal struct ReceiveStat
	{
		public long Received, Deserialized, PreparedForProcessing, BeforeRequestHandler, AfterRequestHandler, BeforeSerializeResponse, AfterSerializeResponse, SendResponse;
	}
}
