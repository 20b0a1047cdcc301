/*
 * Renders the dynamic blacklists page: a heading with a refresh button and a table bound to the
 * blacklist items.
 */
using System.Text;
using System.IO;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    class DynamicBlacklistsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string heading = "Dynamic blacklists";
            sb.AppendFormat("<h1>{0}</h1><s3RefreshButton />", heading);

            // dynamic blacklist items
            sb.AppendFormat("<s3table data='MainViewModel/DynamicBlacklists/Items' />");

            var page = sb.ToString();
            // Both s3 tags are processed here, before the page and heading go to WriteContentPage.
            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);

            webServerCore.WriteContentPage(writer, page, heading);
        }
    }
}
