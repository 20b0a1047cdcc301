using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The CDR listing (/CDR.html): the web user's CDR filters and the calls that
    /// WebUserCommonFields.AsyncCdrDisplay_BeginLoading loads from the CSV CDR in the background.
    /// </summary>
    internal class CdrPage
    {
        static public void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            const string path = "MainViewModel/Cdr/WebUserCommonFields/";
            var page = new StringBuilder("<h1>CDR</h1>" + (WebThreadContext.ReadAccessToWebPage("/CDRColumns.html") ? "<a href='/CDRColumns.html'>columns...</a>" : "") + "<div style='background:#DDD; padding:3px'><table>");
            foreach (var filter in new[] { "MinDisplayedDestroyedDateTime", "MaxDisplayedDestroyedDateTime", "FilterCallerId", "FilterCalledId", "FilterCallerIdPrefixes",
                "FilterCalledIdPrefixes", "FilterCallerIp", "FilterOriginatorId", "FilterTerminatorId", "FilterDialerCampaignId", "FilterStatusCodes", "MaxDisplayedCallsCount" })
                page.AppendFormat("<tr><td>{0}</td><td><s3EditText value='{1}{0}' refreshPage='true' /></td></tr>", filter, path);
            page.Append("</table></div><br/>");
            page.Append(WebThreadContext.WebUserCommonFields.AsyncCdrDisplay_StatusS3ml);
            page.AppendFormat("<s3Table data='{0}AsyncCdrDisplay_Calls' />", path);
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(page.ToString()), "CDR");
        }
    }
}
