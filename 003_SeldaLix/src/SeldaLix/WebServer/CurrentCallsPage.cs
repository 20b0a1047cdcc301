using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The calls in progress (/CurrentCalls.html) of the web user, newest first, in the CDR columns; a row's
    /// button disconnects its call.
    /// </summary>
    class CurrentCallsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "Current calls";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            s.Append("Max. displayed calls count: <s3EditText value='MainViewModel/MaxDisplayedCurrentCallsForWebUI' width='60px' refreshPage='true' /> <s3RefreshButton />");
            s.Append("<s3Table data='MainViewModel/DisplayedCurrentCallsForWebUI' displayRecordsCount='true' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
