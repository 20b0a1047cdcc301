using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    class OriginatorsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "Originators";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);

            s.Append("<span style='background:#DDD; padding:3px'>");
            s.Append("<b>Add new item: </b>&emsp;&emsp;");
            s.AppendFormat("{0}: <s3EditText value='MainViewModel/Originators/NewOriginator/OriginatorId' applyWithCommand='true' width='100px'/>", CommonHtml.IdName);
            s.Append(" auth. IP address(es)<s3SstLink id='gui_originators_authip' showTooltip='true'/>: <s3EditText value='MainViewModel/Originators/NewOriginator/AuthIpAddresses' applyWithCommand='true' width='120px'/>");
            s.Append(" max channels: <s3EditText value='MainViewModel/Originators/NewOriginator/MaxChannelsCount' applyWithCommand='true' width='50px'/>");
            s.Append(" <a href='/RoutingGroups.html'>routing group</a><s3SstLink id='gui_originators_routinggroup' showTooltip='true'/>: <s3DropDown value='MainViewModel/Originators/NewOriginator/RoutingGroupId' values='MainViewModel/RoutingGroups/RoutingGroupIds' applyWithCommand='true' />");
            s.Append(" <a href='/ServicePlans.html'>service plan</a>: <s3DropDown value='MainViewModel/Originators/NewOriginator/ServicePlanId' values='MainViewModel/ServicePlans/ServicePlanIds' applyWithCommand='true' />");
            s.Append(" or parent originator: <s3DropDown value='MainViewModel/Originators/NewOriginator/ParentOriginatorId' values='MainViewModel/Originators/OriginatorIdsForParent' applyWithCommand='true' />");
            s.Append(" <s3Button command='MainViewModel/Originators/AddNewOriginator' text='Add' refreshPage='true' />");
            s.Append("</span><hr/>");

            s.Append("<s3RefreshButton /> <s3Table data='MainViewModel/Originators/Originators' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
