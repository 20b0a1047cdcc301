/*
 * Renders the rates page for one pricelist, either a tariff or a destination set, as markup whose
 * s3 tags bind by path to MainViewModel properties and commands. If the thread context has a
 * current originator, the page instead shows a test-call panel and the rates of that originator's
 * service plan pricelist. A request with servicePlanId is redirected to the matching tariff page.
 * A request without id is sent back to the list page. Every rendered page goes through
 * RenderHtmlPlaceholders and then WriteContentPage with its title.
 */
using System;
using System.Text;
using System.Net;
using System.Linq;
using System.Security;
using WebServerLib;
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;
using System.Web;
using System.IO;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// Has a single entry point and keeps no state of its own; the request, originator and base
    /// currency come from WebThreadContext.
    /// </summary>
    class PricelistDetailsPage
    {
        /// <summary>
        /// tariffsOrDestinationSetsPage picks the binding collection (true gives Tariffs, false
        /// gives DestinationSets) as well as the back link, title and label wording; response is
        /// used only by the redirect branches.
        /// </summary>
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, IHttpResponse response, bool tariffsOrDestinationSetsPage)
        {
            // A current originator takes precedence over the query string, so id and servicePlanId
            // are not read in this branch.
            if(WebThreadContext.CurrentOriginator != null)
            {
                StringBuilder content = new StringBuilder();

                // The {0} slot puts the rates table after the test-call panel;
                // TestCalls_CreateBurst runs only after the confirmation prompt, and
                // TestCalls_Result is shown beside the button once the page refreshes.
                content.AppendFormat("<div style='background-color: #EEE'><b>Test calls</b><br/>" +
                    "from CLI: <s3EditText value='MainViewModel/CurrentOriginator/TestCalls_CLI' applyWithCommand='true' width='100px' /><br/>" +
                    "to list of numbers (one number per line):<br/><s3EditText value='MainViewModel/CurrentOriginator/TestCalls_CLDs' applyWithCommand='true' width='150px' height='60px' singleLine='false' />" +
                    "&emsp;&emsp;" +
                    "<table><tr><td>Record RX streams<s3SstLink id='gui_originators_record_rx' showTooltip='true'/></td><td><s3CheckBox value='MainViewModel/CurrentOriginator/RecordCallsRX' /></td></tr>" +
                    "<tr><td>Record TX streams<s3SstLink id='gui_originators_record_tx' showTooltip='true'/></td><td><s3CheckBox value='MainViewModel/CurrentOriginator/RecordCallsTX' /></td></tr>" +
                    "<tr><td>Record mixed streams<s3SstLink id='gui_originators_record_mixed' showTooltip='true'/></td><td><s3CheckBox value='MainViewModel/CurrentOriginator/RecordCallsMixed' /></td></tr></table>" +
                    "<br/>max duration (sec): <s3EditText value='MainViewModel/CurrentOriginator/TestCalls_MaxDurationS' applyWithCommand='true' width='20px' /> " +
                    "number of channels: <s3EditText value='MainViewModel/CurrentOriginator/TestCalls_NumberOfChannels' applyWithCommand='true' width='20px' />" +
                    "<br/> <s3Button command='MainViewModel/CurrentOriginator/TestCalls_CreateBurst' text='Make test calls' confirmation='Do you really want to create the test calls?' refreshPage='true' />" +
                    "<s3Text value='MainViewModel/CurrentOriginator/TestCalls_Result' />" +
                    "</div>" +
                    "{0}", 
                    "<s3table data='MainViewModel/CurrentOriginator/ServicePlan/Pricelist/RatesForWebUi' />");
                // The title here is always "Rates", whereas the detail branch names the pricelist.
                webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(content.ToString(), null), "Rates", "");
            }
            else
            {
                // servicePlanId is checked before id, and its redirect always goes to the tariff
                // details page, whatever tariffsOrDestinationSetsPage says.
                string pricelistId_ = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["servicePlanId"];
                if(!string.IsNullOrEmpty(pricelistId_))
                {
                    // The first plan whose ServicePlanId matches exactly wins; when none matches,
                    // FirstOrDefault leaves pl null.
                    string pl = MainViewModel.Instance.ServicePlans.ServicePlans.Where(x => x.ServicePlanId == pricelistId_).Select(x => x.PricelistId).FirstOrDefault();
                    // UrlEncode stops characters such as & or # in the pricelist id from breaking
                    // the query string.
                    response.Redirect("/TariffDetails.html?id=" + HttpUtility.UrlEncode(pl));
                }
                else
                {
                    string pricelistId = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["id"];
                    // A missing or empty id leaves nothing to show, so the user is sent back to
                    // the matching list page.
                    if (string.IsNullOrEmpty(pricelistId) && WebThreadContext.CurrentOriginator == null)
                        response.Redirect(tariffsOrDestinationSetsPage ? "/Tariffs.html" : "/DestinationSets.html");
                    else
                    {
                        StringBuilder content = new StringBuilder();
                        if (tariffsOrDestinationSetsPage)
                            content.Append("<a href='/Tariffs.html'>go back to all tariffs</a><br/>");
                        else
                            content.Append("<a href='/DestinationSets.html'>go back to all destination sets</a><br/>");

                        // The id is HTML-encoded before it goes into the title, which is used for
                        // both the h1 and the page title.
                        string title = tariffsOrDestinationSetsPage ? string.Format("Tariff {0} rates", WebUtility.HtmlEncode(pricelistId)) :
                            string.Format("Destination set {0} routes", WebUtility.HtmlEncode(pricelistId));
                        content.AppendFormat("<h1>{0}<s3SstLink id='db_entities_tarfiff_rates_routes' /></h1>", title);

                        content.Append("<div style='background:#DDD; padding:3px; margin-top:2px'>");
                        content.AppendFormat("<b>Add new {0}: </b>", tariffsOrDestinationSetsPage ? "rate" : "route");
                        content.Append("&emsp;&emsp;");
                        // In this format {0} is the escaped pricelist id, {1} the collection name
                        // and {2} the base currency. For tariff gold, the prefix box binds to
                        // MainViewModel/Pricelists/Tariffs/gold/NewRate/Prefix, and the AddNewRate
                        // button below shares the same path prefix.
                        content.AppendFormat("Prefix<s3SstLink id='gui_rates_prefix' showTooltip='true'/>: <s3EditText  value='MainViewModel/Pricelists/{1}/{0}/NewRate/Prefix' applyWithCommand='true' width='70px'/> " +
                            "Description<s3SstLink id='gui_rates_description' showTooltip='true'/>: <s3EditText  value='MainViewModel/Pricelists/{1}/{0}/NewRate/Description' applyWithCommand='true' width='150px'/> " +
                            "Rate ({2}/min)<s3SstLink id='gui_rates_rate' showTooltip='true'/>: <s3EditText  value='MainViewModel/Pricelists/{1}/{0}/NewRate/RatePerMinute' applyWithCommand='true' width='70px'/>",
                            SecurityElement.Escape(pricelistId),
                            tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets",
                            WebThreadContext.BaseCurrency);
                        content.AppendFormat(" <s3Button command='MainViewModel/Pricelists/{1}/{0}/AddNewRate' text='Add' refreshPage='true' />",
                            SecurityElement.Escape(pricelistId),
                            tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets");
                        content.Append("</div>");

                        // The prefix and rate columns choose from UploadRatesCsvFile_Prefixes,
                        // while the description, enable, period and effective-from columns choose
                        // from UploadRatesCsvFile_OptionalPrefixes. The skip-headers and
                        // overwrite-period checkboxes sit on the same pricelist path as the
                        // upload.
                        content.AppendFormat("<div style='background:#DDD; padding:3px; margin-top:2px'>" +
                            "<b>Import from CSV file</b> <s3UploadButton path='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile' text='upload' refreshPage='true' />" +
                            "<s3CheckBox value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_SkipHeaders' /> skip headers row | " +
                            "column indexes: " +
                            "&emsp;prefix: <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_PrefixColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_Prefixes' /> " +
                            "&emsp;rate: <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_RateColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_Prefixes' /> " +
                            "&emsp;description: <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_DescriptionColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_OptionalPrefixes' /> " +
                            "&emsp;enable: <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_EnabledColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_OptionalPrefixes' /><br/>" +
                            "period 1 (min. time, conn. unit): <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_Period1ColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_OptionalPrefixes' /> " +
                            "&emsp;period N (interval, bill unit): <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_PeriodNColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_OptionalPrefixes' />" +
                            "&emsp;<s3CheckBox value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_OverwritePeriodX' /> overwrite period fields" +
                            "&emsp;effective from (YYMMDD): <s3DropDown value='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_EffectiveFromColumnIndex' values='MainViewModel/Pricelists/{1}/{0}/UploadRatesCsvFile_OptionalPrefixes' />" +
                            "</div>",
                            WebUtility.HtmlEncode(pricelistId),
                            tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets");

                        // The display count and filters use refreshPage rather than
                        // applyWithCommand, so the table reloads as they change. The UI text says
                        // Modify adds the absolute amount (labelled with the base currency via
                        // {2}) and the percentage to rates that match the same prefix and
                        // description filters.
                        content.AppendFormat("<div style='background:#DDD; padding:3px; margin-top:2px'>" +
                            "<b>Display</b> <s3EditText value='MainViewModel/Pricelists/{1}/{0}/RatesForWebUi_DisplayCount' refreshPage='true' width='30px' /> items " +
                            "starting with prefix <s3EditText value='MainViewModel/Pricelists/{1}/{0}/RatesForWebUi_FilterPrefix' refreshPage='true' width='30px' /> " +
                            "and description <s3EditText value='MainViewModel/Pricelists/{1}/{0}/RatesForWebUi_FilterDescription' refreshPage='true' width='80px' />" +
                            "<br/><b>Modify rates</b> which start with the specified prefix and description:" +
                            "&emsp;add <s3EditText value='MainViewModel/Pricelists/{1}/{0}/ModifyFilteredRates_AddAbsolute' width='50px' applyWithCommand='true' />{2} and <s3EditText value='MainViewModel/Pricelists/{1}/{0}/ModifyFilteredRates_AddPercents' width='50px' applyWithCommand='true' />% " +
                            "<s3Button text='Modify' command='MainViewModel/Pricelists/{1}/{0}/ModifyFilteredRates' refreshPage='true' />" +
                            "</div>",
                            WebUtility.HtmlEncode(pricelistId),
                            tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets",
                            WebThreadContext.BaseCurrency);

                        // Delete all asks for confirmation first. The export file is named after
                        // the id, so pricelist gold downloads as gold_rates.csv, with its contents
                        // taken from RatesCsvData.
                        content.AppendFormat("<div style='background:#DDD; padding:3px; margin-top:2px'>" +
                                    "<s3Button text='Delete all' command='MainViewModel/Pricelists/{1}/{0}/DeleteAllRates' refreshPage='true' " +
                                    " confirmation='Do you really want to delete all rates?' /> | " +
                                    "<s3DownloadButton text='Export all to CSV file' fileName=\"{0}_rates.csv\" source='MainViewModel/Pricelists/{1}/{0}/RatesCsvData' /> " +
                                    " </div>", SecurityElement.Escape(pricelistId), tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets");

                        // The table binds to RatesForWebUi, the same property whose display count
                        // and filters are set in the panel above.
                        content.AppendFormat("<s3Table data='MainViewModel/Pricelists/{1}/{0}/RatesForWebUi' />",
                                SecurityElement.Escape(pricelistId),
                                tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets");

                        // The assembled markup goes through RenderHtmlPlaceholders before it is
                        // written out under the title built above.
                        webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(content.ToString(), null), title, "");
                    }
                }
            }
        }
    }
}
