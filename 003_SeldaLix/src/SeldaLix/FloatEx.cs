using System.Globalization;

namespace SeldaLix
{
    public static class FloatEx
    {
        /// <summary>
        /// As DoubleEx.Parse: a comma is read as the decimal dot; throws on error.
        /// </summary>
        public static float Parse(string str)
        {
            return float.Parse(str.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As DoubleEx.ToStringEx: empty for null, else the en-US text.
        /// </summary>
        public static string ToStringEx(this float? f)
        {
            return f.HasValue ? f.Value.ToString(StaticObjects.CultureInfoEnUs) : "";
        }
    }
}
