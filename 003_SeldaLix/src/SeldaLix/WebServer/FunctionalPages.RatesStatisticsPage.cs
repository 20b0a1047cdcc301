/*
 * Builds the rates statistics page: a heading and description, a filter bar, a field for how many
 * best rates to show, and a table bound to the rates. The filter bar has applies-to, routing
 * group, prefix and max rate controls. All bindings sit under
 * MainViewModel/CurrentTenant/RatesStatistics except the list of routing groups. Each control
 * reloads the page on change. The markup is rendered through RenderHtmlPlaceholders and written as
 * a content page.
 */
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    static partial class RatesStatisticsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder t = new StringBuilder();

            string pageTitle = "Rates statistics";
            t.AppendFormat("<h1>{0}</h1>"
                + "General view of destination sets and tariffs, used to highlight destinations with best prices for LCR routing",
                    pageTitle);
            // The routing group choices come from MainViewModel/RoutingGroups, not from the
            // tenant's statistics object.
            t.Append("<div style='background-color: #EEE; padding: 3px;'><b>Filter</b> applies to: <s3DropDown value='MainViewModel/CurrentTenant/RatesStatistics/AppliesTo' values='MainViewModel/CurrentTenant/RatesStatistics/AppliesToValues' refreshPage='true' />" +
                      "&emsp;routing group: <s3DropDown value='MainViewModel/CurrentTenant/RatesStatistics/RoutingGroupId' values='MainViewModel/RoutingGroups/RoutingGroupIds' refreshPage='true' />" +
                      "&emsp;prefix: <s3EditText value='MainViewModel/CurrentTenant/RatesStatistics/Prefix' width='50px' refreshPage='true' />"+
                      "&emsp;max rate: <s3EditText value='MainViewModel/CurrentTenant/RatesStatistics/MaxRate' width='50px' refreshPage='true' />"+
                      "</div>");
            t.Append("<div style='background-color: #EEE; padding: 3px;'><b>Display</b> max <s3EditText value='MainViewModel/CurrentTenant/RatesStatistics/NumberOfItemsToDisplay' width='50px' refreshPage='true' /> best rates</div>");
            // No format arguments are given, so a brace here would still be parsed.
            t.AppendFormat("<s3Table data='MainViewModel/CurrentTenant/RatesStatistics/Rates' />");

            webServerCore.WriteContentPage(writer,
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }
}
