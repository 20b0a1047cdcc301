/*
 * Builds diagnostic strings for error emails: the caller's IP address with links to four public
 * IP-location lookups and an admin page, and the current request URL. Both properties return an
 * empty string outside an HTTP request.
 */
using System.Web;

namespace SeldaLix.VoipStatus
{
    public static class Misc
    {
        /// <summary>
        /// The address is inserted as given, without URL encoding.
        /// </summary>
        public static string GetIpLocationLink1(string ipAddress)
        {
            return string.Format("http://www.infosniper.net/index.php?ip_address={0}", ipAddress);
        }

        public static string GetIpLocationLink2(string ipAddress)
        {
            return string.Format("http://www.ipaddresslocation.org/ip-address-locator.php?lookup={0}", ipAddress);
        }

        public static string GetIpLocationLink3(string ipAddress)
        {
            return string.Format("http://www.ip2location.com/{0}", ipAddress);
        }

        public static string GetIpLocationLink4(string ipAddress)
        {
            return string.Format("http://whatismyipaddress.com/ip/{0}", ipAddress);
        }

        public static string IpLocationsString
        {
            get
            {
                if (HttpContext.Current == null)
                {
                    return string.Empty;
                }
                if (HttpContext.Current.Request == null)
                {
                    return string.Empty;
                }
                // REMOTE_ADDR is the address of the direct peer, so behind a proxy it is the
                // proxy's address.
                string s = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                // Produces a single line, "address: link1 link2 link3 link4 webA: admin link", for
                // the email body.
                return s + ": " + GetIpLocationLink1(s) + " " + GetIpLocationLink2(s) + " " + GetIpLocationLink3(s) + " " + GetIpLocationLink4(s) +
                    " webA: http://vendor.example/Admin/PageVisits.aspx?ipAddress=" + s;

            }
        }

        public static string RequestUrl
        {
            get
            {
                if (HttpContext.Current == null)
                {
                    return string.Empty;
                }
                if (HttpContext.Current.Request == null)
                {
                    return string.Empty;
                }
                return HttpContext.Current.Request.Url.ToString();
            }
        }

    }
}
