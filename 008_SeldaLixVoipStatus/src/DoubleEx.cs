/*
 * Parses and formats doubles with en-US rules whatever the server culture is. Parsing first turns
 * every comma into a dot, so a comma is accepted as the decimal separator.
 */
using System.Globalization;

namespace SeldaLix.VoipStatus
{
    public static class DoubleEx
    {
        public static readonly CultureInfo CultureInfoEnUs = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// thows exception on error
        /// </summary>
        public static double Parse(string str)
        {
            // Because every comma becomes a dot, "1,5" parses as 1.5, but a grouped "1,000" parses
            // as 1.
            return double.Parse(str.Replace(',', '.'), NumberStyles.Any, CultureInfoEnUs);
        }

        /// <summary>
        /// return no exception on error, returns 0 on error
        /// </summary>
        public static bool TryParse(string str, out double d)
        {
            // Checked here because calling Replace on null would throw.
            if (str == null)
            {
                d = 0.0;
                return false;
            }
            return double.TryParse(str.Replace(',', '.'), NumberStyles.Any, CultureInfoEnUs, out d);
        }

        /// <summary>
        /// no exception on error, returns null on error
        /// </summary>
        public static double? ParseNullable(string str)
        {
            // Empty and unparsable strings both give null, so callers cannot tell them apart.
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            if (TryParse(str, out double d) == false)
            {
                return null;
            }
            return d;
        }

        public static string ToStringEx(this double? d)
        {
            if (d.HasValue == false)
            {
                return "";
            }
            // Formatting with en-US keeps the decimal separator a dot; null gives an empty string.
            return d.Value.ToString(CultureInfoEnUs);
        }

    }
}
