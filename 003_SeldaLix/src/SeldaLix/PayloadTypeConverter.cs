using System;

namespace SeldaLix
{
    public static class PayloadTypeConverter
    {
        /// <summary>
        /// A codec named as in settings and CallXML: a PayloadType name (G711A, G711U, G723, G729,
        /// GSM, in any case) or its RTP payload number. Null or empty is Unknown (no preference).
        /// </summary>
        public static PayloadType StringToPayloadType(string s)
        {
            if (string.IsNullOrEmpty(s))
                return PayloadType.Unknown;
            PayloadType r;
            if (Enum.TryParse(s.Trim(), true, out r) && Enum.IsDefined(typeof(PayloadType), r))
                return r;
            throw new ArgumentException(string.Format("unknown codec '{0}'; valid values: {1}", s, string.Join(", ", Enum.GetNames(typeof(PayloadType)))));
        }
    }
}
