using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The GSM gateways (/Gateways.html): a new gateway gets its ID, vendor, location and web UI user/password
    /// here, then its details page opens.
    /// </summary>
    class GatewaysPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "GSM gateways";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);

            s.Append("<span style='background:#DDD; padding:3px'>");
            s.Append("<b>Add new item: </b>&emsp;&emsp;");
            s.AppendFormat("{0}: <s3EditText value='MainViewModel/Gateways/NewGateway/GatewayId' applyWithCommand='true' width='100px'/>", CommonHtml.IdName);
            s.Append(" vendor: <s3DropDown value='MainViewModel/Gateways/NewGateway/Vendor' values='MainViewModel/Gateways/NewGateway/Vendors' applyWithCommand='true' />");
            s.Append(" <a href='/GatewayLocations.html'>location</a>: <s3DropDown value='MainViewModel/Gateways/NewGateway/LocationId' values='MainViewModel/GatewayLocations/GatewayLocationIds' applyWithCommand='true' />");
            s.Append(" web UI user: <s3EditText value='MainViewModel/Gateways/NewGateway/WebUiAuthUser' applyWithCommand='true' width='80px'/>");
            s.Append(" password: <s3EditText value='MainViewModel/Gateways/NewGateway/WebUiAuthPassword' applyWithCommand='true' width='80px'/>");
            s.Append(" direct web UI URL: <s3EditText value='MainViewModel/Gateways/NewGateway/DirectWebUiUrl' applyWithCommand='true' width='150px'/>");
            s.Append(" <s3Button command='MainViewModel/Gateways/AddNewGateway' text='Add' refreshPage='true' />");
            s.Append("</span><hr/>");

            s.Append("<s3RefreshButton /> <s3Table data='MainViewModel/Gateways/Gateways' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
