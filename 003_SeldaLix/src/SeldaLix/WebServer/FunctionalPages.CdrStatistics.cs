/*
 * Builds the CDR statistics page as one string of s3 placeholder tags bound to paths under
 * MainViewModel/CdrStatistics, then renders the placeholders and writes the result as a content
 * page. The string is built in a fixed order: a filter table, the calculation controls with the
 * statistics output, and the CSV export section. Two parts depend on WebThreadContext: the extra
 * filter rows and the CSV format dropdown appear only when neither an originator nor a supplier is
 * set. Nearly every control carries refreshPage='true', so changing a filter or pressing a button
 * reloads this page.
 */
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    partial class CdrStatisticsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, System.Uri requestUri)
        {
            StringBuilder t = new StringBuilder();

            // Holds optional rows for the filter table. It stays empty when an originator or
            // supplier is set, and is spliced in between the Time row and the CLD prefix row
            // below.
            string exludeTenantsHtmlTag = "";
            if (WebThreadContext.CurrentOriginator == null && WebThreadContext.CurrentSupplier == null) // visible only for supplier & admin
            {
                // The tenant-exclusion row needs both an admin user and multitenancy. It is
                // assigned with = first so that the originator, terminator and dialer campaign
                // rows are appended after it. Example: an admin without multitenancy gets only
                // those three rows.
                if (WebThreadContext.CurrentUserIsAdmin && WebThreadContext.EnableMultitenancy)
                    exludeTenantsHtmlTag = "<tr>" +
                    "   <td>Exclude tenants</td>" +
                    "   <td><s3EditText "
                        + " value='MainViewModel/CdrStatistics/FilterExcludeTenantIds'"
                        + " refreshPage='true' />"
                        + "</td>" +
                    "</tr>";

                // Each dropdown pairs a path for the selected value with a path for its list of
                // choices, and reloads the page after a choice.
                exludeTenantsHtmlTag +=
                    "<tr>" +
                    "   <td>Originator</td>" +
                    "   <td><s3DropDown "
                        + " value='MainViewModel/CdrStatistics/OriginatorId'"
                        + " values='MainViewModel/Originators/OriginatorIds'"
                        + " refreshPage='true' />"
                        + "</td>" +
                    "</tr>" +
                    "<tr>" +
                    "   <td>Terminator</td>" +
                    "   <td><s3DropDown "
                        + " value='MainViewModel/CdrStatistics/TerminatorId'"
                        + " values='MainViewModel/Terminators/TerminatorIds'"
                        + " refreshPage='true' />"
                        + "</td>" +
                    "</tr>" +
                    "<tr>" +
                    "   <td>Dialer campaign</td>" +
                    "   <td><s3DropDown "
                        + " value='MainViewModel/CdrStatistics/DialerCampaignId'"
                        + " values='MainViewModel/DialerCampaigns/DialerCampaignIds'"
                        + " refreshPage='true' />"
                        + "</td>" +
                    "</tr>";
            }


            // Opens the filter table with the Time row. That row has two date-time editors for the
            // minimum and maximum created time, and buttons that call the SetPeriod commands to
            // set or shift the range by a day, a week or a month. The CLD and CLI editors take
            // semicolon-separated prefix lists, as their hint cells say. The table is closed and
            // followed by a rule within this same call.
            t.Append("<b>Filters</b>"
                + "<table class='asvTable'>"
                + "<tr>"+
                "   <td style='width:120px' valign='top'>Time</td>"+
                "   <td>from "
                     + "<s3EditDateTime"
                     + " value='MainViewModel/CdrStatistics/MinCreatedDateTime'"
                     + " width='100px'"
                     + " refreshPage='true' />    to "
                     + "<s3EditDateTime"
                     + " value='MainViewModel/CdrStatistics/MaxCreatedDateTime'"
                     + " width='100px'"
                     + " refreshPage='true' />" +
                    " <br/>"+
                "   <s3Button text='today'"
                + " command='MainViewModel/CdrStatistics/SetPeriodToday' refreshPage='true' />" +
                "   <s3Button text='-1 day'"
                + " command='MainViewModel/CdrStatistics/SetPeriodPreviousDay' refreshPage='true' />" +
                "   <s3Button text='+1 day'"
                + " command='MainViewModel/CdrStatistics/SetPeriodNextDay' refreshPage='true' /> | " +
                "   <s3Button text='this week'"
                + " command='MainViewModel/CdrStatistics/SetPeriodThisWeek' refreshPage='true' />" +
                "   <s3Button text='-1 week'"
                + " tooltip='go to previous week'"
                + " command='MainViewModel/CdrStatistics/SetPeriodPreviousWeek' refreshPage='true' />" +
                "   <s3Button text='+1 week'"
                + " tooltip='go to next week'"
                + " command='MainViewModel/CdrStatistics/SetPeriodNextWeek' refreshPage='true' /> | " +
                "   <s3Button text='this month'" 
                + " command='MainViewModel/CdrStatistics/SetPeriodThisMonth' refreshPage='true' />" +
                "</td>" +
                "</tr>"+
                exludeTenantsHtmlTag +
               "<tr>"+
                "   <td>CLD prefix(es)</td>"+
                "   <td><s3EditText "
                     + " value='MainViewModel/CdrStatistics/CldPrefixes'"
                     + " refreshPage='true' />"
                     + "</td>" +
                "   <td>semicolon-separated list. ignores leading '+'</td>"+
                "</tr>"+
               "<tr>"+
                "   <td>CLI prefix(es)</td>"+
                "   <td><s3EditText"
                     +" value='MainViewModel/CdrStatistics/CliPrefixes'"
                    + ""
                    + " refreshPage='true' />"
                    + "</td>"+
                "   <td>semicolon-separated list. ignores leading '+'</td>"+
                "</tr>" +
                "</table><hr/>");

            // The same title feeds both the h2 heading and the page title passed to
            // WriteContentPage.
            string pageTitle = "CDR statistics";
            // The literal markup is the format string, with {0} as the title, so any brace added
            // to it must be doubled. The start and cancel buttons call commands on the view model,
            // and the s3Html tag shows the StatisticsHtml value.
            t.AppendFormat("<h2>{0}</h2>"
                + "<s3Button command='MainViewModel/CdrStatistics/StartCalculateStatistics' text='start calculation' refreshPage='true' /> | "
                + "<s3Button command='MainViewModel/CdrStatistics/CancelCalculateStatistics' text='cancel' refreshPage='true' /> | "
                + "<s3RefreshButton /><br/>"
                + "<s3Html value='MainViewModel/CdrStatistics/StatisticsHtml' />"
                + "<hr />",
                pageTitle);

            // Empty unless neither a supplier nor an originator is set. In that case it holds the
            // CSV format dropdown and its trailing separator.
            string saveCsvModeHtml = "";
            if (WebThreadContext.CurrentSupplier == null && WebThreadContext.CurrentOriginator == null) // visible only for supplier & admin
                saveCsvModeHtml = "format: <s3DropDown" +
                " value='MainViewModel/CdrStatistics/SaveCdrAsCsvMode'"
                + " values='MainViewModel/CdrStatistics/SaveCdrAsCsvModes'"
                + " refreshPage='true' />"+
                " | ";

            // AppendFormat gets no arguments here but still parses the string, so a brace in this
            // markup or in saveCsvModeHtml would throw FormatException. The checkbox limits the
            // export to connected calls, and progress is shown through SaveCdrAsCsvStatusHtml.
            t.AppendFormat("<h4>Export CDR as CSV file</h4>"
                + "<s3CheckBox value='MainViewModel/CdrStatistics/SaveCdrAsCsv_OnlyConnectedCalls' refreshPage='true' /> only connected calls | "
                + saveCsvModeHtml
                + "<s3Button command='MainViewModel/CdrStatistics/StartSaveCdrAsCsv' text='start export' refreshPage='true' /> | "
                + "<s3Button command='MainViewModel/CdrStatistics/CancelSaveCdrAsCsv' text='cancel' refreshPage='true' /> | "
                + "<s3RefreshButton /><br/>"
                + "<s3Html value='MainViewModel/CdrStatistics/SaveCdrAsCsvStatusHtml' /><br/><br/><br/>");

            // Placeholders are rendered once, over the whole string, just before it is written.
            webServerCore.WriteContentPage(writer, 
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }

}
