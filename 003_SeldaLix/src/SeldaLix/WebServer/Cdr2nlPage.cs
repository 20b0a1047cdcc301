/*
 * Builds the CDR analyser page as HTML in which each setting is an s3 element bound to a
 * MainViewModel/CDR2NL path. The page covers the imported CDR set choice, the time and call-leg
 * filters, the grouping parameters, the thresholds applied after grouping, start and cancel
 * commands, CSV export and the result table. A single static method assembles the markup, filling
 * one format string with the title and a block of optional filter rows. It then hands the text to
 * ClientSideBindingProcedures.RenderHtmlPlaceholders and writes the result through the shared
 * WebServer.
 */
using System;
using System.Text;
using System.IO;

namespace SeldaLix.WebServer
{ 

    /// <summary>
    /// Stateless page class: nothing is stored between requests, and each call rebuilds the whole
    /// page from the current WebThreadContext.
    /// </summary>
    internal class Cdr2nlPage
    {

        /// <summary>
        /// Writes one complete page to writer through webServerCore.WriteContentPage. requestUri is
        /// accepted but not read here, so the page looks the same for any query string. The only
        /// per-request differences come from the originator, supplier, admin and multitenancy flags
        /// read from WebThreadContext.
        /// </summary>
        static public void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            StringBuilder page = new StringBuilder();




            // Starts empty so that the {1} slot in the format string becomes nothing when the rows
            // below are not added. When the current context has an originator or a supplier set,
            // the filter table shows only the Time row.
            String multiTenancyHtml = "";
            if (WebThreadContext.CurrentOriginator == null && WebThreadContext.CurrentSupplier == null)
            {
                // The Tenant ID dropdown needs two things: the user must be an admin and
                // multitenancy must be enabled. Its row is placed first, and the other rows are
                // appended after it with +=.
                if (WebThreadContext.CurrentUserIsAdmin && WebThreadContext.EnableMultitenancy)
                {
                    multiTenancyHtml = "<tr><td>Tenant ID</td><td><s3DropDown  value='MainViewModel/CDR2NL/FilterTenantId' values='MainViewModel/Tenants/TenantIdsToFilterCallsWithEmptyItem' refreshPage='true' /></td></tr>";
                }
                // These five rows (direction, originator, terminator, CLD and CLI prefixes) appear
                // whenever the outer condition holds, whatever the admin or multitenancy flags
                // are. For example, a non-admin with no originator or supplier gets these five
                // rows but no tenant row.
                multiTenancyHtml += "<tr><td>Direction (call leg)</td><td><s3DropDown  value='MainViewModel/CDR2NL/FilterDirection' values='MainViewModel/CDR2NL/FilterDirections' refreshPage='true' /></td></tr>";
                multiTenancyHtml += "<tr><td>Originator</td><td><s3DropDown  value='MainViewModel/CDR2NL/FilterOriginatorId' values='MainViewModel/Originators/OriginatorIds' refreshPage='true' /></td></tr>";
                multiTenancyHtml += "<tr><td>Terminator</td><td><s3DropDown  value='MainViewModel/CDR2NL/FilterTerminatorId' values='MainViewModel/Terminators/TerminatorIds' refreshPage='true' /></td></tr>";
                multiTenancyHtml += "<tr><td>CLD prefix(es)</td><td><s3EditText value='MainViewModel/CDR2NL/FilterCldPrefixes' refreshPage='true' /></td><td>semicolon-separated list. ignores leading '+'</td></tr>";
                multiTenancyHtml += "<tr><td>CLI prefix(es)</td><td><s3EditText value='MainViewModel/CDR2NL/FilterCliPrefixes' refreshPage='true' /></td><td>semicolon-separated list. ignores leading '+'</td></tr>";

            }

