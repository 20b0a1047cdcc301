/*
 * Renders the editable detail page for one dialer campaign, chosen by the "id" query parameter.
 * Every control is an s3 element bound to the path
 * MainViewModel/DialerCampaigns/DialerCampaigns/{id}/..., so edits act on that campaign. The
 * method first looks the campaign up in MainViewModel.Instance. If there is no match it redirects
 * to the campaign list, and nothing is written. If there is a match it builds a script-dependent
 * block of rows from CallxmlScriptType, NumberSource_cli and NumberSource_cld, then inserts that
 * block into one large format string. That string holds the state, channel limits, CDR statistics,
 * auto-pause thresholds, minute counters, schedule and script selector. The assembled markup is
 * passed through ClientSideBindingProcedures.RenderHtmlPlaceholders and written by
 * WebServer.WriteContentPage.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Web;
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;
using System.Security;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// Stateless: each request reads the current campaign object again and rebuilds all markup.
    /// </summary>
    internal class DialerCampaignDetailsPage
    {
        /// <summary>
        /// The rows shown depend on the campaign's state at the time of the request. The script
        /// type and number-source dropdowns carry refreshPage='true', so changing one of them
        /// reloads the page and shows a different set of rows.
        /// </summary>
        static public void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            // The value is null when the query has no "id" key. String.Format then renders it as
            // empty, giving the title "Details of dialer campaign ''", and the lookup below
            // compares against null.
            String dialerCampaignId = HttpUtility.ParseQueryString(requestUri.Query)["id"];


            StringBuilder page = new StringBuilder();

            // The back link and heading are appended before the campaign is looked up. On the
            // redirect path they are simply dropped, because page is never written.
            page.Append("<a href='/DialerCampaigns.html'>go back to all dialer campaigns</a><br/>");
            String title = String.Format("Details of dialer campaign '{0}'", dialerCampaignId);
            // SecurityElement.Escape turns XML special characters into entities. For example, id
            // a<b gives the heading Details of dialer campaign &apos;a&lt;b&apos;. The raw title,
            // not the escaped one, is what later goes to WriteContentPage.
            page.AppendFormat("<h1>{0}</h1>Changes are applied immediately<br/><br/>",
                SecurityElement.Escape(title));


            String dropdownsHtml = "";
            // The first campaign whose DialerCampaignId equals the query value, compared with
            // ordinal string equality. dc is read directly in several places below (script type,
            // number sources, Enabled, TenantId, CdrStatisticsForStatus), so every later step
            // depends on it being non-null.
            var dc = MainViewModel.Instance.DialerCampaigns.DialerCampaigns.FirstOrDefault(x => x.DialerCampaignId == dialerCampaignId);

            // An unknown or missing id redirects to /DialerCampaigns.html. The return is needed:
            // without it, the next statement reads dc.CallxmlScriptType and throws
            // NullReferenceException.
            if (dc == null)
            {
                WebThreadContext.CurrentResponse.Redirect("/DialerCampaigns.html");
                return;
            }

            // A "custom" script type shows only a multi-line CallXML editor. The terminator,
            // number-source, audio and timing rows in the else branch are all left out for it.
            if (dc.CallxmlScriptType == "custom")
            {
                dropdownsHtml = String.Format(
                    "<tr><td>CallXML script</td><td colspan='2'><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallxmlScriptType_custom_xml' singleLine='false' width='500px' height='300px' /></td></tr>",
                SecurityElement.Escape(dialerCampaignId));
            }
            else
            {
                // {0} is the escaped campaign id used inside binding paths. {1} is the escaped
                // TerminatorId used in the details link. For id dc1 with terminator t7, the rows
                // bind to .../DialerCampaigns/dc1/TerminatorId and link to
                // /TerminatorDetails.html?terminatorId=t7. This link shows the terminator stored
                // when the page was built, not a later dropdown change until the page is reloaded.
                dropdownsHtml = String.Format(
                "<tr><td>Terminator</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/TerminatorId' values='MainViewModel/Terminators/TerminatorIds' /> <a href='/TerminatorDetails.html?terminatorId={1}'>details...</a></td></tr>" +
                  "<tr><td>Numbers source for CLI</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberSource_cli' values='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberSources' refreshPage='true' /></td></tr>",
                SecurityElement.Escape(dialerCampaignId),
                SecurityElement.Escape(dc.TerminatorId));

                // A null source is treated the same as "number list", so a campaign with no CLI
                // source yet still shows the list picker. A value other than null, "number list"
                // or "pattern" adds no CLI-specific row.
                if (dc.NumberSource_cli == null || dc.NumberSource_cli == "number list")
                {
                    dropdownsHtml +=
                         String.Format("<tr><td>Number list for CLI</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberListId_cli' values='MainViewModel/NumberListsManager/ListIds' /> <a href='/NumberListDetails.html?dialerCampaignId_NumberListId_cli={0}'>details...</a> | <s3CheckBox value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberList_cli_RepeatInfinitely' /> repeat infinitely | change CLI every <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberList_cli_SingleRowRepeatCount' width='50px' /> call(s) </td></tr>",
                         SecurityElement.Escape(dialerCampaignId));
                }
                else if (dc.NumberSource_cli == "pattern")
                {
                    dropdownsHtml +=
                        String.Format("<tr><td>Pattern(s) for CLI</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/Pattern_cli' width='150px' height='40px' singleLine='false' /></td><td><i>example 1: 1541???????<br/>example 2: 1541???????;[newline]1542???????<br/>example 3: 70:1541???????;[newline]20:1542???????;[newline]10:1542???????</i></td></tr>",
                        SecurityElement.Escape(dialerCampaignId));
                }

                // The CLD source dropdown uses the same NumberSources values list as the CLI one,
                // and both reload the page when changed.
                dropdownsHtml +=
                 String.Format("<tr><td>Numbers source for CLD</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberSource_cld' values='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberSources' refreshPage='true' /></td></tr>",
                 SecurityElement.Escape(dialerCampaignId));

                // This follows the CLI logic: null or "number list" shows the list picker, and
                // "pattern" shows the pattern editor. Unlike the CLI list row, the CLD list row
                // has no change-every-N-calls field.
                if (dc.NumberSource_cld == null || dc.NumberSource_cld == "number list")
                {
                    dropdownsHtml +=
                        String.Format("<tr><td>Number list for CLD</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberListId_cld' values='MainViewModel/NumberListsManager/ListIds' /> <a href='/NumberListDetails.html?dialerCampaignId_NumberListId_cld={0}'>details...</a> | <s3CheckBox value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/NumberList_cld_RepeatInfinitely' /> repeat infinitely</td></tr>",
                        SecurityElement.Escape(dialerCampaignId));
                }
                else if (dc.NumberSource_cld == null || dc.NumberSource_cld == "pattern")
                {
                    dropdownsHtml +=
                       String.Format("<tr><td>Pattern(s) for CLD</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/Pattern_cld' width='150px' height='40px' singleLine='false' /></td><td><i>example 1: 291???????<br/>example 2: 2912??????;[newline]2913??????<br/>example 3: 70:2912??????;[newline]20:2913??????;[newline]10:2914??????</i></td></tr>",
                       SecurityElement.Escape(dialerCampaignId));
                }

                // Both audio rows are added for every non-custom script type, whatever number
                // sources are chosen.
                dropdownsHtml +=
                      String.Format("<tr><td>Play audio after connection: single file</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ConnectedPlayaudioValue' values='MainViewModel/IvrAudioFilesManager/IvrAudioFiles_ShortFileNames' /> <a href='/AudioFilesManager.html'>configure audio files</a></td></tr>",
                        SecurityElement.Escape(dialerCampaignId));

                dropdownsHtml +=
                                  String.Format("<tr><td>Play audio after connection: random file pattern</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ConnectedPlayaudioValuePattern' /></td><td><i>example: C:\\wav\\play_??_a.wav</i></td></tr>",
                                    SecurityElement.Escape(dialerCampaignId));

                // Timing rows depend on the script type. "simplest IVR" gets max ring and max
                // connected time. "looped traffic generator" gets max ring, a loop wait time and a
                // list of connected times. Any other non-custom type gets no timing rows at all.
                if (dc.CallxmlScriptType == "simplest IVR")
                {
                    dropdownsHtml +=
                      String.Format("<tr><td>Max ring time</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallMaxringtimeS' width='60px' />s</td></tr>" +
                      "<tr><td>Max connected time</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ConnectedPlayaudioMaxtimeS' width='60px' />s</td></tr>",
                        SecurityElement.Escape(dialerCampaignId));
                }
                else if (dc.CallxmlScriptType == "looped traffic generator")
                {
                    dropdownsHtml +=
                      String.Format("<tr><td>Max ring time</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallMaxringtimeS' width='60px' />s</td></tr>" +
                      "<tr><td>Max time to wait for incoming call</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallMaxloopwaittimeS' width='60px' />s</td></tr>" +
                      "<tr><td>Max connected time<br/>(list of randomly selected values)</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ConnectedPlayaudioMaxtimesListS' /> seconds</td><td><i>example1: 1-600<br/>example2: 58,118,178,238,298,358,418,478</i></td></tr>",
                        SecurityElement.Escape(dialerCampaignId));
                }
            }



            // {0} is the escaped id, {1} the prebuilt script rows, and {2} to {4} the ASR, ACD and
            // FAS report HTML. The report HTML is read once here, at render time. The Enabled,
            // admin and TenantId ternaries are joined into the format string itself, so their {0}
            // placeholders are filled too. dropdownsHtml is passed as an argument, so its text is
            // not parsed again as a format. Enabled shows pause; otherwise start and make 1 call
            // are shown. An empty TenantId adds the restart-on-failure row.
            page.AppendFormat("<table><tr><td>Dialer campaign ID</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/DialerCampaignId' width='200px' /></td></tr>" +
                "<tr style='font-weight: bold; background-color: #DDD'><td>State</td><td colspan='2'><s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/State' /> | " + (dc.Enabled ? "<s3Button text='pause' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/PauseForWebUI' refreshPage='true' />" : "<s3Button text='start' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/StartForWebUI' refreshPage='true' /> | <s3Button text='make 1 call' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CreateSingleCall' refreshPage='true' />")  + "</td></tr>" +
                "<tr><td>Max channels</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxChannelsCount' width='60px' /> current: <s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CurrentChannelsForWebUI' /></td><td><i>concurrent calls</i></td></tr>" +
                "<tr><td>&nbsp;&nbsp;&nbsp;daily chart coefficient (0..1)</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/HourlyChartPointsStr' width='200px' singleLine='false' /></td><td>Format: <i>[hour]-[channels count 0..1]; ...</i>. Example: <i>6-0; 7-0.02; 8-0.04; 9-0.08; 10-0.2; 13-0.7; 15-1; 18-0.7; 21-0.5; 23-0.1; 24-0</i></td></tr>" +
                "<tr><td>&nbsp;&nbsp;&nbsp;deviation coefficient</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxChannelsCountDeviationPercents'  width='60px' />%</td><td><i>example: max channels count = 10, deviation = 40%. resulting max channels count will be random, from 6 to 10</i></td></tr>" +
                "<tr><td>Max channels now<br/>considering coefficients</td><td><s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxChannelsCountNow'  width='60px' /></td></tr>" +
                "<tr><td>Max CPS</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxCallsPerSecond'  width='60px' /></td><td><i>calls per second</i></td></tr>" +
                "</table><hr/><table>" +
                "<tr><td>Recent CDR stats</td><td>ASR: {2} | ACD: {3}| FAS rate: {4} <s3RefreshButton /> | <s3Button text='reset' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ResetCdrStatisticsForStatus' refreshPage='true' /></td></tr>" +
                "<tr><td style='vertical-align: top'>Automatically pause if </td><td>ASR is less than <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/StopIfAsrLessThanThisThresholdPercents' width='30px' />% or ACD is less than <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/StopIfAcdLessThanThisThresholdSeconds' width='40px' />seconds<br/>&emsp;or FAS rate is greater than <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/StopIfFasrHigherThanThisThresholdPercents' width='30px' />% <br/>&emsp;and send email to <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/StopIfAcdAsrLessThanThresholdEmail' width='100px' /> " + (WebThreadContext.CurrentUserIsAdmin ? "<a href='/NotificationSettings.html'>configure SMTP server</a></td>" : "") + "<td style='padding-left: 20px; vertical-align: top'><i>only after generating more than 1000 calls.<br/>there can be multiple emails, example: 'noc@yourco.com;admin@yourco.com'</i></td></tr>" +
                "<tr><td>Total calls created</td><td><s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallsCreated' /> | <s3RefreshButton /> | <s3Button text='reset' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ResetCallsCreated' refreshPage='true' /></td></tr>" +
                "<tr><td>Max total calls to create</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxCallsToAttempt' width='60px' /></td><td><i>empty if not limited</i></td></tr>" +

                (String.IsNullOrEmpty(dc.TenantId)? "<tr><td>Restart server on failure</td><td><s3CheckBox value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/RestartThisServerIfNoResponseFromDestination' /></td><td><i>automatically restarts this server hardware if got no response from destination server, in case of an issue with network connectivity.<br/>there must be a special 'test' dialer campaign that dials a test number (can be non-existing number) with 1 concurrent call and 0.1 CPS for the self-testing</i></td></tr>" : "") +
                "</table><hr/>" +
                "<table>" +
                "<tr><td>Minutes connected today</td><td><s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ThisDayTotalConnectedMinutesStr' /> | <s3RefreshButton /> | <s3Button text='reset' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ResetThisDayTotalConnectedTime' refreshPage='true' />&emsp;&emsp;</td><td><i>includes current (live) calls</i></td></tr>" +
                "<tr><td>Max connected minutes per day</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxDailyTotalConnectedMinutesStr' width='90px' /></td><td><i>empty if not limited</i></td></tr>" +
                "<tr><td>Minutes connected this month</td><td><s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ThisMonthTotalConnectedMinutesStr' /> | <s3RefreshButton /> | <s3Button text='reset' command='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ResetThisMonthTotalConnectedTime' refreshPage='true' />&emsp;&emsp;</td><td><i>includes current (live) calls</i></td></tr>" +
                "<tr><td>Max connected minutes per month</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/MaxMonthlyTotalConnectedMinutesStr' width='90px' /></td><td><i>empty if not limited</i></td></tr>" +
                "<tr><td>&emsp;delimiter:</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ThisXxxConnectedSeconds_DC_DelimiterHour' width='20px'  /> : <input type='text' value='00' disabled='disabled' style='width: 20px' /></td><td><i>hour of the day when the daily/monthly minutes counters are restarted (0..23)</i><br/>server time now: <s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CurrentServerTimeStr' /> <i>adjust system time in Windows if it is not correct</i></td></tr>" +
                "</table><hr/>" +
                "<b>Daily schedule</b>" +
                "<table><table>" +
                "<tr><td>Time of day:&emsp;</td><td><s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ScheduleDailyStartHstr' width='20px' />: <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ScheduleDailyStartMstr' width='20px' />... <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ScheduleDailyStopHstr' width='20px' />: <s3EditText value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/ScheduleDailyStopMstr' width='20px' /></td><td><i>example: 9:00 ... 18:00. empty if no schedule.</i>&emsp;server time now: <s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CurrentServerTimeStr' /></td></tr>" +
                "</table>" +
                "<hr/><b>Script configuration</b>" +
                "<table>" +
                "<tr><td>Script type</td><td><s3DropDown value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallxmlScriptType' values='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallxmlScriptTypes' refreshPage='true' confirmation='Do you really want to change script type? This will erase settings of your current script' /></td></tr>" +
                "<tr><td valign='top'>Script description</td><td colspan='2'><div style='width: 800px'><i><s3Text value='MainViewModel/DialerCampaigns/DialerCampaigns/{0}/CallxmlScriptDescription' /></i></div></td></tr>" +
                "{1}</tr></table>",
                SecurityElement.Escape(dialerCampaignId),
                dropdownsHtml,
                dc.CdrStatisticsForStatus.AsrReportHtml,
                dc.CdrStatisticsForStatus.AcdReportHtml,
                dc.CdrStatisticsForStatus.LoopedFasReportHtml

                );




            // The same two-step output as the other pages: placeholder rendering first, then
            // WriteContentPage with the plain title.
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(page.ToString()), title);
        }




    }
}
