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
    }
}
