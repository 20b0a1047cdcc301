/*
 * Fluent builder base that collects addressing, coding, text or binary content, user data headers,
 * TLV parameters and concatenation settings, then turns them into one SMPP request PDU per
 * segment. Each setter stores a value and returns the builder cast to TBuilder, so calls can be
 * chained in any order before Create. CreateSMS picks a splitter from the content: DataSplitter
 * for bytes, TextSplitter for text, SingleMessage otherwise. It then asks the derived class for a
 * fresh PDU per segment through CreateMessage. Each PDU is filled with payload or short message
 * data, concatenation markers, the shared TLVs and finally the actions registered through Set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Solsanex.SMPP.PDU;
using Solsanex.SMPP.Parameters;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Builders.Splitters;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.Headers;

namespace Solsanex.SMPP.Builders
{
    /// <summary>
    /// TBuilder must be an interface the concrete subclass implements, because every setter returns
    /// this as TBuilder, which is null otherwise.
    /// </summary>
    internal abstract class Builder<TBuilder, TPdu> : IBuilder<TPdu>, ISourceAddressBuilder<TBuilder>, IDestinationAddressBuilder<TBuilder>, IParametersBuilder<TBuilder> where TBuilder : class where TPdu : SmppRequest
    {
        /// <summary>
        /// TLVs added through AddParameter. AddOptionalParameters appends the same instances to
        /// every segment's PDU.
        /// </summary>
        private readonly TLVCollection _parameters = new TLVCollection();
        /// <summary>
        /// Headers from AddUserDataHeader or parsed from the header bytes passed to Data. Every
        /// segment gets all of them, ahead of any concatenation header.
        /// </summary>
        private readonly UserDataHeaderCollection _headers = new UserDataHeaderCollection();

        /// <summary>
        /// Binary content. Text throws once ByteArray is set and Data throws once _messageText is
        /// set, so they are not both set through these setters; Text(null) leaves text unset.
        /// </summary>
        protected byte[] ByteArray;
        protected string _messageText;
        protected SmeAddress _sourceAddr;
        protected SmeAddress _destAddr;
        protected DataCodings _dataCoding;
        protected bool _messageInPayload;
        /// <summary>
        /// Byte budget per segment. 140 is the GSM short message user data size; MessageInPayload
        /// and derived constructors can raise it.
        /// </summary>
        protected ushort _shortMessageMaxBytes = 140;
        protected string _serviceType = string.Empty;

        /// <summary>
        /// Callbacks from Set, run in order on every PDU after all other fields and TLVs are in
        /// place.
        /// </summary>
        private readonly List<Action<TPdu>> _actions = new List<Action<TPdu>>();
        private ConcatenationType _concatenationType;
        /// <summary>
        /// Held as ushort so a 16-bit UDH reference fits; the 8-bit header path keeps only the low
        /// byte.
        /// </summary>
        protected ushort _referenceNumber;

        /// <summary>
        /// Supplies a new PDU with the per-message header fields. It is called once per segment.
        /// </summary>
        protected abstract TPdu CreateMessage();

        public virtual TBuilder Text(string messageText)
        {
            if (this.ByteArray != null)
            {
                throw new InvalidOperationException("You cannot define both Text and Data at the same time.");
            }
            this._messageText = messageText;
            return this as TBuilder;
        }

        public virtual TBuilder Data(byte[] messageData)
        {
            return Data(null, messageData);
        }

        /// <summary>
        /// The header bytes are parsed into individual UDH elements that join _headers, so they are
        /// added to every segment next to any concatenation header.
        /// </summary>
        public virtual TBuilder Data(byte[] messageHeader, byte[] messageData)
        {
            if (_messageText != null)
            {
                throw new InvalidOperationException("You cannot define both Text and Data at the same time.");
            }
            if (messageHeader != null)
            {
                foreach (UserDataHeader header in SmppReader.ReadUserDataHeaders(messageHeader))
                {
                    _headers.Add(header);
                }
            }
            this.ByteArray = messageData;
            return this as TBuilder;
        }

        public TBuilder From(string sourceAddr)
        {
            _sourceAddr = new SmeAddress(sourceAddr);
            return this as TBuilder;
        }

        public TBuilder From(SmeAddress address)
        {
            _sourceAddr = address;
            return this as TBuilder;
        }

        public TBuilder From(string sourceAddr, AddressTON ton, AddressNPI npi)
        {
            _sourceAddr = new SmeAddress(sourceAddr, ton, npi);
            return this as TBuilder;
        }

        public virtual TBuilder To(string destAddr)
        {
            _destAddr = new SmeAddress(destAddr);
            return this as TBuilder;
        }

        public virtual TBuilder To(SmeAddress address)
        {
            _destAddr = address;
            return this as TBuilder;
        }

        public virtual TBuilder To(string destAddr, AddressTON ton, AddressNPI npi)
        {
            _destAddr = new SmeAddress(destAddr, ton, npi);
            return this as TBuilder;
        }

        public TBuilder Coding(DataCodings dataCoding)
        {
            _dataCoding = dataCoding;
            return this as TBuilder;
        }

        public TBuilder ServiceType(string type)
        {
            _serviceType = type;
            return this as TBuilder;
        }

        /// <summary>
        /// Switches to the message_payload TLV. The default of ushort.MaxValue allows 65535 bytes
        /// per segment. SAR is selected so CreateSMS reserves no bytes for headers; in payload mode
        /// a split is marked with SAR TLVs.
        /// </summary>
        public TBuilder MessageInPayload(ushort messageSize = ushort.MaxValue)
        {
            _messageInPayload = true;
            _shortMessageMaxBytes = messageSize;
            _concatenationType = ConcatenationType.SAR;
            return this as TBuilder;
        }

        public TBuilder ConcatenationInSAR()
        {
            return ConcatenationInSAR(0);
        }

        /// <summary>
        /// The byte reference is widened into _referenceNumber and carried in the SAR reference TLV
        /// of each segment.
        /// </summary>
        public TBuilder ConcatenationInSAR(byte referenceNumber)
        {
            _referenceNumber = referenceNumber;
            _concatenationType = ConcatenationType.SAR;
            return this as TBuilder;
        }

        public TBuilder ConcatenationInUDH()
        {
            return ConcatenationInUDH(0);
        }

        public TBuilder ConcatenationInUDH(byte referenceNumber)
        {
            // 8 bit header
            _concatenationType = ConcatenationType.UDH8bit;
            _referenceNumber = referenceNumber;
            return this as TBuilder;
        }

        /// <summary>
        /// Only UDH8bit is range-checked. For example, UDH8bit with 300 throws ArgumentException,
        /// while UDH16bit or SAR accept any ushort.
        /// </summary>
        public TBuilder Concatenation(ConcatenationType concatenationType, ushort referenceNumber = 0)
        {
            if (concatenationType == ConcatenationType.UDH8bit && referenceNumber > byte.MaxValue)
            {
                throw new ArgumentException(string.Format("Reference number for 8 bit user data header can not be greater then {0}.", byte.MaxValue), nameof(referenceNumber));
            }

            _concatenationType = concatenationType;
            _referenceNumber = referenceNumber;
            return this as TBuilder;
        }

        public TBuilder AddParameter(TLV parameter)
        {
            _parameters.Add(parameter);
            return this as TBuilder;
        }

        public TBuilder AddParameter(ushort tag, byte[] value)
        {
            _parameters.Add(new TLV(tag, value));
            return this as TBuilder;
        }

        public TBuilder AddParameter(OptionalTags tag, byte[] value)
        {
            _parameters.Add(new TLV(tag, value));
            return this as TBuilder;
        }

        /// <summary>
        /// The string is ASCII-encoded with a trailing NUL, so "abc" becomes the four bytes 0x61
        /// 0x62 0x63 0x00. Characters outside ASCII become '?'.
        /// </summary>
        public TBuilder AddParameter(ushort tag, string value)
        {
            _parameters.Add(new TLV(tag, Encoding.ASCII.GetBytes(value + Convert.ToChar(0).ToString())));
            return this as TBuilder;
        }

        public TBuilder AddUserDataHeader(UserDataHeader header)
        {
            _headers.Add(header);
            return this as TBuilder;
        }

        /// <summary>
        /// Uses the client's encoding mapper, then passes the PDUs through EnsureReferenceNumber
        /// with the client's SequenceGenerator before returning an array.
        /// </summary>
        TPdu[] IBuilder<TPdu>.Create(SmppClientBase client)
        {
            return this.CreateSMS(client.EncodingMapper).EnsureReferenceNumber(client.SequenceGenerator).ToArray();
        }

        /// <summary>
        /// Returns the PDUs straight from CreateSMS, with _referenceNumber as configured.
        /// </summary>
        TPdu[] IBuilder<TPdu>.Create(EncodingMapper mapper)
        {
            return this.CreateSMS(mapper);
        }

        /// <summary>
        /// Derived builders override this to turn their own data into content before calling the
        /// base. A segment count above 255 makes Convert.ToByte throw OverflowException when
        /// concatenation markers are added.
        /// </summary>
        protected virtual TPdu[] CreateSMS(EncodingMapper mapper)
        {
            ISplitter splitter;
            if (this.ByteArray != null)
            {
                var hlen = SmppWriter.GetLength(_headers);
                // With SAR, concatenation goes in TLVs, so only the other headers reduce binary
                // segment space outside payload mode.
                var useUdh = _concatenationType != ConcatenationType.SAR;
                // Example with 140 bytes, no other headers, UDH8bit and 200 data bytes: 140 - 0 =
                // 140 and 200 > 140. So 5 bytes go to the concatenation element and 1 to the
                // header length byte, leaving 134 bytes per segment. With UDH16bit the segment
                // size is 133. Data that fits after subtracting hlen stays whole with no further
                // deduction.
                int maxlen = _shortMessageMaxBytes;
                if (useUdh)
                {
                    maxlen -= hlen;
                    if (ByteArray.Length > maxlen)
                    {
                        maxlen -= _concatenationType == ConcatenationType.UDH16bit ? 6 : 5; // bytes for concatenation udh
                        // With other headers present the code treats the length byte as already
                        // counted in hlen, so it reserves one more byte only when hlen is 0.
                        if (hlen == 0)
                        {
                            maxlen -= 1; // header length byte
                        }
                    }
                }
                else if (!_messageInPayload)
                {
                    // SAR outside payload mode: the other headers still share the short message
                    // with the data, so only hlen is subtracted. In payload mode the full
                    // _shortMessageMaxBytes is used.
                    maxlen -= hlen;
                }

                splitter = new DataSplitter(ByteArray, maxlen);
            }
            else if (_messageText != null)
            {
                var detector = new EncodingDetector(mapper);

                // TextSplitter does the text sizing. Convert.ToByte throws OverflowException if
                // the headers exceed 255 bytes.
                var size = new TextSize
                {
                    ConcatenationType = _concatenationType,
                    HeaderLength = Convert.ToByte(SmppWriter.GetLength(_headers)),
                    MaxBytes = _shortMessageMaxBytes
                };

                // The encoding depends on both the requested coding and the headers, such as
                // national language shift headers.
                splitter = new TextSplitter(_messageText, detector.GetEncoding(_dataCoding, _headers), size);
            }
            else //No message data neither text
            {
                // Used when neither Text nor Data set any content.
                splitter = new SingleMessage();
            }

            List<TPdu> messages = new List<TPdu>();
            // seq is 1-based and is the sequence number written into the SAR TLVs and
            // concatenation headers.
            byte seq = 1;
            var segments = splitter.Segments;
            for (int i = 0; i < splitter.Segments.Count; i++)
            {
                byte[] array = segments[i].ToArray();
                TPdu tpdu = this.CreateMessage();
                tpdu.SetEncodingMapper(mapper);
                // Payload mode puts each segment in a message_payload TLV and leaves the short
                // message alone. A split here is always marked with SAR TLVs, whatever the
                // concatenation type.
                if (_messageInPayload)
                {
                    var pdu = tpdu as IOptionalParameters;
                    if (pdu == null)
                    {
                        throw new InvalidOperationException("PDU of type '" + typeof(TPdu).Name + "' doesn't implement interface IOptionalParameters");
                    }
                    if (splitter.Segments.Count > 1)
                    {
                        pdu.Parameters.Add(new SARReferenceNumberParamter(_referenceNumber));
                        pdu.Parameters.Add(new SARSequenceNumberParameter(seq));
                        pdu.Parameters.Add(new SARTotalSegmentsParameter(Convert.ToByte(splitter.Segments.Count)));
                        // True for every segment but the last. With 3 segments, seq 1 and 2 give
                        // true and seq 3 gives false.
                        pdu.Parameters.Add(new MoreMessagesToSendParameter(seq < splitter.Segments.Count));
                    }
                    pdu.Parameters.Add(new MessagePayloadParameter(array));
                }
                else
                {
                    var pdu = tpdu as IUserData;
                    if (pdu == null)
                    {
                        throw new InvalidOperationException("PDU of type '" + typeof(TPdu).Name + "' doesn't implement interface IUserData");
                    }
                    // A UserData the PDU already created is kept; only a missing one is replaced.
                    if (pdu.UserData == null)
                    {
                        pdu.UserData = new UserData();
                    }
                    pdu.UserData.ShortMessage = array;

                    // The configured headers go in first, so the concatenation header comes after
                    // them.
                    foreach (UserDataHeader header in _headers)
                    {
                        pdu.UserData.Headers.Add(header);
                    }

                    // add concatenation parameters
                    if (splitter.Segments.Count > 1)
                    {
                        // Concatenation markers are added only when the content was split; a
                        // single segment carries none.
                        if (_concatenationType == ConcatenationType.SAR)
                        {
                            if (tpdu is IOptionalParameters pdu2)
                            {
                                pdu2.Parameters.Add(new SARReferenceNumberParamter(_referenceNumber));
                                pdu2.Parameters.Add(new SARSequenceNumberParameter(seq));
                                pdu2.Parameters.Add(new SARTotalSegmentsParameter(Convert.ToByte(splitter.Segments.Count)));
                                pdu2.Parameters.Add(new MoreMessagesToSendParameter(seq < splitter.Segments.Count));
                            }
                            else
                            {
                                throw new InvalidOperationException("Cannot use SAR parameters. PDU of type '" + typeof(TPdu).Name + "' doesn't implement interface IOptionalParameters");
                            }
                        }
                        else if (_concatenationType == ConcatenationType.UDH16bit)
                        {
                            pdu.UserData.Headers.Add(new ConcatenatedShortMessage16bit(_referenceNumber, Convert.ToByte(splitter.Segments.Count), Convert.ToByte(seq)));
                        }
                        else
                        {
                            // Any type other than SAR and UDH16bit gets the 8-bit header, and the
                            // cast keeps only the low byte of _referenceNumber.
                            pdu.UserData.Headers.Add(new ConcatenatedShortMessages8bit((byte)_referenceNumber, Convert.ToByte(splitter.Segments.Count), Convert.ToByte(seq)));
                        }
                    }
                }

                // TLVs are added before the custom actions, so a Set callback sees and may change
                // the finished PDU.
                this.AddOptionalParameters(tpdu);
                this.DoCustomActions(tpdu);
                messages.Add(tpdu);

                seq++;
            }
            return messages.ToArray();
        }

        /// <summary>
        /// Registers a callback applied to every generated PDU. Callbacks accumulate and are never
        /// removed.
        /// </summary>
        public TBuilder Set(Action<TPdu> action)
        {
            _actions.Add(action);
            return this as TBuilder;
        }

        protected void DoCustomActions(TPdu pdu)
        {
            foreach (var action in _actions)
            {
                action(pdu);
            }
        }

        /// <summary>
        /// Throws only when TLVs were configured and the PDU type cannot hold them; with none
        /// configured, any PDU type passes.
        /// </summary>
        protected void AddOptionalParameters(TPdu pdu)
        {
            if (_parameters != null && _parameters.Count > 0)
            {
                var p = pdu as IOptionalParameters;
                if (p == null)
                {
                    throw new InvalidOperationException("PDU of type '" + typeof(TPdu).Name + "' doesn't implement interface IOptionalParameters");
                }

                foreach(var par in _parameters)
                {
                    p.Parameters.Add(par);
                }
            }
        }
    }
}
