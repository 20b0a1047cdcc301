using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    class OriginatorDetailsPage
    {
        /// <summary>
        /// Settings of the originator named by originatorId (an originator user gets its own); an unknown id
        /// goes back to the list.
        /// </summary>
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            string originatorId = WebThreadContext.CurrentOriginator != null ? WebThreadContext.CurrentOriginator.OriginatorId
                : HttpUtility.ParseQueryString(requestUri.Query)["originatorId"];
            if (WebThreadContext.CurrentOriginator == null && !MainViewModel.Instance.Originators.Originators.Any(x => x.OriginatorId == originatorId))
            {
                WebThreadContext.CurrentResponse.Redirect("/Originators.html");
                return;
            }
            string path = WebThreadContext.CurrentOriginator != null ? "MainViewModel/CurrentOriginator" : "MainViewModel/Originators/Originators/" + SecurityElement.Escape(originatorId);

            StringBuilder s = new StringBuilder();
            s.Append("<s3RefreshButton /> | <a href='/Originators.html'>go back to all originators</a><br/>");
            string pageTitle = "Originator " + HttpUtility.HtmlEncode(originatorId);
            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            s.AppendFormat("<table>" +
                "<tr><td>ID</td><td><s3EditText value='{0}/OriginatorId' /></td></tr>" +
                "<tr><td>Enabled</td><td><s3CheckBox value='{0}/Enabled' /></td></tr>" +
                "<tr><td>Auth. IP address(es)<s3SstLink id='gui_originators_authip' showTooltip='true'/></td><td><s3EditText value='{0}/AuthIpAddresses' /></td></tr>" +
                "<tr><td>Tech. prefix</td><td><s3EditText value='{0}/TechPrefix' /></td></tr>" +
                "<tr><td>Auth. by SIP user and password</td><td><s3CheckBox value='{0}/AuthorizeByUserAndPassword' /> <a href='/OriginatorAuthUsers.html?originatorId={1}'>SIP auth. users...</a></td></tr>" +
                "<tr><td>Auth. caller IDs</td><td><s3EditText value='{0}/AuthCallerIds' /></td></tr>" +
                "<tr><td>Auth. called ID / PIN code</td><td><s3EditText value='{0}/AuthCalledId' width='100px' /> <s3EditText value='{0}/AuthPIN' width='60px' /></td></tr>" +
                "<tr><td>Max channels</td><td><s3EditText value='{0}/MaxChannelsCount' width='60px' /> current: <s3Text value='{0}/CurrentChannelsCount' /></td></tr>" +
                "<tr><td>Parent originator</td><td><s3DropDown value='{0}/ParentOriginatorId' values='MainViewModel/Originators/OriginatorIdsForParent' /></td></tr>" +
                "<tr><td>Routing group<s3SstLink id='gui_originators_routinggroup' showTooltip='true'/></td><td><s3DropDown value='{0}/RoutingGroupId' values='MainViewModel/RoutingGroups/RoutingGroupIds' /> <a href='/RoutingGroupDetails.html?originatorId={1}'>details...</a></td></tr>" +
                "<tr><td>Service plan</td><td><s3DropDown value='{0}/ServicePlanId' values='MainViewModel/ServicePlans/ServicePlanIds' /> <a href='/ServicePlanDetails.html?originatorId={1}'>details...</a></td></tr>" +
                "<tr><td>CLD prefixes to remove</td><td><s3EditText value='{0}/CalledIdPrefixesToRemoveFirst' /></td></tr>" +
                "<tr><td>Custom CLI<s3SstLink id='gui_originators_customcli' showTooltip='true'/> / CLD</td><td><s3EditText value='{0}/CustomCallerId' width='100px' /> <s3EditText value='{0}/CustomCalledId' width='100px' /></td></tr>" +
                "<tr><td>Balance ({2})<s3SstLink id='gui_originators_balance' showTooltip='true'/></td><td><s3Text value='{0}/BalanceForWebUI' /> <a href='/Invoices.html?originator={1}'>invoices</a></td></tr>" +
                "<tr><td>Max credit ({2})</td><td><s3EditText value='{0}/MaxCredit' width='60px' /></td></tr>" +
                "<tr><td>Record RX / TX / mixed streams<s3SstLink id='gui_originators_record_rx' showTooltip='true'/></td><td><s3CheckBox value='{0}/RecordCallsRX' /> <s3CheckBox value='{0}/RecordCallsTX' /> <s3CheckBox value='{0}/RecordCallsMixed' /></td></tr>" +
                "<tr><td>Customer name / address / email</td><td><s3EditText value='{0}/CustomerName' width='100px' /> <s3EditText value='{0}/Address' width='150px' /> <s3EditText value='{0}/Email' width='100px' /></td></tr>" +
                "<tr><td>Web UI user / password</td><td><s3EditText value='{0}/WebUiUserId' width='100px' /> <s3EditText value='{0}/WebUiPassword' width='100px' /></td></tr>" +
                "</table>", path, HttpUtility.UrlEncode(originatorId), WebThreadContext.BaseCurrency);

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
