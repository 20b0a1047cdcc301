using System;
using System.Net;

namespace SeldaLix
{
    /// <summary>
    /// Text forms of values shown in the web UI.
    /// </summary>
    public static class WebUiExtensions
    {
        /// <summary>
        /// "yyyy-MM-dd HH:mm:ss" (UTC values get " UTC"); empty for null.
        /// </summary>
        public static string ToWebUi(this DateTime? dt)
        {
            if (!dt.HasValue)
                return "";
            return dt.Value.ToString("yyyy-MM-dd HH:mm:ss", StaticObjects.CultureInfoEnUs) + (dt.Value.Kind == DateTimeKind.Utc ? " UTC" : "");
        }

        /// <summary>
        /// "address:port" of an IP end point (IPv6 in brackets), else the end point's own text;
        /// empty for null.
        /// </summary>
        public static string ToString2(this EndPoint endPoint)
        {
            if (endPoint == null)
                return "";
            var ip = endPoint as IPEndPoint;
            if (ip == null)
                return endPoint.ToString();
            var address = ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address;
            return (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString()) + ":" + ip.Port;
        }
    }
}
