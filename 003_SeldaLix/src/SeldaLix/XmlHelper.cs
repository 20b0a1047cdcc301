using System;
using System.Xml.Linq;

namespace SeldaLix
{
    /// <summary>
    /// Settings-XML attributes of the view models: a null value gives no attribute (XElement
    /// skips null content), a missing attribute reads as null or the named default. Values are
    /// written in XML's invariant forms.
    /// </summary>
    public static class XmlHelper
    {
        public static XAttribute ToXAttribute(this bool value, string name) { return new XAttribute(name, value); }
        public static XAttribute ToXAttribute(this bool? value, string name) { return value == null ? null : new XAttribute(name, value.Value); }
        public static XAttribute ToXAttribute(this int value, string name) { return new XAttribute(name, value); }
        public static XAttribute ToXAttribute(this int? value, string name) { return value == null ? null : new XAttribute(name, value.Value); }
        public static XAttribute ToXAttribute(this double value, string name) { return new XAttribute(name, value); }
        public static XAttribute ToXAttribute(this double? value, string name) { return value == null ? null : new XAttribute(name, value.Value); }
        public static XAttribute ToXAttribute(this decimal value, string name) { return new XAttribute(name, value); }
        public static XAttribute ToXAttribute(this decimal? value, string name) { return value == null ? null : new XAttribute(name, value.Value); }
        public static XAttribute ToXAttribute(this DateTime value, string name) { return new XAttribute(name, value); }
        public static XAttribute ToXAttribute(this DateTime? value, string name) { return value == null ? null : new XAttribute(name, value.Value); }

        public static bool ToBooleanDefaultFalse(XAttribute a) { return (bool?)a ?? false; }
        public static bool ToBooleanDefaultTrue(XAttribute a) { return (bool?)a ?? true; }
        public static bool? ToBooleanNullable(XAttribute a) { return (bool?)a; }
        public static int ToInt32(XAttribute a) { return (int)a; }
        public static int? ToInt32Nullable(XAttribute a) { return (int?)a; }
        public static double ToDouble(XAttribute a) { return (double)a; }
        public static double? ToDoubleNullable(XAttribute a) { return (double?)a; }
        public static decimal ToDecimal(XAttribute a) { return (decimal)a; }
        public static decimal? ToDecimalNullable(XAttribute a) { return (decimal?)a; }
        public static DateTime ToDateTime(XAttribute a) { return (DateTime)a; }
        public static DateTime? ToDateTimeNullable(XAttribute a) { return (DateTime?)a; }

        /// <summary>
        /// Removes the element and the whitespace after it, so the file keeps no empty line.
        /// </summary>
        public static void RemoveWithNextWhitespace(this XElement e)
        {
            var next = e.NextNode as XText;
            if (next != null && string.IsNullOrWhiteSpace(next.Value))
                next.Remove();
            e.Remove();
        }
    }
}
