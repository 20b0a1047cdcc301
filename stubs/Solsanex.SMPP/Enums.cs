// Stand-in for the enums of the SMPP library behind Solsanex.SMPP (values from the SMPP v3.4 specification and GSM 03.38/03.40).
using System;

namespace Solsanex.SMPP.Common
{
	public enum CommandSet : uint
	{
		GenericNack = 0x80000000, BindReceiver = 0x01, BindReceiverResp = 0x80000001, BindTransmitter = 0x02, BindTransmitterResp = 0x80000002,
		QuerySm = 0x03, QuerySmResp = 0x80000003, SubmitSm = 0x04, SubmitSmResp = 0x80000004, DeliverSm = 0x05, DeliverSmResp = 0x80000005,
		Unbind = 0x06, UnbindResp = 0x80000006, ReplaceSm = 0x07, ReplaceSmResp = 0x80000007, CancelSm = 0x08, CancelSmResp = 0x80000008,
		BindTransceiver = 0x09, BindTransceiverResp = 0x80000009, Outbind = 0x0B, EnquireLink = 0x15, EnquireLinkResp = 0x80000015,
		SubmitMulti = 0x21, SubmitMultiResp = 0x80000021, AlertNotification = 0x102, DataSm = 0x103, DataSmResp = 0x80000103
	}

	public static class CommandSetExtensions
	{
		public static bool IsResponse(this CommandSet command) => ((uint)command & 0x80000000) != 0;
	}

	public enum CommandStatus : uint
	{
		ESME_ROK = 0x00, ESME_RINVMSGLEN = 0x01, ESME_RINVCMDLEN = 0x02, ESME_RINVCMDID = 0x03, ESME_RINVBNDSTS = 0x04, ESME_RALYBND = 0x05,
		ESME_RSYSERR = 0x08, ESME_RINVSRCADR = 0x0A, ESME_RINVDSTADR = 0x0B, ESME_RINVMSGID = 0x0C, ESME_RBINDFAIL = 0x0D, ESME_RINVPASWD = 0x0E,
		ESME_RINVSYSID = 0x0F, ESME_RCANCELFAIL = 0x11, ESME_RREPLACEFAIL = 0x13, ESME_RMSGQFUL = 0x14, ESME_RSUBMITFAIL = 0x45,
		ESME_RTHROTTLED = 0x58, ESME_RQUERYFAIL = 0x67, ESME_RUNKNOWNERR = 0xFF,
		SMPPCLIENT_RCVTIMEOUT = 0x1002, SMPPCLIENT_NOCONN = 0x1003, SMPPCLIENT_UNBOUND = 0x1004
	}

	/// <summary>data_coding values; 7-bit codings have neither bit 2 nor bit 3 set.</summary>
	public enum DataCodings : byte
	{
		GSM7 = 0x00, ASCII = 0x01, Octets = 0x02, Latin1 = 0x03, OctetUnspecified = 0x04, Cyrillic = 0x06, LatinHebrew = 0x07, UCS2 = 0x08,
		Class0 = 0xF0, Class1 = 0xF1, Class2 = 0xF2, Class3 = 0xF3
	}

	public enum AddressTON : byte { Unknown = 0, International = 1, National = 2, NetworkSpecific = 3, SubscriberNumber = 4, Alphanumeric = 5, Abbreviated = 6 }

	public enum AddressNPI : byte { Unknown = 0, ISDN = 1, Data = 3, Telex = 4, LandMobile = 6, National = 8, Private = 9, ERMES = 10, Internet = 14 }

	public enum MessageState : byte { None = 0, Enroute = 1, Delivered = 2, Expired = 3, Deleted = 4, Undeliverable = 5, Accepted = 6, Unknown = 7, Rejected = 8 }

	public enum ConnectionMode { None, Receiver, Transmitter, Transceiver }

	public enum ConnectionStatus { Closed, Open, Bound, Outbound, Disconnected }

	public enum ConcatenationType { UDH8bit, UDH16bit, SAR }

	public enum NationalLanguage : byte
	{
		Default = 0, Turkish = 1, Spanish = 2, Portuguese = 3, Bengali = 4, Gujarati = 5, Hindi = 6, Kannada = 7, Malayalam = 8, Oriya = 9,
		Punjabi = 10, Tamil = 11, Telugu = 12, Urdu = 13
	}

	public enum InformationElementIdentifiers : byte
	{
		ConcatenatedShortMessages8bit = 0x00, ApplicationPortAddressingScheme16bit = 0x05, ConcatenatedShortMessage16bit = 0x08,
		NationalLanguageSingleShift = 0x24, NationalLanguageLockingShift = 0x25
	}

	/// <summary>esm_class bits 2-5.</summary>
	public enum MessageTypes : byte
	{
		Default = 0x00, SMSCDeliveryReceipt = 0x04, SMEDeliveryAcknowledgement = 0x08, SMEManualAcknowledgement = 0x10,
		ConversationAbort = 0x18, IntermediateDeliveryNotification = 0x20
	}

	/// <summary>esm_class bits 0-1.</summary>
	public enum MessageModes : byte { Default = 0, Datagram = 1, Forward = 2, StoreForward = 3 }

	/// <summary>esm_class bits 6-7.</summary>
	[Flags]
	public enum GSMSpecificFeatures : byte { No = 0, UDHI = 0x40, SetReplyPath = 0x80, UDHIandReplyPath = 0xC0 }

	/// <summary>registered_delivery bits 0-1.</summary>
	public enum SMSCDeliveryReceipt : byte { None = 0, SuccessOrFailure = 1, FailureOnly = 2 }

	/// <summary>registered_delivery bits 2-3.</summary>
	public enum SMEAcknowledgement : byte { None = 0, Delivery = 4, Manual = 8, DeliveryAndManual = 12 }

	/// <summary>registered_delivery bit 4.</summary>
	public enum IntermediateNotification : byte { No = 0, Yes = 16 }
}

namespace Solsanex.SMPP.Multimedia
{
	public enum ReplyChargingTypes { Requested, RequestedTextOnly, Accepted, AcceptedTextOnly }

	public enum MMSStatus { Expired, Retrieved, Rejected, Deferred, Unrecognised, Indeterminate, Forwarded }

	public enum MMSMessageClass { Personal, Advertisement, Informational, Auto }
}

namespace Solsanex.SMPP.Parameters
{
	public enum OptionalTags : ushort
	{
		DestAddrSubunit = 0x0005, SourceAddrSubunit = 0x000D, PayloadType = 0x0019, UserMessageReference = 0x0204, SourcePort = 0x020A,
		DestinationPort = 0x020B, SARReferenceNumber = 0x020C, SARTotalSegments = 0x020E, SARSequenceNumber = 0x020F,
		ScInterfaceVersion = 0x0210, SetDPF = 0x0421, NetworkErrorCode = 0x0423, MessagePayload = 0x0424, DeliveryFailureReason = 0x0425,
		MoreMessagesToSend = 0x0426, MessageState = 0x0427, ReceiptedMessageId = 0x001E
	}
}

namespace Solsanex.SMPP.Logging
{
	public enum LogLevel { All = 0, Verbose = 1, Debug = 2, Info = 3, Warning = 4, Error = 5, Fatal = 6 }
}
