/*
 * Shows one dynamic blacklist, chosen by the id query parameter matched against
 * WebuiTableGlobalId, and redirects to the list of blacklists when no item matches. The page
 * offers the group count, refresh, a CSV download, a clear command with confirmation, and a table
 * of the list's groups.
 */
using SeldaLix.SIP.Filtering;
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class DynamicBlacklistDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, System.Uri requestUri)
        {
            // A missing id matches no item and so redirects.
            string id = HttpUtility.ParseQueryString(requestUri.Query)["id"];

            #region Validate ID
            DynamicBlacklist db = MainViewModel.Instance.DynamicBlacklists.Items.FirstOrDefault(x => x.WebuiTableGlobalId == id);
            if (db == null)
            {
                WebThreadContext.CurrentResponse.Redirect("/DynamicBlackLists.html");
                return; // ! ! ! redirected
            }
            #endregion Validate ID

            StringBuilder s = new StringBuilder();
            // The id is HTML-encoded for the title, which is placed as {0} in the heading.
            string pageTitle = "Dynamic blacklist " + HttpUtility.HtmlEncode(id) + " details";

            // {1} and the interpolated parts both use the URL-encoded id. UrlEncode encodes
            // braces, so inserting it by interpolation cannot add stray placeholders to the format
            // string.
            s.AppendFormat("<h1>{0}</h1><a href='/DynamicBlackLists.html'>back to all dynamic blacklists</a><br/>numbers count in list: " +
                "<s3Text value='MainViewModel/DynamicBlacklists/Items/{1}/GroupsCount'/> | " + $"<s3RefreshButton /> | <s3DownloadButton text='download' fileName=\"{HttpUtility.UrlEncode(id)}.csv\" source='MainViewModel/DynamicBlacklists/Items/{HttpUtility.UrlEncode(id)}/AsCsv' />"
                + " <s3Button text='clear' command='MainViewModel/DynamicBlacklists/Items/{1}/ClearForWebUI' refreshPage='true' confirmation='Do you really want to clear dynamic blacklist?'/> " +
                $"<br/>"

                
                , pageTitle, HttpUtility.UrlEncode(id));

            // An interpolated string with no placeholders left, passed to AppendFormat.
            s.AppendFormat($"<s3table data='MainViewModel/DynamicBlacklists/Items/{HttpUtility.UrlEncode(id)}/Groups' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }

	}
}
