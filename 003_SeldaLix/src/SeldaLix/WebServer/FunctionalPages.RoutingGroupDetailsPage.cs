/*
 * Shows one routing group's items and settings, chosen by the routingGroupId query value, or
 * redirects there when an originatorId is given instead. The id is HTML-encoded for the visible
 * title. Wherever it sits inside a binding path attribute, it is escaped with
 * SecurityElement.Escape. The page has a bar for adding an item (terminator plus destination set),
 * the negative margin, routing policy and hunt stop code settings, and the items table.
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
    partial class RoutingGroupDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpResponse response)
        {
            // originatorId is checked first and wins over routingGroupId when both are present.
            string routingGroup_originatorId = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["originatorId"];
            if (!string.IsNullOrEmpty(routingGroup_originatorId))
            {
                // Looks up the originator's routing group in the view model and URL-encodes it for
                // the query. With no match, FirstOrDefault gives null and the redirect ends with
                // an empty routingGroupId.
                string redirectTo = "/RoutingGroupDetails.html?routingGroupId=" + HttpUtility.UrlEncode(
                    SIP.MvvmLevel.MainViewModel.Instance.Originators.Originators
                        .Where(x => x.OriginatorId == routingGroup_originatorId)
                        .Select(x => x.RoutingGroupId)
                        .FirstOrDefault());
                // Returns right after the redirect, so no page body is written for this request.
                response.Redirect(redirectTo);
                return;
            }

            // Null when the query has no routingGroupId.
            string routingGroupId = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["routingGroupId"];

            StringBuilder t = new StringBuilder();
            t.Append(@"<a href='/RoutingGroups.html'>go back to all routing groups</a><br/>");

            // HtmlEncode keeps characters such as < or & in the id from becoming markup in the
            // heading. The same encoded string is also the page title.
            string pageTitle = string.Format("Routing group {0} items", WebUtility.HtmlEncode(routingGroupId));
            t.AppendFormat("<h1>{0}</h1>", pageTitle);
            t.Append(@"<s3SstText id='gui_routinggroups' />");
            t.Append("<br/><br/>");

            t.Append("<div style='background:#DDD; padding:3px'>");
            t.AppendFormat("<b>Add new item: </b>");
            t.Append("&emsp;&emsp;");

            // SecurityElement.Escape turns <, >, &, " and ' into entities, so the id cannot close
            // the single-quoted value attribute early. The chosen terminator and destination set
            // are held under NewItem and added by the Add command below.
            t.AppendFormat(" <a href='/Terminators.html' title='Manage terminators'>Terminator</a><s3SstLink id='gui_routinggroupitem_terminator' showTooltip='true'/>: <s3DropDown"
                + " value='MainViewModel/RoutingGroups/RoutingGroups/{0}/NewItem/TerminatorId'"
                + " values='MainViewModel/Terminators/TerminatorIds'"
                + " applyWithCommand='true' /> ", SecurityElement.Escape(routingGroupId));

            t.AppendFormat(" <a href='/DestinationSets.html' title='Manage destination sets'>Destination set</a><s3SstLink id='gui_routinggroupitem_destset' showTooltip='true'/>: <s3DropDown"
                + " value='MainViewModel/RoutingGroups/RoutingGroups/{0}/NewItem/PricelistId'"
                + " values='MainViewModel/Pricelists/DestinationSetIds_AndNoBilling'"
                + " applyWithCommand='true' /> ", SecurityElement.Escape(routingGroupId));

            t.AppendFormat(" <s3Button"
                + " command='MainViewModel/RoutingGroups/RoutingGroups/{0}/AddNewItem'"
                + " text='Add'"
                + " refreshPage='true' />", SecurityElement.Escape(routingGroupId));
            t.Append("</div>");

            t.AppendFormat("<s3CheckBox value='MainViewModel/RoutingGroups/RoutingGroups/{0}/AllowNegativeMargin' />"+
                            " allow negative margin<s3SstLink id='gui_routinggroup_allownegativemargin' showTooltip='true'/> | ", SecurityElement.Escape(routingGroupId));

            // {0} appears three times, and each use receives the same escaped id.
            t.AppendFormat("routing policy<s3SstLink id='gui_routinggroup_policy' showTooltip='true'/>: <s3DropDown value='MainViewModel/RoutingGroups/RoutingGroups/{0}/RoutingPolicy' values='MainViewModel/RoutingGroups/RoutingGroups/{0}/RoutingPolicies' />"+
                " | hunt stop SIP codes: <s3EditText value='MainViewModel/RoutingGroups/RoutingGroups/{0}/HuntStopSipCodes' />" +
                            "<br/><br/>", SecurityElement.Escape(routingGroupId));

            // Items table for this routing group, bound through the same escaped id.
            t.AppendFormat("<b>routing group items:</b>"+
                "<s3table data='MainViewModel/RoutingGroups/RoutingGroups/{0}/Items' />", SecurityElement.Escape(routingGroupId));

            webServerCore.WriteContentPage(writer, 
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()), 
                pageTitle);
        }
    }
}
