/*
 * Builds an HTML report of the continuous audio verification test named by testId, for a time
 * window given in the query string. The window is parsed and shifted to local time. Each CDR CSV
 * file near that window is then read through an ICdrReader, whose callback collects matching calls
 * into one shared linked list. That list feeds three outputs in order: the worst score and delay,
 * a history chart that returns its CSS through inlineStyle, and a table with one row per call.
 * Score and delay come from the custom CDR fields AV_Score and AV_Delay.
 */
using SeldaLix.SIP.MvvmLevel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using WebServerLib;
using WebServerLib.Exceptions;

namespace SeldaLix.WebServer
{
    class AudioVerificationTestResultPage
    {
        #region ColumnName

        /// <summary>
        /// Column name of the audio verification score. It is requested from the CDR reader and
        /// also looked up among each call's custom fields.
        /// </summary>
        internal const string ColumnName_avScore = "AV_Score";

        /// <summary>
        /// Column name of the audio delay, used in the same two places as the score column.
        /// </summary>
        internal const string ColumnName_avDelay = "AV_Delay";

        #endregion ColumnName

        /// <summary>
        /// Writes a complete HTML document to writer. A missing or empty testId throws
        /// UnauthorizedException before anything is written.
        /// </summary>
        public static void ProcessPage(StreamWriter writer, IHttpRequest request)
        {
            StringBuilder s = new StringBuilder();
            string inlineStyle = "";
            string pageTitle = "Continuous audio verification test results";

            NameValueCollection queryString = HttpUtility.ParseQueryString(request.Uri.Query);
            string avMethod = queryString["avMethod"];
            string testId = queryString["testId"];
            if (string.IsNullOrEmpty(testId))
                throw new UnauthorizedException();
            
            string minDateUtc = queryString["minDateUtc"];
            string maxDateUtc = queryString["maxDateUtc"];
            
            // Local offset from UTC, taken from the server clock. For example, with a +02:00
            // offset a query time of 12:00:00 becomes 14:00:00 local.
            TimeSpan utcOffset = DateTime.Now - DateTime.UtcNow;
            // minDateUtc and maxDateUtc must both be present in yyyyMMdd_HHmmss form, or
            // ParseExact throws. The parsed values build the navigation links, and the local
            // values drive the reading.
            DateTime minDateSip = DateTime.ParseExact(minDateUtc, "yyyyMMdd_HHmmss", StaticObjects.CultureInfoEnUs);
            DateTime minDateLocal = minDateSip + utcOffset;
            DateTime maxDateSip = DateTime.ParseExact(maxDateUtc, "yyyyMMdd_HHmmss", StaticObjects.CultureInfoEnUs);
            DateTime maxDateLocal = maxDateSip + utcOffset;
            
            s.AppendFormat("from: {0:yyyy-MM-dd HH:mm} UTC", minDateLocal);
            s.AppendFormat(" to: {0:yyyy-MM-dd HH:mm} UTC", maxDateLocal);
            
            // Both ends of the window move by one day, so its length stays the same. testId is
            // URL-encoded for the query and then attribute-encoded because it sits inside a
            // single-quoted href.
            s.AppendFormat(StaticObjects.CultureInfoEnUs, " | <a href='/AudioVerificationTestResult.html?minDateUtc={0:yyyyMMdd_HHmmss}&maxDateUtc={1:yyyyMMdd_HHmmss}&testId={2}'>-1 day</a>", minDateSip.AddDays(-1), maxDateSip.AddDays(-1), HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(testId)));
            s.AppendFormat(StaticObjects.CultureInfoEnUs, " | <a href='/AudioVerificationTestResult.html?minDateUtc={0:yyyyMMdd_HHmmss}&maxDateUtc={1:yyyyMMdd_HHmmss}&testId={2}'>+1 day</a>", minDateSip.AddDays(+1), maxDateSip.AddDays(+1), HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(testId)));

            LinkedList<CallViewModel> queriedCalls = new LinkedList<CallViewModel>();

            ICdrReader cdrReader = CdrReaderDLL.InstantiateCdrReader();
            // The same array goes to Read as SelectedColumnNames and to LoadFromCsvFields, so the
            // names line up with the values the callback receives.
            string[] columnNames = new[] { "Created", "Destroyed", "DisconnectionCode", "SipCallId", "Direction", "Test_ID", "Answer_Delay",
                ColumnName_avScore,
                ColumnName_avDelay
            };
            // Only rows whose Test_ID equals testId reach the callback. A row that fails to load
            // is logged with its names and values and left out of queriedCalls; the callback
            // returns true either way.
            CdrReaderDLL.CdrReaderCaller readerCaller = new CdrReaderDLL.CdrReaderCaller(new CdrColumnFilter[] {
                    new CdrColumnFilter { ColumnName = "Test_ID", ColumnValue = testId, Operator = CdrColumnFilterOperator.equals }
                }, columnValues =>
                {
                    try
                    {
                        queriedCalls.AddLast(CdrViewModel.LoadFromCsvFields(columnNames, columnValues));
                    }
                    catch (Exception ex)
                    {
                        Logs.OnException(ex, true, $"loading call from CSV: names={string.Join(";", columnNames)}, values={string.Join(";", columnValues)}", true);
                    }
                    return true;
                });
            try
            {
                // One 60-second budget is shared by all files, and each Read gets what is left.
                // For example, if the first file takes 15000 ms, the second gets 45000.
                double maxTotalReadTimeoutMs = 60 * 1000;
                // Files are searched one day beyond each end of the window, while Read applies the
                // exact window through MinCreatedTime and MaxCreatedTime.
                foreach (string cdrFileName in CdrViewModel.EnumerateCsvCdrFiles(minDateLocal - TimeSpan.FromDays(1), maxDateLocal + TimeSpan.FromDays(1), false, null))
                {
                    Logs.WriteToLog(LogModule.web, null, LogLevel.Debug, ">> cdrReader.Read() cdrFileName = '{0}'", cdrFileName);
                    System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
                    cdrReader.Read(StaticObjects.DefaultSettings, readerCaller, new CdrReaderParameters
                    {
                        CsvFileName = cdrFileName,
                        MinCreatedTime = CdrViewModel.CdrFieldToCsvString(minDateLocal),
                        MaxCreatedTime = CdrViewModel.CdrFieldToCsvString(maxDateLocal),
                        SelectedColumnNames = columnNames,
                        CalculateStatistics = false,
                        ReadTimeoutMs = (int)maxTotalReadTimeoutMs,
                        ReadCalls = true
                    });
                    timer.Stop();
                    maxTotalReadTimeoutMs -= timer.Elapsed.TotalMilliseconds;
                }
            }
            finally
            {
                // This runs in finally, so the reader is released even when a Read throws, and
                // only when it is a COM object.
                if (Marshal.IsComObject(cdrReader)) Marshal.ReleaseComObject(cdrReader);
            }

