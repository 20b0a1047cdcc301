// Stand-in for the SMPP library's submit_sm, submit_multi and WAP push builders and the message splitters used by Builders/Builder.cs.
using System;
using System.Collections.Generic;
using Solsanex.SMPP.Builders.Splitters;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Builders
{
	internal class SubmitSmBuilder : Builder<ISubmitSmBuilder, SubmitSm>, ISubmitSmBuilder
	{
		private byte _registeredDelivery;

		public ISubmitSmBuilder DeliveryReceipt(SMSCDeliveryReceipt receiptRequest = SMSCDeliveryReceipt.SuccessOrFailure)
		{
			_registeredDelivery |= (byte)receiptRequest;
			return this;
		}

		protected override SubmitSm CreateMessage() => new SubmitSm
		{
			ServiceType = _serviceType,
			SourceAddress = _sourceAddr,
			DestinationAddress = _destAddr,
			DataCoding = _dataCoding,
			RegisteredDelivery = _registeredDelivery
		};
	}

	/// <summary>Each To(...) adds a destination.</summary>
	internal class SubmitMultiBuilder : Builder<ISubmitMultiBuilder, SubmitMulti>, ISubmitMultiBuilder
	{
		private readonly List<IAddress> _destinations = new List<IAddress>();
		private byte _registeredDelivery;

		public override ISubmitMultiBuilder To(string destAddr) => To(new SmeAddress(destAddr));

		public override ISubmitMultiBuilder To(string destAddr, AddressTON ton, AddressNPI npi) => To(new SmeAddress(destAddr, ton, npi));

		public override ISubmitMultiBuilder To(SmeAddress address)
		{
			_destinations.Add(address);
			return this;
		}

		public ISubmitMultiBuilder DeliveryReceipt(SMSCDeliveryReceipt receiptRequest = SMSCDeliveryReceipt.SuccessOrFailure)
		{
			_registeredDelivery |= (byte)receiptRequest;
			return this;
		}

		protected override SubmitMulti CreateMessage()
		{
			var pdu = new SubmitMulti { ServiceType = _serviceType, SourceAddress = _sourceAddr, DataCoding = _dataCoding, RegisteredDelivery = _registeredDelivery };
			foreach (var destination in _destinations)
				pdu.DestinationAddresses.Add(destination);
			return pdu;
		}
	}

	/// <summary>WAP push as binary submit_sm to the WAP push port (UDH port addressing 9200 -> 2948).</summary>
	internal class WapPushBuilder : Builder<IWapPushBuilder, SubmitSm>, IWapPushBuilder
	{
		public WapPushBuilder()
		{
			AddUserDataHeader(new ApplicationPortAddressingScheme16bit(2948, 9200));
			Coding(DataCodings.OctetUnspecified);
		}

		protected override SubmitSm CreateMessage() => new SubmitSm
		{
			ServiceType = _serviceType,
			SourceAddress = _sourceAddr,
			DestinationAddress = _destAddr,
			DataCoding = _dataCoding
		};
	}
}

namespace Solsanex.SMPP.Builders.Splitters
{
	internal interface ISplitter
	{
		IList<byte[]> Segments { get; }
	}

	internal class TextSize
	{
		public ConcatenationType ConcatenationType { get; set; }
		/// <summary>Length of the builder's own user data header, its length octet included (0 = none).</summary>
		public byte HeaderLength { get; set; }
		public ushort MaxBytes { get; set; }
	}

	/// <summary>No message data: one empty segment.</summary>
	internal class SingleMessage : ISplitter
	{
		public IList<byte[]> Segments { get; } = new List<byte[]> { new byte[0] };
	}

	/// <summary>Binary data cut into segments of at most maxLength bytes.</summary>
	internal class DataSplitter : ISplitter
	{
		public IList<byte[]> Segments { get; } = new List<byte[]>();

		public DataSplitter(byte[] data, int maxLength)
		{
			int offset = 0;
			do
			{
				var segment = new byte[Math.Min(maxLength, data.Length - offset)];
				Array.Copy(data, offset, segment, 0, segment.Length);
				Segments.Add(segment);
				offset += segment.Length;
			}
			while (offset < data.Length && maxLength > 0);
		}
	}

	/// <summary>
	/// Text cut so that each segment fits MaxBytes over the air (7-bit codings counted in packed septets, others in octets of the
	/// server encoding) together with the user data header; a segment never splits an escape pair or a surrogate pair.
	/// Segment bytes are the client encoding of the text.
	/// </summary>
	internal class TextSplitter : ISplitter
	{
		public IList<byte[]> Segments { get; } = new List<byte[]>();

		public TextSplitter(string text, TextEncoding encoding, TextSize size)
		{
			var packed = encoding.Server as GSMPackedEncoding;
			int Capacity(int udhLength) => packed != null ? (size.MaxBytes * 8 - udhLength * 8) / 7 : size.MaxBytes - udhLength;
			int Cost(string unit) => packed != null ? packed.ToSeptets(unit.ToCharArray(), 0, unit.Length).Count : encoding.Server.GetByteCount(unit);

			var units = new List<string>();
			for (int i = 0; i < text.Length; i++)
				units.Add(char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? text.Substring(i++, 2) : text.Substring(i, 1));
			int total = 0;
			units.ForEach(u => total += Cost(u));

			int concatLength = size.ConcatenationType == ConcatenationType.SAR ? 0 : size.ConcatenationType == ConcatenationType.UDH16bit ? 6 : 5;
			int singleUdh = size.HeaderLength, segmentUdh = size.HeaderLength + (concatLength > 0 && size.HeaderLength == 0 ? 1 : 0) + concatLength;
			if (total <= Capacity(singleUdh))
			{
				Add(text, encoding.Client, singleUdh);
				return;
			}
			int capacity = Capacity(segmentUdh), used = 0;
			var segment = new System.Text.StringBuilder();
			foreach (var unit in units)
			{
				int cost = Cost(unit);
				if (used + cost > capacity && segment.Length > 0)
				{
					Add(segment.ToString(), encoding.Client, segmentUdh);
					segment.Clear();
					used = 0;
				}
				segment.Append(unit);
				used += cost;
			}
			Add(segment.ToString(), encoding.Client, segmentUdh);
		}

		private void Add(string text, System.Text.Encoding client, int udhLength)
		{
			if (client is GSMPackedEncoding packed && udhLength > 0)
				Segments.Add(GSMPackedEncoding.Pack(packed.ToSeptets(text.ToCharArray(), 0, text.Length), (7 - udhLength * 8 % 7) % 7));
			else
				Segments.Add(client.GetBytes(text));
		}
	}
}
