using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    class TerminatorsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "Terminators";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);

            s.Append("<span style='background:#DDD; padding:3px'>");
            s.Append("<b>Add new item: </b>&emsp;&emsp;");
            s.AppendFormat("{0}: <s3EditText value='MainViewModel/Terminators/NewTerminator/TerminatorId' applyWithCommand='true' width='100px'/>", CommonHtml.IdName);
            s.Append(" destination IP address: <s3EditText value='MainViewModel/Terminators/NewTerminator/IpAddress' applyWithCommand='true' width='120px'/>");
            s.Append(" max channels<s3SstLink id='gui_terminators_maxchannels' showTooltip='true'/>: <s3EditText value='MainViewModel/Terminators/NewTerminator/MaxChannelsCount' applyWithCommand='true' width='50px'/>");
            s.Append(" <s3Button command='MainViewModel/Terminators/AddNewTerminator' text='Add' refreshPage='true' />");
            s.Append("</span><hr/>");

            s.Append("<s3RefreshButton /> <s3Table data='MainViewModel/Terminators/Terminators' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
