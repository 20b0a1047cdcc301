using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The status page (/Status.html): the originators, terminators and dialer campaigns in their status rows
    /// (channels, ASR, ACD; "R" resets the recent statistics) and the current calls with rates and margin.
    /// </summary>
    class StatusPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "Status";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            s.Append("<s3RefreshButton /><br/>");

            foreach (var list in new[] { new[] { "Originators", "Originators" }, new[] { "Terminators", "Terminators" }, new[] { "DialerCampaigns", "Dialer campaigns" } })
            {
                s.AppendFormat("<h3>{1} <s3Button command='MainViewModel/{0}/ResetCdrStatisticsForStatus' text='reset all' refreshPage='true' /></h3>", list[0], list[1]);
                s.AppendFormat("<s3Table data='MainViewModel/{0}/{0}ForStatus' />", list[0]);
            }

            s.Append("<h3>Current calls <a href='/CurrentCalls.html'>details...</a></h3>");
            s.Append("<s3Table data='MainViewModel/DisplayedCurrentCallsForStatusWebUI' displayRecordsCount='true' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
