// Stand-in for the SMPP library's PDU parser: the reverse of Common/SmppWriter.cs, field by field (SMPP v3.4).
using System;
using System.IO;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.Parameters;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Common
{
	public class SmppReader
	{
		private readonly EncodingMapper _mapper;

		public SmppReader(EncodingMapper mapper = null)
		{
			_mapper = mapper ?? EncodingMapper.Default;
		}

		public SmppPDU ReadPDU(byte[] data) => ReadPDU(new ArraySegment<byte>(data));

		/// <summary>Parses one whole PDU (command_length included).</summary>
		public SmppPDU ReadPDU(ArraySegment<byte> data)
		{
			var r = new BufferReader(data);
			if (r.Remaining < 16)
				throw new SmppReaderException($"PDU is shorter than its header ({r.Remaining} bytes).", 0, CommandStatus.ESME_RINVCMDLEN, null);
			uint length = r.ReadUInt32();
			var header = new SmppHeader((CommandSet)r.ReadUInt32(), (CommandStatus)r.ReadUInt32(), r.ReadUInt32());
			if (length != data.Count)
				throw new SmppReaderException(header.Command, CommandStatus.ESME_RINVCMDLEN, header.Sequence, $"command_length {length} differs from the PDU size {data.Count}.");
			SmppPDU pdu;
			try
			{
				pdu = SmppRequest.CreatePDU(header);
			}
			catch (ArgumentOutOfRangeException)
			{
				throw new SmppReaderException(header.Command, CommandStatus.ESME_RINVCMDID, header.Sequence, $"Unknown command_id 0x{(uint)header.Command:X8}.");
			}
			pdu.SetEncodingMapper(_mapper);
			try
			{
				ReadBody(pdu, r);
			}
			catch (Exception ex) when (ex is EndOfStreamException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
			{
				throw new SmppReaderException(header.Command, CommandStatus.ESME_RINVMSGLEN, header.Sequence, $"Cannot read {header.Command}: {ex.Message}", ex);
			}
			return pdu;
		}

		private void ReadBody(SmppPDU pdu, BufferReader r)
		{
			var ascii = System.Text.Encoding.ASCII;
			switch (pdu)
			{
				case Bind p:
					p.SystemId = r.ReadCString(ascii);
					p.Password = r.ReadCString(ascii);
					p.SystemType = r.ReadCString(ascii);
					p.InterfaceVersion = r.ReadByte();
					p.EsmeAddress = ReadAddress(r);
					break;
				case BindResp p:
					p.SystemId = r.ReadCString(ascii);
					ReadParameters(r, p.Parameters);
					break;
				case OutBind p:
					p.SystemId = r.ReadCString(ascii);
					p.Password = r.ReadCString(ascii);
					break;
				case SubmitSm p:
					p.ServiceType = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					p.DestinationAddress = ReadAddress(r);
					p.EsmClass = r.ReadByte();
					p.ProtocolId = r.ReadByte();
					p.PriorityFlag = r.ReadByte();
					p.ScheduledDeliveryTime = r.ReadCString(ascii);
					p.ValidityPeriod = r.ReadCString(ascii);
					p.RegisteredDelivery = r.ReadByte();
					p.ReplaceIfPresent = r.ReadByte();
					p.DataCoding = (DataCodings)r.ReadByte();
					p.DefaultMessageId = r.ReadByte();
					p.UserData = ReadUserData(r, p.EsmClass);
					ReadParameters(r, p.Parameters);
					break;
				case DeliverSm p:
					p.ServiceType = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					p.DestinationAddress = ReadAddress(r);
					p.EsmClass = r.ReadByte();
					p.ProtocolId = r.ReadByte();
					p.PriorityFlag = r.ReadByte();
					r.ReadCString(ascii); // schedule_delivery_time
					r.ReadCString(ascii); // validity_period
					p.RegisteredDelivery = r.ReadByte();
					r.ReadByte(); // replace_if_present_flag
					p.DataCoding = (DataCodings)r.ReadByte();
					r.ReadByte(); // sm_default_msg_id
					p.UserData = ReadUserData(r, p.EsmClass);
					ReadParameters(r, p.Parameters);
					if (p.MessageType == MessageTypes.SMSCDeliveryReceipt && p.GetMessageBytes() is byte[] receipt)
					{
						var encoding = new EncodingDetector(_mapper).GetEncoding(p.DataCoding, p.UserData.Headers).Client;
						p.Receipt = Receipt.Create(receipt, encoding, encoding);
					}
					break;
				case SubmitMulti p:
					p.ServiceType = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					for (int n = r.ReadByte(); n > 0; n--)
					{
						if (r.ReadByte() == 2)
							p.DestinationAddresses.Add(new DistributionList(r.ReadCString(ascii)));
						else
							p.DestinationAddresses.Add(ReadAddress(r));
					}
					p.EsmClass = r.ReadByte();
					p.ProtocolId = r.ReadByte();
					p.PriorityFlag = r.ReadByte();
					p.ScheduledDeliveryTime = r.ReadCString(ascii);
					p.ValidityPeriod = r.ReadCString(ascii);
					p.RegisteredDelivery = r.ReadByte();
					p.ReplaceIfPresent = r.ReadByte();
					p.DataCoding = (DataCodings)r.ReadByte();
					p.DefaultMessageId = r.ReadByte();
					p.UserData = ReadUserData(r, p.EsmClass);
					ReadParameters(r, p.Parameters);
					break;
				case DataSm p:
					p.ServiceType = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					p.DestinationAddress = ReadAddress(r);
					p.EsmClass = r.ReadByte();
					p.RegisteredDelivery = r.ReadByte();
					p.DataCoding = (DataCodings)r.ReadByte();
					ReadParameters(r, p.Parameters);
					break;
				case QuerySm p:
					p.MessageId = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					break;
				case CancelSm p:
					p.ServiceType = r.ReadCString(ascii);
					p.MessageId = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					p.DestinationAddress = ReadAddress(r);
					break;
				case ReplaceSm p:
					p.MessageId = r.ReadCString(ascii);
					p.SourceAddress = ReadAddress(r);
					p.ScheduledDeliveryTime = r.ReadCString(ascii);
					p.ValidityPeriod = r.ReadCString(ascii);
					p.RegisteredDelivery = r.ReadByte();
					p.DefaultMessageId = r.ReadByte();
					p.UserData = ReadUserData(r, 0);
					break;
				case AlertNotification p:
					p.SourceAddress = ReadAddress(r);
					p.EsmeAddress = ReadAddress(r);
					ReadParameters(r, p.Optional);
					break;
				case SubmitSmResp p:
					p.MessageId = r.ReadCString(ascii);
					ReadParameters(r, p.Parameters);
					break;
				case SubmitMultiResp p:
					p.MessageId = r.ReadCString(ascii);
					for (int n = r.Remaining > 0 ? r.ReadByte() : 0; n > 0; n--)
						p.UnsuccessfulDeliveries.Add(new UnsuccessfulDelivery { DestinationAddress = ReadAddress(r), ErrorStatus = (CommandStatus)r.ReadUInt32() });
					ReadParameters(r, p.Parameters);
					break;
				case DeliverSmResp p:
					r.ReadCString(ascii); // message_id, unused
					ReadParameters(r, p.Parameters);
					break;
				case DataSmResp p:
					p.MessageId = r.ReadCString(ascii);
					ReadParameters(r, p.Parameters);
					break;
				case QuerySmResp p:
					p.MessageId = r.ReadCString(ascii);
					p.FinalDateString = r.ReadCString(ascii);
					if (r.Remaining > 0)
					{
						p.MessageState = (MessageState)r.ReadByte();
						p.ErrorCode = r.ReadByte();
					}
					break;
				// Header-only PDUs: unbind(_resp), enquire_link(_resp), cancel_sm_resp, replace_sm_resp, generic_nack.
			}
		}

		private SmeAddress ReadAddress(BufferReader r)
		{
			var ton = (AddressTON)r.ReadByte();
			var npi = (AddressNPI)r.ReadByte();
			return new SmeAddress(r.ReadCString(_mapper.AddressEncoding), ton, npi);
		}

		private static void ReadParameters(BufferReader r, TLVCollection parameters)
		{
			while (r.Remaining >= 4)
			{
				ushort tag = r.ReadUShort();
				ushort length = r.ReadUShort();
				parameters.Add(TLVCollection.CreateParameter(tag, r.ReadBytes(length)));
			}
		}

		/// <summary>sm_length and short_message; with the UDHI bit (0x40) of esm_class the UDH is split off.</summary>
		private static UserData ReadUserData(BufferReader r, byte esmClass)
		{
			var data = new UserData();
			var bytes = r.ReadBytes(r.ReadByte());
			if ((esmClass & 0x40) != 0 && bytes.Length > 0)
			{
				int udhLength = bytes[0] + 1;
				var udh = new byte[udhLength];
				Array.Copy(bytes, udh, udhLength);
				data.Headers = ReadUserDataHeaders(udh);
				var message = new byte[bytes.Length - udhLength];
				Array.Copy(bytes, udhLength, message, 0, message.Length);
				bytes = message;
			}
			data.ShortMessage = bytes;
			return data;
		}

		/// <summary>Reads one information element: IEI, length, data.</summary>
		public static UserDataHeader ReadUserDataHeader(byte[] data)
		{
			var body = new byte[data[1]];
			Array.Copy(data, 2, body, 0, body.Length);
			return UserDataHeaderFactory.Create(data[0], body);
		}

		/// <summary>Reads a whole UDH that starts with its length octet (UDHL).</summary>
		public static UserDataHeaderCollection ReadUserDataHeaders(byte[] data)
		{
			var headers = new UserDataHeaderCollection();
			int end = Math.Min(data.Length, data[0] + 1);
			for (int i = 1; i + 2 <= end; )
			{
				var element = new byte[2 + data[i + 1]];
				Array.Copy(data, i, element, 0, element.Length);
				headers.Add(ReadUserDataHeader(element));
				i += element.Length;
			}
			return headers;
		}
	}

	/// <summary>Reads PDUs one after another from a stream; EndOfStreamException at its end.</summary>
	public class SmppStreamReader : IDisposable
	{
		private readonly Stream _stream;
		private readonly SmppReader _reader;

		public SmppStreamReader(Stream stream, EncodingMapper mapper = null)
		{
			_stream = stream;
			_reader = new SmppReader(mapper);
		}

		public SmppPDU ReadPDU()
		{
			var length = new byte[4];
			ReadExactly(length, 0, 4);
			var pdu = new byte[(int)BufferReader.ReadShort(length, 0) << 16 | BufferReader.ReadShort(length, 2)];
			Array.Copy(length, pdu, 4);
			ReadExactly(pdu, 4, pdu.Length - 4);
			return _reader.ReadPDU(pdu);
		}

		private void ReadExactly(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int n = _stream.Read(buffer, offset, count);
				if (n == 0)
					throw new EndOfStreamException();
				offset += n;
				count -= n;
			}
		}

		public void Dispose() { }
	}
}
