using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    class TerminatorDetailsPage
    {
        /// <summary>
        /// Settings and test calls of the terminator named by terminatorId; an unknown id goes back to the list.
        /// </summary>
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            string terminatorId = HttpUtility.ParseQueryString(requestUri.Query)["terminatorId"];
            if (!MainViewModel.Instance.Terminators.Terminators.Any(x => x.TerminatorId == terminatorId))
            {
                WebThreadContext.CurrentResponse.Redirect("/Terminators.html");
                return;
            }

            StringBuilder s = new StringBuilder();
            s.Append("<s3RefreshButton /> | <a href='/Terminators.html'>go back to all terminators</a><br/>");
            string pageTitle = "Terminator " + HttpUtility.HtmlEncode(terminatorId);
            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            s.AppendFormat("<table>" +
                "<tr><td>Enabled</td><td><s3CheckBox value='{0}/Enabled' /></td></tr>" +
                "<tr><td>Supplier</td><td><s3DropDown value='{0}/SupplierId' values='MainViewModel/Suppliers/SupplierIds' /> <a href='/Suppliers.html'>configure suppliers</a></td></tr>" +
                (SeldaLix.ProductInfo.EnableVoipMarketplaceFeatures ? "<tr><td>Route type</td><td><s3DropDown value='{0}/RouteType' values='{0}/RouteTypes' /></td></tr>" : "") +
                "<tr><td>Destination IP address : port</td><td><s3EditText value='{0}/IpAddress' width='120px' /> : <s3EditText value='{0}/Port' width='50px' /> <s3DropDown value='{0}/Transport' values='{0}/Transports' /></td></tr>" +
                "<tr><td>Dynamic IP address (registers here)</td><td><s3CheckBox value='{0}/IpAddressIsDynamic' /> SIP user / password: <s3EditText value='{0}/AuthUser' width='80px' /> <s3EditText value='{0}/AuthPassword' width='80px' /></td></tr>" +
                "<tr><td>Proxy IP address : port</td><td><s3EditText value='{0}/ProxyIpAddress' width='120px' /> : <s3EditText value='{0}/ProxyPort' width='50px' /></td></tr>" +
                "<tr><td>Max channels<s3SstLink id='gui_terminators_maxchannels' showTooltip='true'/></td><td><s3EditText value='{0}/MaxChannelsCount' width='60px' /> current: <s3Text value='{0}/CurrentChannelsCount' /></td></tr>" +
                "<tr><td>Min. time between calls, s</td><td><s3EditText value='{0}/MinTimeBetweenCallsS' width='60px' /></td></tr>" +
                "<tr><td>18x / 2xx timeout, s</td><td><s3EditText value='{0}/_18xTimeoutS' width='60px' /> <s3EditText value='{0}/_2xxTimeoutS' width='60px' /></td></tr>" +
                "<tr><td>Max connected time, min</td><td><s3EditText value='{0}/MaxConnectedTimeM' width='60px' /></td></tr>" +
                "<tr><td>CLD prefixes to remove / prefix to add</td><td><s3EditText value='{0}/CalledIdPrefixesToRemove' width='100px' /> <s3EditText value='{0}/CalledIdPrefixToAdd' width='100px' /></td></tr>" +
                "<tr><td>Custom CLI / CLD</td><td><s3EditText value='{0}/CustomCallerId' width='100px' /> <s3EditText value='{0}/CustomCalledId' width='100px' /></td></tr>" +
                "<tr><td>Desired / forced codec</td><td><s3DropDown value='{0}/DesiredCodecStr' values='{0}/CodecsStr' /> <s3DropDown value='{0}/ForcedCodecStr' values='{0}/CodecsStr' /> transcoding: <s3CheckBox value='{0}/EnableTranscoding' /></td></tr>" +
                "<tr><td>RTP proxy mode</td><td><s3DropDown value='{0}/RtpProxyMode' values='{0}/RtpProxyModes' /></td></tr>" +
                "<tr><td>Retries on 503 / 3xx redirection</td><td><s3EditText value='{0}/NumberOfTimesToRetryOn503' width='40px' /> <s3CheckBox value='{0}/Enable3xxRedirection' /></td></tr>" +
                "<tr><td>Record RX / TX / mixed streams</td><td><s3CheckBox value='{0}/RecordCallsRX' /> <s3CheckBox value='{0}/RecordCallsTX' /> <s3CheckBox value='{0}/RecordCallsMixed' /></td></tr>" +
                "</table><hr/><b>Test calls</b><table>" +
                "<tr><td>CLI / CLDs</td><td><s3EditText value='{0}/CallerIdForTestCall' width='100px' /> <s3EditText value='{0}/CalledIdsForTestCall' width='150px' /></td></tr>" +
                "<tr><td>Max duration, s / channels</td><td><s3EditText value='{0}/MaxDurationOfTestCall' width='50px' /> <s3EditText value='{0}/NumberOfChannelsForTestCalls' width='50px' /> <s3Button command='{0}/MakeTestCalls' text='make test calls' refreshPage='true' /></td></tr>" +
                "<tr><td>Result</td><td><s3Text value='{0}/TestCallResult' /></td></tr>" +
                "</table>", "MainViewModel/Terminators/Terminators/" + SecurityElement.Escape(terminatorId));

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
