using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    class GatewayDetailsPage
    {
        /// <summary>
        /// Settings of the gateway named by gatewayId, the remote control ID it connects with and its connection;
        /// an unknown id goes back to the list.
        /// </summary>
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            string gatewayId = HttpUtility.ParseQueryString(requestUri.Query)["gatewayId"];
            var gateway = MainViewModel.Instance.Gateways.Gateways.FirstOrDefault(x => x.GatewayId == gatewayId);
            if (gateway == null)
            {
                WebThreadContext.CurrentResponse.Redirect("/Gateways.html");
                return;
            }

            StringBuilder s = new StringBuilder();
            s.Append("<s3RefreshButton /> | <a href='/Gateways.html'>go back to all gateways</a><br/>");
            string pageTitle = "Gateway " + HttpUtility.HtmlEncode(gatewayId);
            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            var channel = gateway.GoipHttpChannel;
            s.AppendFormat("<table>" +
                "<tr><td>Vendor</td><td><s3DropDown value='{0}/Vendor' values='{0}/Vendors' /></td></tr>" +
                "<tr><td>Location</td><td><s3DropDown value='{0}/LocationId' values='MainViewModel/GatewayLocations/GatewayLocationIds' /> <a href='/GatewayLocations.html'>configure locations</a></td></tr>" +
                "<tr><td>Web UI user / password</td><td><s3EditText value='{0}/WebUiAuthUser' width='100px' /> <s3EditText value='{0}/WebUiAuthPassword' width='100px' /></td></tr>" +
                "<tr><td>Direct web UI URL</td><td><s3EditText value='{0}/DirectWebUiUrl' width='200px' /></td></tr>" +
                "<tr><td>Channels</td><td><s3EditText value='{0}/ChannelsCount' width='50px' /></td></tr>" +
                "<tr><td>SIP user prefix / password of the channels' registrations</td><td><s3EditText value='{0}/SipAuthUserPrefix' width='100px' /> <s3Text value='{0}/SipAuthPasswordForRegisters' /></td></tr>" +
                "<tr><td>Remote control server ID</td><td><s3Text value='{0}/RcsId' /></td><td><i>set it as the gateway's remote control ID</i></td></tr>" +
                "<tr><td>Remote control connection</td><td>{1}</td></tr>" +
                "</table>", "MainViewModel/Gateways/Gateways/" + SecurityElement.Escape(gatewayId),
                channel == null ? "not connected" : string.Format("connected from {0}, web UI through port {1}", HttpUtility.HtmlEncode(channel.GatewayIpAddress), channel.LocalHttpPort));

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
