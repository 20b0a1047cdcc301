/*
 * Builds data_sm PDUs with payload mode on by default. Registered delivery flags are combined from
 * several setters. An optional delivery receipt is turned into binary content by CreateSMS before
 * the base builder splits and fills the PDUs.
 */
using System;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;
using Solsanex.SMPP.Parameters;
using Solsanex.SMPP.Headers;

namespace Solsanex.SMPP.Builders
{
    internal class DataSmBuilder : Builder<IDataSmBuilder, DataSm>, IDataSmBuilder
    {
        private Receipt _receipt;
        /// <summary>
        /// Bit flags OR-ed together by DeliveryReceipt, Acknowledgement and
        /// IntermediateNotification; none of them clears a bit already set.
        /// </summary>
        private byte _registeredDelivery;

        public DataSmBuilder()
        {
            // With a 65535-byte limit and payload mode on, content normally goes unsplit into the
            // message_payload TLV.
            this._shortMessageMaxBytes = ushort.MaxValue;
            this._messageInPayload = true;
        }

        public IDataSmBuilder DeliveryReceipt(SMSCDeliveryReceipt receiptRequest)
        {
            _registeredDelivery |= (byte)(receiptRequest);
            return this;
        }

        public IDataSmBuilder Acknowledgement(SMEAcknowledgement smeAcknowledgement)
        {
            _registeredDelivery |= (byte)(smeAcknowledgement);
            return this;
        }

        public IDataSmBuilder IntermediateNotification()
        {
            // Intermediate notificaion has a value of 16
            _registeredDelivery |= 16;
            return this;
        }

        /// <summary>
        /// Must be called before Text or Data; the receipt becomes ByteArray only when CreateSMS
        /// runs.
        /// </summary>
        public IDataSmBuilder Receipt(Receipt deliveryReceipt)
        {
            if (this.ByteArray != null || this._messageText != null)
            {
                throw new InvalidOperationException("You cannot define delivery receipt when Text or Data already specified");
            }
            _receipt = deliveryReceipt;
            return this;
        }

        public IDataSmBuilder NationalLanguageSingleShift(NationalLanguage language)
        {
            this.AddUserDataHeader(new NationalLanguageSingleShift(language));
            return this;
        }

        public IDataSmBuilder NationalLanguageLockingShift(NationalLanguage language)
        {
            AddUserDataHeader(new NationalLanguageLockingShift(language));
            return this;
        }

        protected override DataSm CreateMessage()
        {
            return new DataSm
            {
                ServiceType = _serviceType,
                SourceAddress = _sourceAddr,
                DestinationAddress = _destAddr,
                DataCoding = _dataCoding,
                RegisteredDelivery = _registeredDelivery
            };
        }

        protected override DataSm[] CreateSMS(EncodingMapper mapper)
        {
            if (_receipt != null)
            {
                // The receipt is encoded with the encoding mapped to _dataCoding. The limit is set
                // to its byte length, so it fits in one segment when no user data headers are
                // added.
                ByteArray = _receipt.ToBytes(mapper.GetMappedEncoding(_dataCoding));
                _shortMessageMaxBytes = Convert.ToUInt16(ByteArray.Length);
                // The action runs after AddOptionalParameters on each PDU. It marks the PDU as a
                // delivery receipt and adds the receipted id, state and GSM network error TLVs
                // from _receipt.
                Set(d =>
                {
                    d.MessageType = MessageTypes.SMSCDeliveryReceipt;
                    d.Parameters.Add(new ReceiptedMessageIdParameter(_receipt.MessageId));
                    d.Parameters.Add(new MessageStateParameter(_receipt.State));
                    d.Parameters.Add(NetworkErrorCodeParameter.GSM(_receipt.ErrorCode));
                });
            }
            return base.CreateSMS(mapper);
        }
    }
}
