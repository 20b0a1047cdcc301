/*
 * Builds an HTML report for one continuous network test, chosen by the testId query parameter,
 * over the window given by minDateUtc and maxDateUtc. The CDR reader is run over each CSV
 * call-record file around that window, filtered to rows whose Test_ID equals the test ID, and its
 * callback turns each row into a call view model kept in a linked list. That list then feeds three
 * sections in order: the worst values across all calls, a history chart, and one table row per
 * call. The chart renderer also hands back markup through an out parameter that is placed in the
 * page's style element, so it must run before the final write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using WebServerLib;
using WebServerLib.Exceptions;

namespace SeldaLix.WebServer
{
    class ContinuousTestResultPage
    {
        /// <summary>
        /// Writes a complete HTML document straight to writer rather than through a shared page
        /// frame; a missing or empty testId throws UnauthorizedException before any file is read.
        /// </summary>
        public static void ProcessPage(StreamWriter writer, IHttpRequest request)
        {
            var content = new StringBuilder();
            // Starts empty and is set only by the chart renderer, so when no calls are found the
            // style element holds just the fixed rules.
            string ChartHtml = "";
            string titleText = "Continuous IP network test results";

            var testId = HttpUtility.ParseQueryString(request.Uri.Query)["testId"];
            if (String.IsNullOrEmpty(testId))
                throw new UnauthorizedException();

            var minDateUtcStr = HttpUtility.ParseQueryString(request.Uri.Query)["minDateUtc"];
            var maxDateUtcStr = HttpUtility.ParseQueryString(request.Uri.Query)["maxDateUtc"];

            // The server's local-minus-UTC offset, taken once and added to both bounds; on a
            // server at UTC+2 a minDateUtc time of 00:00:00 becomes 02:00:00 local.
            TimeSpan offset = DateTime.Now - DateTime.UtcNow;

            // Both bounds must be present and in yyyyMMdd_HHmmss form, parsed with the en-US
            // culture; a missing or malformed value makes ParseExact throw, which ends the request
            // before anything is written.
            DateTime minDateUtc = DateTime.ParseExact(minDateUtcStr, "yyyyMMdd_HHmmss", StaticObjects.CultureInfoEnUs);
            DateTime minDateLocal = minDateUtc + offset;

            DateTime maxDateUtc = DateTime.ParseExact(maxDateUtcStr, "yyyyMMdd_HHmmss", StaticObjects.CultureInfoEnUs);
            DateTime maxDateLocal = maxDateUtc + offset;


            content.AppendFormat("from: {0:yyyy-MM-dd HH:mm} UTC", minDateLocal);
            content.AppendFormat(" to: {0:yyyy-MM-dd HH:mm} UTC", maxDateLocal);
            // The test ID is URL-encoded for the query string and then attribute-encoded because
            // it sits inside a single-quoted href.
            var testIdForUrl = HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(testId));
            // The day links shift both UTC bounds by one day and format them back into the
            // yyyyMMdd_HHmmss form parsed above, so the width of the window is kept.
            content.AppendFormat(StaticObjects.CultureInfoEnUs, " | <a href='/ContinuousTestResult.html?minDateUtc={0:yyyyMMdd_HHmmss}&maxDateUtc={1:yyyyMMdd_HHmmss}&testId={2}'>-1 day</a>", minDateUtc.AddDays(-1), maxDateUtc.AddDays(-1), testIdForUrl);
            content.AppendFormat(StaticObjects.CultureInfoEnUs, " | <a href='/ContinuousTestResult.html?minDateUtc={0:yyyyMMdd_HHmmss}&maxDateUtc={1:yyyyMMdd_HHmmss}&testId={2}'>+1 day</a>", minDateUtc.AddDays(1), maxDateUtc.AddDays(1), testIdForUrl);

            // Filled by the reader callback; calls stay in the order the reader delivers them,
            // which is the order used by both the chart and the table.
            LinkedList<SeldaLix.SIP.MvvmLevel.CallViewModel> queriedCalls = new LinkedList<SeldaLix.SIP.MvvmLevel.CallViewModel>();

            var cdrReader = CdrReaderDLL.InstantiateCdrReader();
            // The same array goes to the reader as the selected columns and to LoadFromCsvFields,
            // so each value in a row is matched to its name by position.
            var columnNames = new string[] {
                  "Created"
                , "Destroyed"
                , "DisconnectionCode"
                , "SipCallId"
                , "Direction"
                , "RTP_Codec"
                , "Test_ID"
                , "RTCP_Called_Jitter_Max"
                , "RTCP_Called_Jitter_Mean"
                , "RTCP_Called_LostPackets"
                , "RTCP_Caller_Jitter_Max"
                , "RTCP_Caller_Jitter_Mean"
                , "RTCP_Caller_LostPackets"
                , "RTCP_RTT_Max"
                , "RTCP_RTT_Mean"
                , "RTP_Called_Address"
                , "RTP_Called_Port"
                , "RTP_Called_SSRC"
                , "RTP_Called_G107R"
                , "RTP_Called_G107MOS"
                , "RTP_Called_PacketsCount"
                , "RTP_Called_LostPackets"
                , "RTP_Called_MaxRfc3550Jitter"
                , "RTP_Called_MeanRfc3550Jitter"
                , "RTP_Called_MaxDelta"
                , "RTP_Called_MinDelta"
                , "RTP_Called_PacketTime"
                , "RTP_Called_NonSilentPercentage"
                , "RTP_Called_Delay"
                , "RTP_Called_DSCP"
                , "SDP_RTP_Called_Delay"
            };

            // The filter makes the reader deliver only rows whose Test_ID column equals the
            // requested test ID.
            var caller = new CdrReaderDLL.CdrReaderCaller(new CdrColumnFilter[] {
                new CdrColumnFilter() {
                    ColumnName = "Test_ID",
                    ColumnValue = testId,
                    Operator = CdrColumnFilterOperator.equals
                }
            }, callValuesForCell => {
                // A row that fails to convert is logged with all column names and values and then
                // skipped, so one bad record does not stop the report.
                try
                {
                    queriedCalls.AddLast(SeldaLix.SIP.MvvmLevel.CdrViewModel.LoadFromCsvFields(columnNames, callValuesForCell));
                }
                catch (Exception ex)
                {
                    Logs.OnException(ex, stackTrace: true, context: $"loading call from CSV: names={string.Join(";", columnNames)}, values={string.Join(";", callValuesForCell)}");
                }
                return true; // return true to continue loading
            });

            try
            {
                // One budget of 60000 ms shared by all files: each read gets what remains as its
                // timeout and its measured time is subtracted afterwards, so if the first file
                // takes 15000 ms the second gets 45000 ms.
                double availableTime = 60000;
                // The file list spans one extra day on each side of the local window, while
                // MinCreatedTime and MaxCreatedTime restrict the rows returned to the window
                // itself.
                foreach (string cdrFileName in SeldaLix.SIP.MvvmLevel.CdrViewModel.EnumerateCsvCdrFiles(minDateLocal.AddDays(-1), maxDateLocal.AddDays(1)))
                {
                    Logs.WriteToLog(LogModule.web, null, LogLevel.Debug, ">> cdrReader.Read() cdrFileName = '{0}'", cdrFileName);
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // Statistics are off and calls are read, so the only output is the per-row
                    // callback; the time bounds are passed as local times in CDR CSV string form.
                    cdrReader.Read(StaticObjects.DefaultSettings,
                                         caller,
                                         new CdrReaderParameters
                                         {
                                             CsvFileName = cdrFileName,
                                             MinCreatedTime = SeldaLix.SIP.MvvmLevel.CdrViewModel.CdrFieldToCsvString(minDateLocal),
                                             MaxCreatedTime = SeldaLix.SIP.MvvmLevel.CdrViewModel.CdrFieldToCsvString(maxDateLocal),
                                             SelectedColumnNames = columnNames,
                                             CalculateStatistics = false,
                                             ReadTimeoutMs = (int)availableTime,
                                             ReadCalls = true
                                         });

                    sw.Stop();
                    availableTime -= sw.Elapsed.TotalMilliseconds;
                }

            }
            finally
            {
                // The reader may be a COM object; releasing it in finally drops the reference even
                // when a read throws.
                if (System.Runtime.InteropServices.Marshal.IsComObject(cdrReader)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cdrReader);
            }


            // An empty list means no row matched or every matching row failed to load.
            if (queriedCalls.Count == 0)
            {
                content.Append("<hr/><span style='color: red'>no call records found for the continuous IP network test</span>");
            }
			else
            {
                // Each worst value stays null when no call carries that measurement, and the
                // helpers then receive null; Down is taken from the RTCP caller figures and Up
                // from the called-to-caller RTP stream figures.
                float? maxJitterDown = null;
                float? maxJitterUp = null;
                float? maxPacketLossDown = null;
                float? maxPacketLossUp = null;
                float? minMosDown = null;
                float? minMosUp = null;
                float? maxRtt = null;

                foreach (SeldaLix.SIP.MvvmLevel.CallViewModel call in queriedCalls)
                {
                    // Jitter, packet loss and RTT keep the maximum, while both MOS values keep the
                    // minimum, since a lower score is worse.
                    if (call.CalledToCallerRtpStreamMaxInstantJitter != null && (maxJitterUp == null || call.CalledToCallerRtpStreamMaxInstantJitter > maxJitterUp))
                        maxJitterUp = call.CalledToCallerRtpStreamMaxInstantJitter.Value;

                    if (call.RtcpCallerJitter != null && (maxJitterDown == null || call.RtcpCallerJitter > maxJitterDown))
                        maxJitterDown = call.RtcpCallerJitter.Value;

                    if (call.CalledToCallerRtpStreamLostPacketsPercentage != null && (maxPacketLossUp == null || call.CalledToCallerRtpStreamLostPacketsPercentage > maxPacketLossUp))
                        maxPacketLossUp = call.CalledToCallerRtpStreamLostPacketsPercentage.Value;

                    if (call.RtcpCallerPacketLoss != null && (maxPacketLossDown == null || call.RtcpCallerPacketLoss > maxPacketLossDown))
                        maxPacketLossDown = call.RtcpCallerPacketLoss.Value;

                    if (call.CalledToCallerRtpStreamG107MOS != null) 
                    {
                        if(minMosUp == null || (call.CalledToCallerRtpStreamG107MOS < minMosUp))
                        minMosUp = call.CalledToCallerRtpStreamG107MOS.Value;
                    }

                    if (call.RtcpCallerMOS != null)
                    {
                        // While minMosDown is null the lifted comparison yields false, so the null
                        // check on the right lets the first value in; values 4.1 then 3.6 leave
                        // minMosDown at 3.6.
                        if(call.RtcpCallerMOS < minMosDown || minMosDown == null)
                        minMosDown = call.RtcpCallerMOS.Value;
                    }


                    if (call.RtcpMaxRtt != null && (maxRtt == null || call.RtcpMaxRtt > maxRtt))
                        maxRtt = call.RtcpMaxRtt.Value;
                }

                // The first row holds downstream jitter, loss and MOS, the second the upstream
                // ones, and the last cell RTT; worstValue: true and the span tag are used here,
                // while the per-call rows use td and the default.
                content.AppendFormat("<hr/><b>Worst results</b><table><tr><td style='width: 100px'>Downstream</td><td>{0}, {1}, {2}</td></tr><tr><td>Upstream</td><td>{3}, {4}, {5}</td></tr><tr><td></td><td>{6}</td></tr></table>",
                    VoipReadinessBandwidthTestResultPage.JitterToHtml("span", maxJitterDown, worstValue: true),
                    VoipReadinessBandwidthTestResultPage.PacketLossToHtml("span", maxPacketLossDown, worstValue: true),
                    VoipReadinessBandwidthTestResultPage.MosToHtml("span", minMosDown, worstValue: true),
                    VoipReadinessBandwidthTestResultPage.JitterToHtml("span", maxJitterUp, worstValue: true),
                    VoipReadinessBandwidthTestResultPage.PacketLossToHtml("span", maxPacketLossUp, worstValue: true),
                    VoipReadinessBandwidthTestResultPage.MosToHtml("span", minMosUp, worstValue: true),
                    VoipReadinessBandwidthTestResultPage.RttToHtml("span", maxRtt, worstValue: true));

                content.Append("<hr/><b>History chart (dates in SIP server time zone)</b><br/>");
                // Appends the chart body returned by the renderer and sets ChartHtml, which is
                // written into the head's style element at the end.
                content.Append(Chart.RenderContinuousNetworkTestChartHtml(queriedCalls, out ChartHtml));

                content.Append("<hr/><b>Call Detail Records</b>");
                content.Append("<table><tr><th>Created (UTC)</th><th>Destroyed (UTC)</th><th>Status</th><th>Downstream jitter</th><th>Downstream packet loss</th><th>Downstream MOS</th><th>Upstream jitter</th><th>Upstream packet loss</th><th>Upstream MOS</th><th>RTT</th></tr>");

                foreach (SeldaLix.SIP.MvvmLevel.CallViewModel call in queriedCalls)
                {
                    // Placeholder {3} is the CSS for the status color, {11} the call ID encoded
                    // the same way as the test ID, and {12} the direction; {11} and {12} build the
                    // details link.
                    content.AppendFormat("<tr><td>{0}</td><td>{1}</td><td style='{3}'>{2} <a href='/VoipStatusCallDetails.html?sipCallId={11}&direction={12}' title='view details with SIP trace' >details</a></td>" +
                                         "{4}{5}{6}" +
                                         "{7}{8}{9}" +
                                         "{10}</tr>",
                        call.DateCreated,
                        call.DateDestroyed,
                        call.StatusCode,
                        ColorConversionProcedures.ColorToCssStyle(call.StatusCodeColor),
                        VoipReadinessBandwidthTestResultPage.JitterToHtml("td", call.RtcpCallerJitter),
                        VoipReadinessBandwidthTestResultPage.PacketLossToHtml("td", call.RtcpCallerPacketLoss),
                        VoipReadinessBandwidthTestResultPage.MosToHtml("td", call.RtcpCallerMOS),
                        VoipReadinessBandwidthTestResultPage.JitterToHtml("td", call.CalledToCallerRtpStreamMaxInstantJitter),
                        VoipReadinessBandwidthTestResultPage.PacketLossToHtml("td", call.CalledToCallerRtpStreamLostPacketsPercentage),
                        VoipReadinessBandwidthTestResultPage.MosToHtml("td", call.CalledToCallerRtpStreamG107MOS),
                        VoipReadinessBandwidthTestResultPage.RttToHtml("td", call.RtcpMaxRtt),
                        HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(Convert.ToString(call.CallId))), call.Direction);
                }
                content.Append("</table>");
            }

            // CSS braces are doubled because the string is interpolated; the title and chart
            // markup go into the head and the built content into the body.
            writer.Write($"<html><head><title>{titleText}</title><style type='text/css'>\r\n body  {{ font-size: .9em; font-family: 'Helvetica Neue', 'Lucida Grande', 'Segoe UI', Arial, Helvetica, Verdana, sans-serif; text-align: justify; }}\r\n table {{ font-size: .9em }}\r\n th {{ background-color: #DDD }}\r\n tr:hover {{ background-color: #EEE }}\r\n{ChartHtml}</style></head><body>{content}</body>");
        }
    }
}
