/*
 * Renders the firewall settings page in four blocks: web firewall settings, a table of potential
 * web attacks, SIP firewall settings, and a table of potential SIP attacks. Every setting is a
 * client-side binding into MainViewModel/Firewall, and each attack table has its own refresh
 * button.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Linq;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class FirewallManagementPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpRequest req)
        {
            StringBuilder s = new StringBuilder();
            string pageTitle = $"Firewall management";
            s.AppendFormat("<h1>{0}</h1>", pageTitle);

            s.Append("<h3>Web firewall settings</h3>");
            // The allowed-masks fields are multi-line, one mask per line as in the example. The
            // row also shows req.RemoteEndPoint.Address, the address this request arrived from.
            s.Append("<table>" +
                "<tr><td>Enable web UI firewall</td><td><s3CheckBox value='MainViewModel/Firewall/FirewallWebIsEnabled' /></td></tr>" +
                "<tr><td>Allowed IPs (masks)</td><td><s3EditText value='MainViewModel/Firewall/AllowedWebIpMasksStr' width='150px' height='40px' singleLine='false'/></td><td>example: <i>1.3.5.7" + "<br/>" + "2.4.6.8</i><br>" + string.Format("Your IP is {0}</td>", req.RemoteEndPoint.Address) + "</tr>" +
                "<tr><td>Bad password requests counter reset timeout</td><td><s3EditText value='MainViewModel/Firewall/BadPasswordWebRequestsCountResetTimeoutH' /> hours</td></tr>" +
                "<tr><td>Max. number of bad password requests to block attack</td><td><s3EditText value='MainViewModel/Firewall/MaxNumberOfBadPasswordRequestsToBlockWebAttack' /></td></tr>" +
                "</table>");

            s.Append($"<h3>Potential web attacks</h3><s3RefreshButton /><br/><s3table data='MainViewModel/Firewall/WebAttacksForWebUI' />");

            // The SIP block has its own enable switch and allowed masks, plus a switch for
            // requests that match no rule. It also sets separate thresholds for 401 responses, 403
            // responses and erroneous requests.
            s.Append("<h3>SIP firewall settings</h3><table>" +
                "<tr><td>Enable SIP firewall</td><td><s3CheckBox value='MainViewModel/Firewall/FirewallSipIsEnabled' /></td></tr>" +
                "<tr><td>Allowed IPs (masks)</td><td><s3EditText value='MainViewModel/Firewall/AllowedSipIpMasksStr' width='150px' height='40px' singleLine='false'/></td><td>example: <i>1.3.5.7<br/>2.4.6.8<br/>[originatorIps]</i></td></tr>" +
                "<tr><td>Allow unknown SIP requests (with no rules)</td><td><s3CheckBox value='MainViewModel/Firewall/AllowSipRequestsByDefault' /></td></tr>" +
                "<tr><td>Potential SIP attack inactivity timeout</td><td><s3EditText value='MainViewModel/Firewall/PotentialSipAttackInactivityTimeoutH' /> hours</td></tr>" +
                "<tr><td>Max. number of 401 responses to block attack</td><td><s3EditText value='MainViewModel/Firewall/MaxNumberOf401ResponsesToBlockSipAttack' /></td></tr>" +
                "<tr><td>Max. number of 403 responses to block attack</td><td><s3EditText value='MainViewModel/Firewall/MaxNumberOf403ResponsesToBlockSipAttack' /></td></tr>" +
                "<tr><td>Max. number of erroneous requests to block attack</td><td><s3EditText value='MainViewModel/Firewall/MaxNumberOfErroneousRequestsToBlockSipAttack' /></td></tr>" +
                "</table>");

            // The run of line breaks leaves empty space below the last table.
            s.Append($"<h3>Potential SIP attacks</h3><s3RefreshButton /><br/><s3table data='MainViewModel/Firewall/SipAttacksForWebUI' /><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/><br/>");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
	}
}