            String title = "CDR analyser";
            // The only placeholders are {0} for the title and {1} for the filter rows built above.
            // Every other brace-free literal is copied as-is, so adding a '{' or '}' to this text
            // would need doubling to keep AppendFormat from throwing FormatException.
            page.AppendFormat("<h2>{0}<s3SstLink id='gui_cdr2nl' showTooltip='true'/></h2><s3SstText id='gui_cdr2nl' /><br/><br/><div>Imported CDR files set: <s3DropDown value='MainViewModel/CDR2NL/ImportedCdrSetId' values='MainViewModel/ImportedCdrSets/ImportedCdrSetIds' />&emsp;<i>empty if you process CDRs of this softswitch</i></div><b>Filters</b><table class='asvTable'><tr><td style='width:120px' valign='top'>Time</td><td>from <s3EditDateTime value='MainViewModel/CDR2NL/FilterMinDestroyedDateTime' width='100px' refreshPage='true' />  to <s3EditDateTime value='MainViewModel/CDR2NL/FilterMaxDestroyedDateTime' width='100px' refreshPage='true' /></tr>{1}</table><hr/><b>Grouping parameters</b><p>Specify what defines a 'group': same A number, same B number, both A+B, etc</p><table class='asvTable'><tr><td>CLD (B) suffix length</td><td><s3EditText value='MainViewModel/CDR2NL/GroupingParametersCldSuffixLength' width='40px' refreshPage='true' /><td><i>is used when tech. prefix in CDR is unknown, and you need to group by suffix. set to 0 to remove the grouping by B. set to empty to group by whole B number (any length)</i></td> </tr><tr><td>CLI (A) suffix length</td><td><s3EditText value='MainViewModel/CDR2NL/GroupingParametersCliSuffixLength' width='40px' refreshPage='true' />  <td><i>set to 0 to remove the grouping by A. set to empty to group by whole A number (any length)</i></td> </tr><tr><td>CLD (B) prefix length</td><td><s3EditText value='MainViewModel/CDR2NL/GroupingParametersCldPrefixLength' width='40px' refreshPage='true' /><td><i></i></td> </tr><tr><td>CLI (A) prefix length</td><td><s3EditText value='MainViewModel/CDR2NL/GroupingParametersCliPrefixLength' width='40px' refreshPage='true' />  <td><i>set to 0 to remove the grouping by A. set to empty to group by whole A number (any length)</i></td> </tr></table><b>Filters after grouping</b><table class='asvTable'><tr><td>Min. number of calls (attempts) in one group</td><td><s3EditText value='MainViewModel/CDR2NL/Cdra2parameters_R_NumberOfCallsLowerThreshold' width='50px' refreshPage='true' /> </tr><tr><td>Min. ACD</td><td><s3EditText value='MainViewModel/CDR2NL/Cdra2parameters_R_AcdLowerThresholdS' width='50px' refreshPage='true' /><td>seconds <i>optional</i></td></tr><tr><td>Max. ACD</td><td><s3EditText value='MainViewModel/CDR2NL/Cdra2parameters_R_AcdUpperThresholdS' width='50px' refreshPage='true' /><td>seconds <i>optional</i></td></tr><tr><td>Min. ASR</td><td><s3EditText value='MainViewModel/CDR2NL/Cdra2parameters_R_AsrLowerThresholdPercents' width='50px' refreshPage='true' /><td>% <i>optional</i></td></tr><tr><td>Max. ASR</td><td><s3EditText value='MainViewModel/CDR2NL/Cdra2parameters_R_AsrUpperThresholdPercents' width='50px' refreshPage='true' /><td>% <i>optional</i></td></tr></table>Display first <s3EditText value='MainViewModel/CDR2NL/DisplayMaxResultsCount' width='70px' refreshPage='true' /> results<hr/><s3Button command='MainViewModel/CDR2NL/Start' text='start' refreshPage='true' /> | <s3Button command='MainViewModel/CDR2NL/Cancel' text='cancel' refreshPage='true' /> | <s3RefreshButton /><br/><s3Html value='MainViewModel/CDR2NL/StatusHtml' /><hr/><div style='background-color: #EEE'><b>Export number list for further filtering</b>&emsp;<s3DropDown value='MainViewModel/CDR2NL/SaveAsCsv_Mode' values='MainViewModel/CDR2NL/SaveAsCsv_Modes' /> <s3DownloadButton text='download as CSV' fileName='numbers.csv' source='MainViewModel/CDR2NL/SaveAsCsv' /></div><s3Table data='MainViewModel/CDR2NL/Results' />", title, multiTenancyHtml);





            // The title goes to WriteContentPage separately from the body; the body also carries
            // it inside the h2 through {0}.
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(page.ToString()), title);
        }
    }
}