            if (queriedCalls.Count == 0)
            {
                s.Append("<hr/><span style='color: red'>no call records found for the continuous audio verification test</span>");
            }
            else
            {
#pragma warning disable IDE0007
                // Worst means the lowest score and the highest delay, and calls without a value
                // are skipped. For example, scores 3.2, none and 4.1 give 3.2, and delays 120 and
                // 300 give 300. If no call has a value, the result stays null.
                float? worstDelayMs = null;
                float? worstScore = null;

                foreach (CallViewModel c in queriedCalls)
                {
                    Dictionary<string, string> customCdrFields = c.CustomCdrFields.ToDictionary(x => x.FieldName, x => x.FieldValue);
                    float? avScore = VoipReadinessBandwidthTestResultPage.ParseCustomCdrField(customCdrFields, ColumnName_avScore);
                    float? avDelay = VoipReadinessBandwidthTestResultPage.ParseCustomCdrField(customCdrFields, ColumnName_avDelay);

                    // calculating worst results which will be displayed at top
                    if (avScore != null && (worstScore == null || avScore < worstScore))
                        worstScore = avScore;
                    if (avDelay != null && (worstDelayMs == null || avDelay > worstDelayMs))
                        worstDelayMs = avDelay;
                }
                s.AppendFormat("<hr/><b>Worst results:</b>&emsp;{0}, {1}",
                    VoipReadinessBandwidthTestResultPage.ScoreToHtml("span", worstScore, avMethod, true),
                    VoipReadinessBandwidthTestResultPage.DelayToHtml("span", worstDelayMs, true)
                    );

                #region History chart
                s.Append("<hr/><b>History chart (dates in SIP server time zone)</b><br/>");
                // Sets inlineStyle, which goes into the page's style block at the end. When no
                // calls are found it stays empty.
                s.Append(Chart.RenderAudioVerificationTestChartHtml(queriedCalls, out inlineStyle));
                #endregion History chart

                #region Table of CDRs
                s.Append("<hr/><b>Call Detail Records</b><table><tr><th>Created (UTC)</th><th>Destroyed (UTC)</th><th>Status</th><th>Score</th><th>Audio delay</th><th>Answer delay</th></tr>");
                foreach (CallViewModel c in queriedCalls)
                {
                    // Custom fields are parsed again for each row, the same way as in the
                    // worst-result pass.
                    Dictionary<string, string> customCdrFields = c.CustomCdrFields.ToDictionary(x => x.FieldName, x => x.FieldValue);
                    float? avScore = VoipReadinessBandwidthTestResultPage.ParseCustomCdrField(customCdrFields, ColumnName_avScore);
                    float? avDelay = VoipReadinessBandwidthTestResultPage.ParseCustomCdrField(customCdrFields, ColumnName_avDelay);

                    // {0} and {1} build the details link from the call ID and direction, and {5}
                    // colors the status cell. {6} to {8} are whole cells produced by the helpers;
                    // a call with no answer delay shows 0 ms.
                    s.AppendFormat("<tr><td>{2}</td><td>{3}</td><td style='{5}'>{4} <a href='/VoipStatusCallDetails.html?sipCallId={0}&direction={1}' title='view details with SIP trace' >details</a></td>{6}{7}{8}</tr>",
                        c.CallId, c.Direction, c.DateCreated, c.DateDestroyed,
                        c.StatusCode, ColorConversionProcedures.ColorToCssStyle(c.StatusCodeColor),
                        VoipReadinessBandwidthTestResultPage.ScoreToHtml("td", avScore, avMethod, false),
                        VoipReadinessBandwidthTestResultPage.DelayToHtml("td", avDelay, false),
                        VoipReadinessBandwidthTestResultPage.DelayToHtml("td", (float)(c.CallAnswerDelay ?? TimeSpan.Zero).TotalMilliseconds, false)
                        );
                }
                s.Append("</table>");
                #endregion Table of CDRs
            }

            // Braces in the CSS are doubled so string.Format keeps them, and {2} appends the
            // chart's style rules.
            writer.Write(string.Format("<html><head><title>{0}</title><style type='text/css'>\r\n body  {{ font-size: .9em; font-family: 'Helvetica Neue', 'Lucida Grande', 'Segoe UI', Arial, Helvetica, Verdana, sans-serif; text-align: justify; }}\r\n table {{ font-size: .9em }}\r\n th {{ background-color: #DDD }}\r\n tr:hover {{ background-color: #EEE }}\r\n{2}</style></head><body>{1}</body>", pageTitle, s, inlineStyle));
        }
    }
}
