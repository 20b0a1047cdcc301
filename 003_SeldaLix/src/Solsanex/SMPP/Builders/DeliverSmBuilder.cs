/*
 * Builds deliver_sm PDUs with the base 140-byte short message limit. It can turn a delivery
 * receipt into the message body plus receipt TLVs before the base builder splits and fills the
 * PDUs.
 */
using System;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;
using Solsanex.SMPP.Parameters;
using Solsanex.SMPP.Headers;

namespace Solsanex.SMPP.Builders
{
    internal class DeliverSmBuilder : Builder<IDeliverSmBuilder, DeliverSm>, IDeliverSmBuilder
    {
        private Receipt _receipt;

        /// <summary>
        /// Must precede Text and Data; the receipt is turned into content only when CreateSMS runs.
        /// </summary>
        public IDeliverSmBuilder Receipt(Receipt deliveryReceipt)
        {
            if (this.ByteArray != null || this._messageText != null)
            {
                throw new InvalidOperationException("You cannot define delivery receipt when Text or Data already specified");
            }
            _receipt = deliveryReceipt;
            return this;
        }

        public IDeliverSmBuilder NationalLanguageSingleShift(NationalLanguage language)
        {
            AddUserDataHeader(new NationalLanguageSingleShift(language));
            return this;
        }

        public IDeliverSmBuilder NationalLanguageLockingShift(NationalLanguage language)
        {
            AddUserDataHeader(new NationalLanguageLockingShift(language));
            return this;
        }

        protected override DeliverSm CreateMessage()
        {
            return new DeliverSm
            {
                ServiceType = _serviceType,
                SourceAddress = _sourceAddr,
                DestinationAddress = _destAddr,
                DataCoding = _dataCoding
            };
        }

        protected override DeliverSm[] CreateSMS(EncodingMapper mapper)
        {
            if (_receipt != null)
            {
                // The encoding follows _dataCoding through the mapper. Setting the limit to the
                // byte length keeps the receipt in one short message when no user data headers are
                // added.
                ByteArray = _receipt.ToBytes(mapper.GetMappedEncoding(_dataCoding));
                _shortMessageMaxBytes = Convert.ToUInt16(ByteArray.Length);
                // Besides marking the message type and adding the receipt TLVs, the action stores
                // the Receipt object in each PDU's Receipt property.
                Set(d =>
                {
                    d.Receipt = _receipt;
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
