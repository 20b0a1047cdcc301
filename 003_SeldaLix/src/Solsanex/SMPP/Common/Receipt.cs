/*
 * Models an SMPP delivery receipt as an ordered list of text items such as "id", "sub", "stat" and
 * "text", plus any extra keys. Typed properties read and write those strings: they parse numbers
 * and dates, pad codes and map state words. Create decodes the message bytes and fills Items
 * through Parse. WriteTo and ToBytes serialize the items back, known fields in a fixed order and
 * then the rest. WriteTo(DeliverSm) stores those bytes as the PDU's short message and, for
 * receipts built with the public constructor, adds missing optional parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Common
{
    public class Receipt
    {
        /// <summary>
        /// ReceiptItemComparer makes keys case-insensitive, so "ID" and "id" are one entry, and
        /// keeps them in standard receipt field order.
        /// </summary>
        public SortedList<string, string> Items { get; } = new SortedList<string, string>(ReceiptItemComparer.Instance);

        public Receipt()
        {
            // Goes through the setter, so the stored value is "000".
            ErrorCode = "0";
        }

        internal Receipt(Encoding messageEncoding, Encoding textEncoding) : this()
        {
            // Receipts built from received bytes never add optional parameters when written into a
            // PDU.
            _writeParameters = false;
            _messageEncoding = messageEncoding;
            _textEncoding = textEncoding;
        }

        public string MessageId
        {
            get
            {
                Items.TryGetValue("id", out var str);
                return str;
            }
            set => Items["id"] = value;
        }

        public int Submitted
        {
            get
            {
                if (!Items.TryGetValue("sub", out var str))
                {
                    return 0;
                }
                // A value that does not parse as an integer reads as 0, the same as a missing one.
                if (int.TryParse(str, out var value))
                {
                    return value;
                }
                return 0;
            }
            // Pads to at least three digits: 7 is stored as "007", while 1234 keeps all four
            // digits.
            set => Items["sub"] = $"{value:000}";
        }

        public int Delivered
        {
            get
            {
                if (!Items.TryGetValue("dlvrd", out var str))
                {
                    return 0;
                }
                if (int.TryParse(str, out var value))
                {
                    return value;
                }
                return 0;
            }
            set => Items["dlvrd"] = $"{value:000}";
        }

        public DateTime SubmitDate
        {
            get
            {
                 if (!Items.TryGetValue("submit date", out var str))
                {
                    return DateTime.MinValue;
                }
                if (TryParseDate(str, out var date))
                {
                    return date;
                }
                return DateTime.MinValue;
            }
            // Stored with the first format (two-digit year, down to minutes), so any seconds are
            // dropped.
            set => Items["submit date"] = value.ToString(s_dateFormats[0]);
        }

        /// <summary>
        /// Tried in this order by TryParseDate. A 10-character value can only match the first
        /// format. A 12-character value fits both of the others and is read with a four-digit year
        /// first.
        /// </summary>
        private static readonly string[] s_dateFormats = {"yyMMddHHmm", "yyyyMMddHHmm", "yyMMddHHmmss"};

        /// <summary>
        /// Returns the first parse that is not more than 100 days ahead of the local clock. If a
        /// 12-digit value read as four-digit year and minutes lands too far ahead, it is reread as
        /// two-digit year with seconds. Dates in the past are never rejected.
        /// </summary>
        private static bool TryParseDate(string val, out DateTime date)
        {
            date = default(DateTime);
            foreach (var format in s_dateFormats)
            {
                if (DateTime.TryParseExact(val, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                {
                    if (!((result - DateTime.Now).TotalDays > 100.0))
                    {
                        date = result;
                        return true;
                    }
                }
            }
            return false;
        }

        public DateTime DoneDate
        {
            get
            {
                if (!Items.TryGetValue("done date", out var str))
                {
                    return DateTime.MinValue;
                }
                if (TryParseDate(str, out var date))
                {
                    return date;
                }
                return DateTime.MinValue;
            }
            set => Items["done date"] = value.ToString(s_dateFormats[0]);
        }

        public MessageState State
        {
            get
            {
                if (Items.TryGetValue("stat", out var text))
                {
                    // Unrecognized state words also come back as None, through StringToState.
                    return StringToState(text);
                }
                return MessageState.None;
            }
            set => Items["stat"] = StateToString(value);
        }

        public string ErrorCode
        {
            get
            {
                Items.TryGetValue("err", out var str);
                return str;
            }
            // Pads to three characters: "5" becomes "005". Null stays null, and longer codes are
            // kept whole.
            set => Items["err"] = value?.PadLeft(3, '0');
        }

        public string Text
        {
            get
            {
                Items.TryGetValue("text", out var str);
                return str;
            }
            // Only the first 20 characters are kept when set through this property. Parse writes
            // the item directly and is not cut.
            set => Items["text"] = value != null && value.Length > 20 ? value.Substring(0, 20) : value;
        }

        public static Receipt Create(byte[] messageBytes, Encoding messageEncoding, Encoding textEncoding)
        {
            // When CanBeDecoded reports that the message encoding can decode the bytes, the text
            // encoding is replaced. The conversion below is then skipped.
            if (messageEncoding.CanBeDecoded(messageBytes))
            {
                textEncoding = messageEncoding;
            }
            var receipt = new Receipt(messageEncoding, textEncoding);
            var text = messageEncoding.GetString(messageBytes);
            receipt.Parse(text);
            // The text was decoded with the message encoding, so it is turned back into those
            // bytes and decoded with the text encoding. Assigning through Text limits the result
            // to 20 characters.
            if (!messageEncoding.Equals(textEncoding) && !string.IsNullOrEmpty(receipt.Text))
            {
                var bytes = messageEncoding.GetBytes(receipt.Text);
                receipt.Text = textEncoding.GetString(bytes);
            }
            return receipt;
        }

        /// <summary>
        /// Used both to build the parsing pattern and to pick out the extra keys that WriteTo
        /// appends after the known fields.
        /// </summary>
        private static readonly string[] s_fieldNames = {"id", "sub", "dlvrd", "submit date", "done date", "stat", "err", "text"};

        /// <summary>
        /// A key is a known name or any run of word characters and spaces, followed by a colon. The
        /// value is matched lazily up to the next whitespace-key-colon or the end of input. For
        /// "id:12 sub:001 stat:DELIVRD", the matches give id=12, sub=001 and stat=DELIVRD. A later
        /// match starts with the space, which is why keys are trimmed.
        /// </summary>
        private static readonly Regex s_parseFields =
            new Regex(
                "(?si)(" + string.Join("|", s_fieldNames) + "|[\\w\\s]+):(.*?)(?=\\s+(?:" +
                string.Join("|", s_fieldNames) + "|[\\w\\s]+):|$)",
                RegexOptions.Compiled);

        /// <summary>
        /// Repeated keys overwrite earlier ones. When a "text" key is reached, it takes the rest of
        /// the input and parsing stops. If Items already holds "text", the Add call throws
        /// ArgumentException.
        /// </summary>
        public void Parse(string text)
        {
            for (var match = s_parseFields.Match(text); match.Success; match = match.NextMatch())
            {
                var key = match.Groups[1].Value.Trim();
                var value = match.Groups[2].Value.Trim();
                if (string.Compare(key, "text", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Takes everything from the value's start to the end of the input: untrimmed,
                    // not shortened, and including any later "key:" text.
                    Items.Add(key, text.Substring(match.Groups[2].Index));
                    break;
                }

                Items[key] = value;
            }
        }

        private static MessageState StringToState(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                return MessageState.None;
            }
            // Comparison ignores case through ToUpper. Both "ENROUTE" and "ACKED" read as Enroute.
            switch (state.ToUpper())
            {
                case "ENROUTE":
                case "ACKED":
                    return MessageState.Enroute;
                case "DELIVRD":
                    return MessageState.Delivered;
                case "EXPIRED":
                    return MessageState.Expired;
                case "DELETED":
                    return MessageState.Deleted;
                case "UNDELIV":
                    return MessageState.Undeliverable;
                case "UNKNOWN":
                    return MessageState.Unknown;
                case "ACCEPTD":
                    return MessageState.Accepted;
                case "REJECTD":
                    return MessageState.Rejected;
                default:
                    return MessageState.None;
            }
        }

        /// <summary>
        /// None and unlisted values give null, so setting State to None stores a "stat" item with a
        /// null value.
        /// </summary>
        private static string StateToString(MessageState state)
        {
            switch (state)
            {
                case MessageState.Enroute:
                    return "ENROUTE";
                case MessageState.Expired:
                    return "EXPIRED";
                case MessageState.Delivered:
                    return "DELIVRD";
                case MessageState.Deleted:
                    return "DELETED";
                case MessageState.Undeliverable:
                    return "UNDELIV";
                case MessageState.Accepted:
                    return "ACCEPTD";
                case MessageState.Unknown:
                    return "UNKNOWN";
                case MessageState.Rejected:
                    return "REJECTD";
                case MessageState.None:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Joins "key:value" pairs with single spaces in comparer order. A null value appears as
        /// nothing after the colon.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            var firstItem = true;
            foreach (var keyValuePair in Items)
            {
                if (firstItem)
                {
                    firstItem = false;
                }
                else
                {
                    sb.Append(' ');
                }

                sb.AppendFormat("{0}:{1}", keyValuePair.Key, keyValuePair.Value);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fields from "id" through "err" are always written in fixed order, even when missing, as
        /// "name:". "text" is written only if present, and extra keys come last. The encoding saved
        /// by Create takes priority over the argument.
        /// </summary>
        internal void WriteTo(Stream stream, Encoding messageEncoding)
        {
            var iw = new ItemsWriter(stream, Items, _messageEncoding ?? messageEncoding);
            iw.WriteItem("id");
            iw.WriteSpace();
            // The typed property re-pads the value, so a stored "7" is written as "007" and an
            // unparsable value as "000".
            iw.WriteItem("sub", Submitted, "{0:000}");
            iw.WriteSpace();
            iw.WriteItem("dlvrd", Delivered, "{0:000}");
            iw.WriteSpace();
            iw.WriteItem("submit date");
            iw.WriteSpace();
            iw.WriteItem("done date");
            iw.WriteSpace();
            iw.WriteItem("stat");
            iw.WriteSpace();
            iw.WriteItem("err");

            // The text may use a different encoding from the rest, so the bytes of a single
            // receipt can mix two encodings.
            var encoding = _textEncoding ?? messageEncoding;
            if (Items.TryGetValue("text", out var text))
            {
                iw.WriteSpace();
                iw.WriteItem("text", text, "{0}", encoding);
            }

            // Extra keys keep the comparer's order: alphabetical, ignoring case.
            var keys = new List<string>(Items.Keys);
            foreach (var key in s_fieldNames)
            {
                keys.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var key in keys)
            {
                iw.WriteSpace();
                iw.WriteItem(key);
            }
        }

        internal byte[] ToBytes(Encoding defaultEncoding)
        {
            // The 300 bytes are only a starting capacity; the stream grows as needed.
            using (var stream = new MemoryStream(300))
            {
                WriteTo(stream, defaultEncoding);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Replaces the user data headers so the short message holds only the receipt bytes.
        /// Parameters already present with the same tag are left untouched, and new ones take their
        /// values from the PDU's Receipt property.
        /// </summary>
        internal void WriteTo(DeliverSm pdu, Encoding messageEncoding)
        {
            if (pdu.UserData == null)
            {
                pdu.UserData = new UserData();
            }
            else
            {
                pdu.UserData.Headers = new Headers.UserDataHeaderCollection();
            }
            pdu.UserData.ShortMessage = ToBytes(messageEncoding);

            if (_writeParameters)
            {
                if (!pdu.Parameters.Exists(x => x.TagValue == Parameters.OptionalTags.ReceiptedMessageId))
                {
                    pdu.Parameters.Add(new Parameters.ReceiptedMessageIdParameter(pdu.Receipt.MessageId));
                }
                if (!pdu.Parameters.Exists(x => x.TagValue == Parameters.OptionalTags.MessageState))
                {
                    pdu.Parameters.Add(new Parameters.MessageStateParameter(pdu.Receipt.State));
                }
                if (!pdu.Parameters.Exists(x => x.TagValue == Parameters.OptionalTags.NetworkErrorCode))
                {
                    pdu.Parameters.Add(Parameters.NetworkErrorCodeParameter.GSM(pdu.Receipt.ErrorCode));
                }
            }
        }

        private readonly Encoding _messageEncoding;
        private readonly Encoding _textEncoding;
        /// <summary>
        /// True for receipts made with the public constructor; only the internal constructor clears
        /// it.
        /// </summary>
        private readonly bool _writeParameters = true;
    }
}
