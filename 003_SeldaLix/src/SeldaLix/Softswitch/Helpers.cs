using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SeldaLix
{
    /// <summary>
    /// Decimal parsing that accepts ',' or '.' as the decimal separator, like DoubleEx.
    /// </summary>
    public static class DecimalEx
    {
        /// <summary>
        /// Throws on a bad value; null or empty gives 0.
        /// </summary>
        public static decimal Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
                return 0;
            return decimal.Parse(str.Replace(',', '.'), NumberStyles.Any, StaticObjects.CultureInfoEnUs);
        }
    }

    public static class Int32Ex
    {
        /// <summary>
        /// Null for null, empty or a bad value.
        /// </summary>
        public static int? ParseNullable(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            return int.TryParse(str.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? (int?)i : null;
        }
    }

    public static class StringEx
    {
        /// <summary>
        /// True when s starts with any of the prefixes in the list separated by ';' (empty items are ignored).
        /// </summary>
        public static bool StartsWithAnyInSemicolonSeparatedList(string s, string list)
        {
            if (s == null || string.IsNullOrEmpty(list))
                return false;
            return list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Any(x => x.Length != 0 && s.StartsWith(x));
        }
    }

    public static class ListProcedures
    {
        [ThreadStatic]
        static Random _random;

        /// <summary>
        /// Shuffles the list in place (Fisher-Yates).
        /// </summary>
        public static void Shuffle<T>(IList<T> list)
        {
            var random = _random ?? (_random = new Random());
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }
    }
}

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A GoIP gateway did not answer a request through the remote control connection in time.
    /// </summary>
    public class GoipTimeoutException : TimeoutException
    {
        public GoipTimeoutException() : base("GoIP gateway request timeout") { }
    }
}
