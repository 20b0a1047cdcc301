using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    class DialerCampaignsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "Dialer campaigns";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);

            s.Append("<span style='background:#DDD; padding:3px'>");
            s.Append("<b>Add new item: </b>&emsp;&emsp;");
            s.AppendFormat("{0}: <s3EditText value='MainViewModel/DialerCampaigns/NewDialerCampaign/DialerCampaignId' applyWithCommand='true' width='100px'/>", CommonHtml.IdName);
            s.Append(" <a href='/Terminators.html'>terminator</a>: <s3DropDown value='MainViewModel/DialerCampaigns/NewDialerCampaign/TerminatorId' values='MainViewModel/Terminators/TerminatorIds' applyWithCommand='true' />");
            s.Append(" max CPS: <s3EditText value='MainViewModel/DialerCampaigns/NewDialerCampaign/MaxCallsPerSecond' applyWithCommand='true' width='50px'/>");
            s.Append(" max channels: <s3EditText value='MainViewModel/DialerCampaigns/NewDialerCampaign/MaxChannelsCount' applyWithCommand='true' width='50px'/>");
            s.Append(" <s3Button command='MainViewModel/DialerCampaigns/AddNewDialerCampaign' text='Add' refreshPage='true' />");
            s.Append("</span><hr/>");

            s.Append("<s3RefreshButton /> <s3Table data='MainViewModel/DialerCampaigns/DialerCampaigns' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
