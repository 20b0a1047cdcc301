// Stand-in for the interfaces of the SMPP library behind Solsanex.SMPP, with the members its files call.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP
{
	public interface IAddress { string Address { get; } }
	public interface ISourceAddress { SmeAddress SourceAddress { get; set; } }
	public interface IDestinationAddress { SmeAddress DestinationAddress { get; set; } }
	public interface IDestinationList { IList<IAddress> DestinationAddresses { get; } }
	public interface IDataCoding { DataCodings DataCoding { get; set; } }
	public interface IConcatenation { Concatenation Concatenation { get; } }
	public interface IUserData { UserData UserData { get; set; } }
	public interface IOptionalParameters { TLVCollection Parameters { get; } }
	public interface IReceipt { Receipt Receipt { get; set; } }

	public interface ISequenceGenerator
	{
		uint NextSequenceNumber();
		byte NextReferenceNumber();
		ushort Next16bitReferenceNumber();
	}
}

namespace Solsanex.SMPP.Common
{
	/// <summary>A byte stream under an SMPP connection (plain TCP or TLS).</summary>
	public interface ISmppStream : IDisposable
	{
		Task<int> ReadAsync(ArraySegment<byte> buffer, CancellationToken token);
		Task WriteAsync(ArraySegment<byte> buffer, CancellationToken token);
		void Close();
		EndPoint LocalEndPoint { get; }
		EndPoint RemoteEndPoint { get; }
		int SendBufferSize { get; set; }
		int ReceiveBufferSize { get; set; }
		X509Certificate RemoteCertificate { get; }
	}
}

namespace Solsanex.SMPP.Builders
{
	public interface IBuilder<T> where T : SmppPDU
	{
		T[] Create(SmppClientBase client);
		T[] Create(EncodingMapper mapper);
	}

	public interface ISourceAddressBuilder<T>
	{
		T From(string sourceAddr);
		T From(SmeAddress address);
		T From(string sourceAddr, AddressTON ton, AddressNPI npi);
	}

	public interface IDestinationAddressBuilder<T>
	{
		T To(string destAddr);
		T To(SmeAddress address);
		T To(string destAddr, AddressTON ton, AddressNPI npi);
	}

	public interface IParametersBuilder<T>
	{
		T AddParameter(TLV parameter);
	}

	/// <summary>The fluent members that callers reach through SMS.ForX().</summary>
	public interface IMessageBuilder<T, TPdu> : IBuilder<TPdu>, ISourceAddressBuilder<T>, IDestinationAddressBuilder<T>, IParametersBuilder<T> where TPdu : SmppPDU
	{
		T Text(string messageText);
		T Data(byte[] messageData);
		T Coding(DataCodings dataCoding);
	}

	public interface IDeliverSmBuilder : IMessageBuilder<IDeliverSmBuilder, DeliverSm>
	{
		IDeliverSmBuilder Receipt(Receipt deliveryReceipt);
	}

	public interface IDataSmBuilder : IMessageBuilder<IDataSmBuilder, DataSm>
	{
		IDataSmBuilder Receipt(Receipt deliveryReceipt);
	}

	public interface ISubmitSmBuilder : IMessageBuilder<ISubmitSmBuilder, SubmitSm>
	{
		ISubmitSmBuilder DeliveryReceipt(SMSCDeliveryReceipt receiptRequest = SMSCDeliveryReceipt.SuccessOrFailure);
	}

	public interface ISubmitMultiBuilder : IMessageBuilder<ISubmitMultiBuilder, SubmitMulti>
	{
		ISubmitMultiBuilder DeliveryReceipt(SMSCDeliveryReceipt receiptRequest = SMSCDeliveryReceipt.SuccessOrFailure);
	}

	public interface IWapPushBuilder : IMessageBuilder<IWapPushBuilder, SubmitSm>
	{
	}
}

namespace Solsanex.SMPP.Metrics
{
	public interface IElapsedTimeMetrics
	{
		int Minimum { get; }
		double Average { get; }
		int Maximum { get; }
		IElapsedTimeMetrics Snapshot();
	}

	public interface ISmppMessageMetrics
	{
		long Total { get; }
		double PerSecond { get; }
		double AvgPerSecond { get; }
		void Reset();
		ISmppMessageMetrics Snapshot();
	}

	public interface ISmppRequestMetrics : ISmppMessageMetrics
	{
		long WaitingForResponse { get; }
		IElapsedTimeMetrics ResponseTime { get; }
	}

	public interface ISmppTransferMetrics
	{
		long InQueue { get; }
		long Total { get; }
		ISmppRequestMetrics Requests { get; }
		ISmppMessageMetrics Responses { get; }
		void Reset();
		ISmppTransferMetrics Snapshot();
	}

	public interface ISmppClientMetrics
	{
		ISmppTransferMetrics Sent { get; }
		ISmppTransferMetrics Received { get; }
		void Reset();
		ISmppClientMetrics Snapshot();
	}
}

namespace Solsanex.SMPP.Logging
{
	public interface ILog
	{
		bool IsEnabled(LogLevel level);
		void Write(LogLevel level, string message, Exception ex, params object[] args);
	}

	public interface ILogFactory { ILog GetLogger(string loggerName); }

	public interface ILogProvider { string Name { get; } }

	public delegate ILog GetLoggerDelegate(string loggerName);
}
