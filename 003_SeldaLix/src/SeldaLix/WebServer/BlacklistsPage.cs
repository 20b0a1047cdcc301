/*
 * Builds the fixed dynamic-blacklists page: explanatory text, refresh, clear and CSV download
 * controls, and a table bound to MainViewModel/Blacklists/Items. The s3 tags are rendered to HTML
 * before the page is written.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace SeldaLix.WebServer
{
    #region BlacklistsPage class
    internal class BlacklistsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder temp = new StringBuilder();

            // The clear button runs BeginClear and then reloads the page, and the download button
            // saves the output of SaveAsCsv as blacklist.csv.
            temp.Append("<h1>Dynamic blacklists</h1>" +
                "<div>The dynamic blacklists are used to reject calls to the same number in a short period of time. The word 'dynamic' means that it is continuously updated with new numbers, old numbers are removed in a specified period of time. " +
                "The dynamic blacklist <b>works in this way</b>: if there are more than N attempts of dialing to the same number in previous X minutes, new calls to this number are rejected (default behaviour). " +
                "The system may contain multiple blacklists.</div>" +  
                "<s3RefreshButton /> | <s3Button command='MainViewModel/Blacklists/BeginClear' text='clear' refreshPage='true' /> | <s3DownloadButton source='MainViewModel/Blacklists/SaveAsCsv' text='download as CSV' fileName='blacklist.csv' />"
                );
            
            // With no format arguments this behaves like Append, but any literal brace added to
            // this string would have to be doubled.
            temp.AppendFormat("<s3table data='MainViewModel/Blacklists/Items' />");
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(temp.ToString()));
        }
    }
    #endregion
}
