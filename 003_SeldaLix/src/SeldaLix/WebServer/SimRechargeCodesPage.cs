using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The recharge USSD codes of the tenant (/SimRechargeCodes.html): a SIM whose balance falls below its
    /// operator's threshold (recharging method RC) takes the oldest unused code of its operator.
    /// </summary>
    class SimRechargeCodesPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "SIM recharge codes";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);

            s.Append("<span style='background:#DDD; padding:3px'>");
            s.Append("<b>Add new item: </b>&emsp;&emsp;");
            s.Append(" <a href='/SimOperators.html'>operator</a>: <s3DropDown value='MainViewModel/CurrentTenant/SimRechargeCodes/NewSimRechargeCodeToAdd/OperatorId' values='MainViewModel/SimOperators/SimOperatorIds' applyWithCommand='true' />");
            s.Append(" USSD code: <s3EditText value='MainViewModel/CurrentTenant/SimRechargeCodes/NewSimRechargeCodeToAdd/Code' applyWithCommand='true' width='150px'/>");
            s.Append(" <s3Button command='MainViewModel/CurrentTenant/SimRechargeCodes/AddNewSimRechargeCode' text='Add' refreshPage='true' />");
            s.Append("</span><hr/>");

            s.Append("<s3RefreshButton /> <s3Table data='MainViewModel/CurrentTenant/SimRechargeCodes/SimRechargeCodes' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
