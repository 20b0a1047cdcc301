/*
 * Shows the settings of one service plan, picked by the servicePlanId query value, or redirects to
 * it when an originatorId is given. The id is HTML-encoded for the title, escaped with
 * SecurityElement.Escape inside binding paths, and URL-encoded for the tariff details link. The
 * details table shows the id, a tariff dropdown, and checkboxes for free calls between originators
 * and four IVR prompts.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    partial class ServicePlanDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpResponse response)
        {
            // originatorId takes precedence. When it is present, the page body is never built.
            string servicePlan_originatorId = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["originatorId"];
            if (!string.IsNullOrEmpty(servicePlan_originatorId))
            {
                // Finds the originator's service plan. If none matches, FirstOrDefault gives null
                // and the redirect carries an empty servicePlanId.
                string redirectTo = "/ServicePlanDetails.html?servicePlanId=" + HttpUtility.UrlEncode(
                    SIP.MvvmLevel.MainViewModel.Instance.Originators.Originators
                        .Where(x => x.OriginatorId == servicePlan_originatorId)
                        .Select(x => x.ServicePlanId).FirstOrDefault());
                
                // Returns after the redirect so nothing else is written.
                response.Redirect(redirectTo);
                return;
            }

            string servicePlanId = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["servicePlanId"];

            StringBuilder t = new StringBuilder();
            t.Append(@"<a href='/ServicePlans.html'>go back to all service plans</a><br/>");

            // HtmlEncode keeps the id from becoming markup in the heading, and the encoded title
            // is reused as the page title.
            string pageTitle = string.Format("Details of service plan {0}", WebUtility.HtmlEncode(servicePlanId));
            t.AppendFormat("<h1>{0}</h1>", pageTitle);
            // {0} is the escaped id for the value paths, and {1} is the URL-encoded id for the
            // link query, since each context needs its own encoding. Example: the id a&b becomes
            // a&amp;b in the paths and a%26b in the link.
            t.AppendFormat("<table>" +
                "<tr><td>Service plan ID</td><td><s3text"
                + " value='MainViewModel/ServicePlans/ServicePlans/{0}/ServicePlanId' /></td></tr>" +
                "<tr><td>Tariff<s3SstLink id='gui_serviceplans_tariff' showTooltip='true'/></td><td><s3DropDown" +
                " value='MainViewModel/ServicePlans/ServicePlans/{0}/PricelistId'" +
                " values='MainViewModel/Pricelists/TariffIds' />" +
                " <a href='/TariffDetails.html?servicePlanId={1}'>details...</a>" +
                "</td></tr>" +

                "<tr><td colspan='2'><s3CheckBox" 
                 + " value='MainViewModel/ServicePlans/ServicePlans/{0}/EnableFreeCallsBetweenOriginators' />" 
                + " enable free calls between originators<s3SstLink id='gui_originators_enablefreecalls' showTooltip='true'/></td></tr>"+

                "<tr><td colspan='2'><s3CheckBox" +
                 " value='MainViewModel/ServicePlans/ServicePlans/{0}/PlayBalanceIVR' />" +
                " play current balance IVR<s3SstLink id='gui_serviceplans_balance_ivr' showTooltip='true'/></td></tr>" +

                "<tr><td colspan='2'><s3CheckBox" +
                 " value='MainViewModel/ServicePlans/ServicePlans/{0}/PlayOutOfBalanceIVR' />" +
                " play out of balance IVR<s3SstLink id='gui_serviceplans_outofbalance_ivr' showTooltip='true'/></td></tr>" +

                "<tr><td colspan='2'><s3CheckBox" +
                 " value='MainViewModel/ServicePlans/ServicePlans/{0}/PlayRemainingTimeIVR' />" +
                " play remaining time IVR<s3SstLink id='gui_serviceplans_remainingtime_ivr' showTooltip='true'/></td></tr>" +

                "<tr><td colspan='2'><s3CheckBox" +
                 " value='MainViewModel/ServicePlans/ServicePlans/{0}/PlayBusyIVR' />" +
                " play busy IVR<s3SstLink id='gui_serviceplans_busy_ivr' showTooltip='true'/></td></tr>" +

                "</table>",
                SecurityElement.Escape(servicePlanId),
                HttpUtility.UrlEncode(servicePlanId)
                );



            webServerCore.WriteContentPage(writer,
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }
}
