/*
 * Serializes SMPP PDUs into byte buffers and hands each finished PDU to a delivery delegate, which
 * either writes it to a stream or passes it to a send callback. A public Write overload validates
 * its argument, creates a fresh BufferWriter and calls the matching private serializer. That
 * serializer writes the 16-byte header with a zero command_length, then the body fields in
 * protocol order. The delegate then writes the buffer length over those first four bytes.
 * Serializers that emit addresses are instance methods because they need the shared EncodingMapper
 * for address text; the rest are static.
 */
namespace Solsanex.SMPP.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using PDU;

    /// <summary>
    /// Allows a client to write SMPP commands to a <see cref="Stream"/> or a send callback.
    /// </summary>
    public sealed class SmppWriter : IDisposable
    {
        // ---- FIELDS -------------------------------------------------------------------------------------------------

        readonly EncodingMapper _mapper;
        /// <summary>
        /// Delivery step shared by every public Write overload; each constructor builds its own
        /// version. It always patches command_length at offset 0 with the full buffer length before
        /// the bytes leave, which is why WriteHeader can write a placeholder. For example, an
        /// EnquireLink is header-only, so its length is 16.
        /// </summary>
        readonly Action<byte[]> _writeBuffer;

        // ---- CONSTRUCTORS -------------------------------------------------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the <see cref="SmppWriter"/> class.
        /// </summary>
        /// <param name="stream">A stream for writing the outgoing messages.</param>
        /// <param name="mapper">An instance of <see cref="EncodingMapper"/> used for encoding messages.</param>
        public SmppWriter(Stream stream, EncodingMapper mapper = null)
        {
            // A null mapper falls back to EncodingMapper.Default, so WriteAddress and the receipt
            // encoding lookup always have a mapper to query.
            _mapper = mapper ?? EncodingMapper.Default;
            _writeBuffer = (buffer) =>
            {
                // Patches the placeholder written by WriteHeader; it must run after the whole body
                // is serialized, because only then is the buffer length final.
                BufferWriter.WriteUInt32((uint)buffer.Length, buffer, 0);
                stream.Write(buffer, 0, buffer.Length);
                // Flushing after every PDU pushes each command to the transport as soon as it is
                // written, instead of leaving it in a stream buffer.
                stream.Flush();
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmppWriter"/> class.
        /// </summary>
        /// <param name="sendData">Callback data send.</param>
        /// <param name="mapper">An instance of <see cref="EncodingMapper"/> used for encoding messages.</param>
        internal SmppWriter(Action<byte[]> sendData, EncodingMapper mapper = null)
        {
            _mapper = mapper ?? EncodingMapper.Default;
            // Same length patch as the stream variant, but nothing is flushed; the callback
            // receives the complete PDU and decides how to send it.
            _writeBuffer = (buffer) =>
            {
                BufferWriter.WriteUInt32((uint)buffer.Length, buffer, 0);
                sendData(buffer);
            };
        }

        /// <summary>
        /// Leaves _writeBuffer unassigned, so this instance serves only the overloads that take a
        /// caller-supplied BufferWriter, such as the internal WritePDU.
        /// </summary>
        internal SmppWriter(EncodingMapper mapper)
        {
            _mapper = mapper;
        }

        // ---- METHODS (PUBLIC) ---------------------------------------------------------------------------------------

        /// <summary>
        /// Sends a <see cref="SmppPDU"/>.
        /// </summary>
        /// <param name="pdu">A <see cref="SmppPDU"/> to send.</param>
        public void WritePDU(SmppPDU pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            // The writer lives only for one PDU; _writeBuffer runs inside the using block, so the
            // buffer is delivered before the writer is disposed.
            using (BufferWriter writer = new BufferWriter())
            {
                WritePDU(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        internal void WritePDU(SmppPDU pdu, BufferWriter writer)
        {
            // The overload is chosen by Header.Command, not by the runtime type of the object, and
            // each case casts to the class that command maps to. The three bind commands share one
            // serializer, and so do their three responses. Any command not listed, for example a
            // value read from an unexpected source, ends in NotSupportedException.
            switch (pdu.Header.Command)
            {
                case CommandSet.BindReceiver:
                case CommandSet.BindTransmitter:
                case CommandSet.BindTransceiver:
                    Write(pdu as Bind, writer);
                    break;
                case CommandSet.BindReceiverResp:
                case CommandSet.BindTransmitterResp:
                case CommandSet.BindTransceiverResp:
                    Write(pdu as BindResp, writer);
                    break;
                case CommandSet.QuerySm:
                    Write(pdu as QuerySm, writer);
                    break;
                case CommandSet.QuerySmResp:
                    Write(pdu as QuerySmResp, writer);
                    break;
                case CommandSet.SubmitSm:
                    Write(pdu as SubmitSm, writer);
                    break;
                case CommandSet.SubmitSmResp:
                    Write(pdu as SubmitSmResp, writer);
                    break;
                case CommandSet.SubmitMulti:
                    Write(pdu as SubmitMulti, writer);
                    break;
                case CommandSet.SubmitMultiResp:
                    Write(pdu as SubmitMultiResp, writer);
                    break;
                case CommandSet.DeliverSm:
                    Write(pdu as DeliverSm, writer);
                    break;
                case CommandSet.DeliverSmResp:
                    Write(pdu as DeliverSmResp, writer);
                    break;
                case CommandSet.Unbind:
                    Write(pdu as UnBind, writer);
                    break;
                case CommandSet.UnbindResp:
                    Write(pdu as UnBindResp, writer);
                    break;
                case CommandSet.Outbind:
                    Write(pdu as OutBind, writer);
                    break;
                case CommandSet.CancelSm:
                    Write(pdu as CancelSm, writer);
                    break;
                case CommandSet.CancelSmResp:
                    Write(pdu as CancelSmResp, writer);
                    break;
                case CommandSet.ReplaceSm:
                    Write(pdu as ReplaceSm, writer);
                    break;
                case CommandSet.ReplaceSmResp:
                    Write(pdu as ReplaceSmResp, writer);
                    break;
                case CommandSet.EnquireLink:
                    Write(pdu as EnquireLink, writer);
                    break;
                case CommandSet.EnquireLinkResp:
                    Write(pdu as EnquireLinkResp, writer);
                    break;
                case CommandSet.DataSm:
                    Write(pdu as DataSm, writer);
                    break;
                case CommandSet.DataSmResp:
                    Write(pdu as DataSmResp, writer);
                    break;
                case CommandSet.AlertNotification:
                    Write(pdu as AlertNotification, writer);
                    break;
                case CommandSet.GenericNack:
                    Write(pdu as GenericNack, writer);
                    break;
                default:
                    throw new NotSupportedException(string.Format("The SMPP Command {0} is not supported.", pdu.Header.Command));
            }
        }

        /// <summary>
        /// Sends a <see cref="Bind"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="Bind"/> PDU to send.</param>
        public void Write(Bind pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        /// <summary>
        /// The body is system_id, password, system_type, interface_version, then addr_ton, addr_npi
        /// and address_range, which come from EsmeAddress through WriteAddress. Only address_range
        /// uses the mapper's address encoding; the other strings use the writer's default.
        /// </summary>
        void Write(Bind pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.SystemId);
            writer.WriteCString(pdu.Password);
            writer.WriteCString(pdu.SystemType);
            writer.Write(pdu.InterfaceVersion);
            WriteAddress(writer, pdu.EsmeAddress);
        }

        void WriteAddress(BufferWriter writer, SmeAddress address)
        {
            // A null address is replaced by a default SmeAddress, so the TON, NPI and address
            // fields still take up their places. Without that, every later field in the PDU would
            // shift.
            SmeAddress addr = address ?? new SmeAddress();

            writer.Write((byte)addr.TON);
            writer.Write((byte)addr.NPI);
            // Address text is encoded with the mapper's AddressEncoding, which can differ from the
            // encoding used for message text.
            writer.WriteCString(addr.Address, _mapper.AddressEncoding);
        }

        /// <summary>
        /// Sends a <see cref="BindResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="BindResp"/> PDU to send.</param>
        public void Write(BindResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(BindResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
            writer.WriteCString(pdu.SystemId);
            // Optional TLVs follow the system_id; with no parameters, the PDU ends right after the
            // string.
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends an <see cref="UnBind"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="UnBind"/> PDU to send.</param>
        public void Write(UnBind pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(UnBind pdu, BufferWriter writer)
        {
            // Unbind has no body, so the 16 header bytes are the whole PDU.
            WriteHeader(writer, pdu.Header);
        }

        /// <summary>
        /// Sends an <see cref="UnBindResp"/> PDU.
        /// </summary>
        /// <param name="pdu">An <see cref="UnBindResp"/> PDU to send.</param>
        public void Write(UnBindResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(UnBindResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
        }

        /// <summary>
        /// Sends an <see cref="OutBind"/> PDU.
        /// </summary>
        /// <param name="pdu">An <see cref="OutBind"/> PDU to send.</param>
        public void Write(OutBind pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(OutBind pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.SystemId);
            // Outbind carries only system_id and password after the header.
            writer.WriteCString(pdu.Password);
        }

        /// <summary>
        /// Sends an <see cref="EnquireLink"/> PDU.
        /// </summary>
        /// <param name="pdu">An <see cref="EnquireLink"/> PDU to send.</param>
        public void Write(EnquireLink pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(EnquireLink pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
        }

        /// <summary>
        /// Sends an <see cref="EnquireLinkResp"/> PDU.
        /// </summary>
        /// <param name="pdu">An <see cref="EnquireLinkResp"/> PDU to send.</param>
        public void Write(EnquireLinkResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(EnquireLinkResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
        }

        /// <summary>
        /// Sends a <see cref="DeliverSm"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="DeliverSm"/> PDU to send.</param>
        public void Write(DeliverSm pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        /// <summary>
        /// Both flag updates change EsmClass on the caller's PDU object itself and only set bits,
        /// never clear them. So a PDU reused without headers or receipt keeps bits set by an
        /// earlier send.
        /// </summary>
        void Write(DeliverSm pdu, BufferWriter writer)
        {
            // Set UDH indicator flag.
            if (pdu.UserData != null && pdu.UserData.Headers != null && pdu.UserData.Headers.Count > 0)
                pdu.EsmClass |= 64;

            if (pdu.Receipt != null)
                pdu.EsmClass |= 4;

            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.ServiceType);
            WriteAddress(writer, pdu.SourceAddress);
            WriteAddress(writer, pdu.DestinationAddress);
            writer.Write(pdu.EsmClass);
            writer.Write(pdu.ProtocolId);
            writer.Write(pdu.PriorityFlag);
            // deliver_sm has no scheduling, so both time fields are written as empty fixed 17-byte
            // strings to keep the following fields at the positions the protocol expects.
            writer.WriteFString(string.Empty, 17); // schedule_delivery_time.
            writer.WriteFString(string.Empty, 17); // validity_period.
            writer.Write(pdu.RegisteredDelivery);
            writer.Write((byte)0); // replace_if_present_flag.
            // Convert.ToByte throws OverflowException if DataCoding holds a value above 255,
            // rather than silently truncating it.
            writer.Write(Convert.ToByte(pdu.DataCoding, CultureInfo.InvariantCulture));
            writer.Write((byte)0); // sm_default_msg_id.

            // The receipt is rendered only when the PDU has no message bytes yet, so a message
            // body set explicitly by the caller is never overwritten.
            if (pdu.Receipt != null
                && pdu.GetMessageBytes() == null)
            {
                // The encoding comes from the mapper for this PDU's DataCoding. The call runs
                // before WriteUserData, so whatever the receipt sets on the PDU is what gets
                // serialized.
                pdu.Receipt.WriteTo(pdu, _mapper.GetMappedEncoding(pdu.DataCoding));
            }

            WriteUserData(writer, pdu.UserData);
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="DeliverSmResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="DeliverSmResp"/> PDU to send.</param>
        public void Write(DeliverSmResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(DeliverSmResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
            
            // A single zero byte is an empty null-terminated message_id, which is all this
            // response body sends besides TLVs.
            writer.Write((byte)0);  // message_id.
            
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="SubmitSm"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="SubmitSm"/> PDU to send.</param>
        public void Write(SubmitSm pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(SubmitSm pdu, BufferWriter writer)
        {
            // Set UDH indicator flag.
            if (pdu.UserData != null && pdu.UserData.Headers != null && pdu.UserData.Headers.Count > 0)
                pdu.EsmClass |= 64;

            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.ServiceType);
            WriteAddress(writer, pdu.SourceAddress);
            WriteAddress(writer, pdu.DestinationAddress);
            writer.Write(pdu.EsmClass);
            writer.Write(pdu.ProtocolId);
            writer.Write(pdu.PriorityFlag);
            // The caller supplies the schedule and validity strings. They are written as fixed
            // 17-byte fields, so their layout matches the empty ones in deliver_sm.
            writer.WriteFString(pdu.ScheduledDeliveryTime, 17);
            writer.WriteFString(pdu.ValidityPeriod, 17);
            writer.Write(pdu.RegisteredDelivery);
            writer.Write(pdu.ReplaceIfPresent);
            writer.Write(Convert.ToByte(pdu.DataCoding, CultureInfo.InvariantCulture));
            writer.Write(pdu.DefaultMessageId);

            WriteUserData(writer, pdu.UserData);
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="SubmitSmResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="SubmitSmResp"/> PDU to send.</param>
        public void Write(SubmitSmResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(SubmitSmResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            // Response body is the message_id string followed by any optional TLVs.
            writer.WriteCString(pdu.MessageId);
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="SubmitMulti"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="SubmitMulti"/> PDU to send.</param>
        public void Write(SubmitMulti pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(SubmitMulti pdu, BufferWriter writer)
        {
            // Set UDH indicator flag.
            if (pdu.UserData != null && pdu.UserData.Headers != null && pdu.UserData.Headers.Count > 0)
                pdu.EsmClass |= 64;

            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.ServiceType);
            WriteAddress(writer, pdu.SourceAddress);
            // Instead of one destination address, submit_multi writes a count followed by a
            // flagged entry for each destination.
            WriteDestinationAddresses(writer, pdu.DestinationAddresses);
            writer.Write(pdu.EsmClass);
            writer.Write(pdu.ProtocolId);
            writer.Write(pdu.PriorityFlag);
            writer.WriteFString(pdu.ScheduledDeliveryTime, 17);
            writer.WriteFString(pdu.ValidityPeriod, 17);
            writer.Write(pdu.RegisteredDelivery);
            writer.Write(pdu.ReplaceIfPresent);
            writer.Write(Convert.ToByte(pdu.DataCoding, CultureInfo.InvariantCulture));
            writer.Write(pdu.DefaultMessageId);

            WriteUserData(writer, pdu.UserData);
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="SubmitMultiResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="SubmitMultiResp"/> PDU to send.</param>
        public void Write(SubmitMultiResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(SubmitMultiResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.MessageId);
            // The unsuccessful-delivery list comes between message_id and the TLVs; a null list is
            // written as a count of zero.
            WriteUnsuccessDestinationAddress(writer, pdu.UnsuccessfulDeliveries);
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="DataSm"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="DataSm"/> PDU to send.</param>
        public void Write(DataSm pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(DataSm pdu, BufferWriter writer)
        {
            // data_sm has no fixed short-message field. After data_coding the body continues
            // straight to the TLVs, so any payload travels inside Parameters.
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.ServiceType);
            WriteAddress(writer, pdu.SourceAddress);
            WriteAddress(writer, pdu.DestinationAddress);
            writer.Write(pdu.EsmClass);
            writer.Write(pdu.RegisteredDelivery);
            writer.Write(Convert.ToByte(pdu.DataCoding, CultureInfo.InvariantCulture));

            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="DataSmResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="DataSmResp"/> PDU to send.</param>
        public void Write(DataSmResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(DataSmResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.MessageId);
            WriteParameters(writer, pdu.Parameters);
        }

        /// <summary>
        /// Sends a <see cref="QuerySm"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="QuerySm"/> PDU to send.</param>
        public void Write(QuerySm pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(QuerySm pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            // query_sm identifies the message by message_id plus its source address; no TLVs are
            // written.
            writer.WriteCString(pdu.MessageId);
            WriteAddress(writer, pdu.SourceAddress);
        }

        /// <summary>
        /// Sends a <see cref="QuerySmResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="QuerySmResp"/> PDU to send.</param>
        public void Write(QuerySmResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(QuerySmResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.MessageId);
            writer.WriteCString(pdu.FinalDateString);
            // MessageState and ErrorCode are each cast to one byte, so only their low 8 bits are
            // sent.
            writer.Write((byte)pdu.MessageState);
            writer.Write((byte)pdu.ErrorCode);
        }

        /// <summary>
        /// Sends a <see cref="CancelSm"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="CancelSm"/> PDU to send.</param>
        public void Write(CancelSm pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(CancelSm pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.ServiceType);
            // service_type comes before message_id here, followed by the source and the
            // destination address, in that order.
            writer.WriteCString(pdu.MessageId);
            WriteAddress(writer, pdu.SourceAddress);
            WriteAddress(writer, pdu.DestinationAddress);
        }

        /// <summary>
        /// Sends a <see cref="CancelSmResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="CancelSmResp"/> PDU to send.</param>
        public void Write(CancelSmResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(CancelSmResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
        }

        /// <summary>
        /// Sends a <see cref="ReplaceSm"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="ReplaceSm"/> PDU to send.</param>
        public void Write(ReplaceSm pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(ReplaceSm pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);

            writer.WriteCString(pdu.MessageId);
            WriteAddress(writer, pdu.SourceAddress);
            // replace_sm has no data_coding field: sm_default_msg_id comes directly before the
            // user data, and no TLVs are appended.
            writer.WriteFString(pdu.ScheduledDeliveryTime, 17);
            writer.WriteFString(pdu.ValidityPeriod, 17);
            writer.Write(pdu.RegisteredDelivery);
            writer.Write(pdu.DefaultMessageId);
            WriteUserData(writer, pdu.UserData);
        }

        /// <summary>
        /// Sends a <see cref="ReplaceSmResp"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="ReplaceSmResp"/> PDU to send.</param>
        public void Write(ReplaceSmResp pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(ReplaceSmResp pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
        }

        /// <summary>
        /// Sends an <see cref="AlertNotification"/> PDU.
        /// </summary>
        /// <param name="pdu">An <see cref="AlertNotification"/> PDU to send.</param>
        public void Write(AlertNotification pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        void Write(AlertNotification pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
            // The originating source address is written first and the ESME address second; the two
            // take the same three-field address layout.
            WriteAddress(writer, pdu.SourceAddress);
            WriteAddress(writer, pdu.EsmeAddress);
        }

        /// <summary>
        /// Sends a <see cref="GenericNack"/> PDU.
        /// </summary>
        /// <param name="pdu">A <see cref="GenericNack"/> PDU to send.</param>
        public void Write(GenericNack pdu)
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu));

            using (BufferWriter writer = new BufferWriter())
            {
                Write(pdu, writer);
                _writeBuffer(writer.GetBuffer());
            }
        }

        static void Write(GenericNack pdu, BufferWriter writer)
        {
            WriteHeader(writer, pdu.Header);
        }

        // ---- METHODS (PRIVATE) --------------------------------------------------------------------------------------

        static void WriteParameters(BufferWriter writer, Parameters.TLVCollection collection)
        {
            // Null and empty collections add no bytes at all. That is valid because TLVs are
            // always the last part of a PDU body.
            if (collection == null || collection.Count == 0)
                return;

            foreach (Parameters.TLV tlv in collection)
            {
                // Do not serialize empty TLV's      
                if (tlv.Length == 0)
                    continue;

                // Each TLV is written as tag, length, value, in the collection's order; the value
                // is assumed to hold exactly Length bytes.
                writer.Write(tlv.Tag);
                writer.Write(tlv.Length);
                writer.Write(tlv.Value);
            }
        }

        static void WriteUserData(BufferWriter writer, UserData data)
        {
            // With no user data, only sm_length = 0 is written, and no message bytes follow.
            if (data == null)
            {
                writer.Write((byte)0);
                return;
            }

            // User data is built in its own buffer first, because sm_length must come before the
            // content but is only known once the UDH and message have been serialized.
            using (BufferWriter userDataWriter = new BufferWriter())
            {
                int lengthPosition = userDataWriter.Position;

                // WriteUDH leaves a zero placeholder byte at the start of the buffer when headers
                // exist and returns their total length. For example, one header with IEI 0x00,
                // length 3 and 3 data bytes yields 5; with a 153-byte message, the user data
                // becomes 1 + 5 + 153 = 159 bytes.
                byte udhLength = WriteUDH(userDataWriter, data.Headers);

                if (data.ShortMessage != null && data.ShortMessage.Length > 0)
                    userDataWriter.Write(data.ShortMessage);

                byte[] userData = userDataWriter.GetBuffer();

                // sm_length is a single byte, so content longer than 255 bytes is rejected here
                // instead of wrapping around in the length byte.
                if (userData.Length > byte.MaxValue)
                    throw new InvalidOperationException(string.Format("UserData cannot be longer than 255 bytes. Current length is {0}.", userData.Length));

                // The length byte is patched only when headers were written. With no headers, no
                // placeholder exists, and the first byte of the buffer is message text that must
                // stay unchanged.
                if (udhLength > 0) // Set UDH length byte.
                    userData[lengthPosition] = udhLength;

                // The total written here counts the UDH length byte, the headers and the message
                // text together, not just the message.
                writer.Write(Convert.ToByte(userData.Length));
                writer.Write(userData);
            }
        }

        internal static byte WriteUDH(BufferWriter writer, Solsanex.SMPP.Headers.UserDataHeaderCollection headers)
        {
            byte headerLength = 0;

            if (headers != null && headers.Count > 0)
            {
                // The placeholder is written first; the caller fills it in from the returned
                // value. The length excludes this byte itself.
                writer.Write((byte)0); // Write headers length, will be changed to actual length later.

                foreach (Solsanex.SMPP.Headers.UserDataHeader header in headers)
                {
                    writer.Write(Convert.ToByte(header.IEI, CultureInfo.InvariantCulture));
                    writer.Write(header.Length);
                    writer.Write(header.Data);
                }

                // Position minus one counts the header bytes after the placeholder. This only
                // holds when the placeholder sits at position 0, so the writer must be fresh. For
                // example, two 5-byte headers leave Position at 11, so the result is 10.
                headerLength = (byte)(writer.Position - 1);
            }

            return headerLength;
        }

        static void WriteHeader(BufferWriter writer, SmppHeader header)
        {
            // Zero stands in for command_length; the _writeBuffer delegate overwrites these first
            // four bytes once the PDU's full size is known.
            writer.Write(0); // command_length will be set at the end of PDU serialization.
            // After the length come command_id, command_status and sequence_number, each written
            // as a 32-bit field, for 16 header bytes in total.
            writer.Write((uint)header.Command);
            writer.Write((uint)header.Status);
            writer.Write(header.Sequence);
        }

        internal static byte[] WriteUserDataHeaders(Solsanex.SMPP.Headers.UserDataHeaderCollection headers)
        {
            using (BufferWriter writer = new BufferWriter())
            {
                // Uses the same routine as WriteUserData, then patches the first byte directly.
                // The result is a complete UDH: the length byte followed by each information
                // element.
                byte headerLength = WriteUDH(writer, headers);
                byte[] buf = writer.GetBuffer();
                // For a single 5-byte element, the returned array is 6 bytes long, with buf[0] =
                // 5.
                buf[0] = Convert.ToByte(headerLength); // Replace actual length instead of 0 length
                return buf;
            }
        }

        /// <summary>
        /// Serializes one information element as IEI, length and data, with no leading UDH length
        /// byte.
        /// </summary>
        internal static byte[] WriteUserDataHeader(Solsanex.SMPP.Headers.UserDataHeader header)
        {
            using (BufferWriter writer = new BufferWriter())
            {
                writer.Write(Convert.ToByte(header.IEI, CultureInfo.InvariantCulture));
                writer.Write(header.Length);
                writer.Write(header.Data);
                return writer.GetBuffer();
            }
        }

        void WriteDestinationAddresses(BufferWriter writer, IList<IAddress> addresses)
        {
            // A null list is sent as number_of_dests = 0, so no destination entries follow.
            if (addresses == null)
            {
                writer.Write((byte)0);
                return;
            }

            // The count is cast to one byte, matching the single-byte number_of_dests field.
            writer.Write((byte)addresses.Count);

            foreach (IAddress address in addresses)
            {
                SmeAddress smeAddress = address as SmeAddress;

                if (smeAddress != null)
                {
                    // Flag 1 marks an SME address: the flag is followed by TON, NPI and the
                    // address text in the mapper's address encoding.
                    writer.Write((byte)1);
                    WriteAddress(writer, smeAddress);
                    continue;
                }

                if (address is DistributionList)
                {
                    // Flag 2 marks a distribution list: only its name is written, as a C-string in
                    // the writer's default encoding, with no TON or NPI.
                    writer.Write((byte)2);
                    writer.WriteCString(address.Address);
                    continue;
                }

                // Any other IAddress implementation stops serialization partway, leaving the
                // current buffer incomplete; it is never delivered because the exception escapes
                // the public Write.
                throw new NotSupportedException("Destination address of type '" + address.GetType().Name +"' is not supported.");
            }
        }

        void WriteUnsuccessDestinationAddress(BufferWriter writer, IList<UnsuccessfulDelivery> addresses)
        {
            if (addresses == null)
            {
                writer.Write((byte)0);
                return;
            }

            // no_unsuccess is one byte, followed by one entry per failed destination.
            writer.Write((byte)addresses.Count);

            foreach (UnsuccessfulDelivery addr in addresses)
            {
                WriteAddress(writer, addr.DestinationAddress);
                // Each entry is the destination address followed by the error status as a 4-byte
                // integer.
                writer.Write((int)addr.ErrorStatus);
            }
        }

        /// <summary>
        /// Calculates the length need to serialize User Data Header.
        /// </summary>
        /// <param name="headers">Headers collection.</param>
        /// <returns>Length or zero if no headers present.</returns>
        public static int GetLength(Solsanex.SMPP.Headers.UserDataHeaderCollection headers)
        {
            // Unlike WriteUDH, a null collection is an error here rather than a zero length.
            if (headers == null)
                throw new ArgumentNullException(nameof(headers));
            int headerLength = 0;

            // The result includes the leading UDH length byte, so it equals the return value of
            // WriteUDH plus one. For example, one header with Length 3 gives 1 + 2 + 3 = 6, and an
            // empty collection gives 0.
            if (headers.Count > 0)
            {
                headerLength++;// Length

                foreach (Solsanex.SMPP.Headers.UserDataHeader header in headers)
                {
                    // These two bytes are the IEI and the element-length byte written for every
                    // header before its data.
                    headerLength += 2; // IEI.Length
                    headerLength += header.Length;
                }
            }
            return headerLength;
        }

        // ---- IDISPOSABLE  -------------------------------------------------------------------------------------------

        public void Dispose()
        {
        }
    }
}
