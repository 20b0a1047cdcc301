/*
 * Turns one call into table output: a short row for the live status page, or a CDR row written
 * either as HTML cells or as one CSV line. GetTableRow does the rendering. It is reached through
 * the HtmlTableRow interface property, which always asks for HTML with the web user's columns and
 * wraps the result in a tr element. The cached property-name strings are built once per type from
 * lambdas over _staticCVM. Disconnect does not end the call directly; it queues the hang-up on the
 * shared processor queue. RtpStreamStatisticsViewModel holds the endpoint addresses and ports of
 * one RTP stream.
 */
using Newtonsoft.Json;
using SeldaLix.Softswitch;
using SeldaLix.WebServer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace SeldaLix.SIP.MvvmLevel
{
    public partial class CallViewModel : BaseNotify, IDataElementForHtmlTable
    {
        #region Serialization

        /// <summary>
        /// A single static serializer, shared by every instance, because its construction depends
        /// only on the type.
        /// </summary>
        static readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(CallViewModel));

        /// <summary>
        /// Each of these static strings is the result of ExtractPropertyName applied to a lambda
        /// that reads one property of _staticCVM. Using a lambda keeps the string tied to the
        /// property symbol rather than to typed text.
        /// </summary>
        private static string _dateCreatedPropertyName = ExtractPropertyName(() => _staticCVM.DateCreated);

        private static string _callTryingDelayStringPropertyName = ExtractPropertyName(() => _staticCVM.CallTryingDelayString);

        private static string _callTryingDelayBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.CallTryingDelayBackground);

        private static string _callRingingDelayStringPropertyName = ExtractPropertyName(() => _staticCVM.CallRingingDelayString);

        private static string _callRingingDelayBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.CallRingingDelayBackground);

        private static string _callRingingOrSessionProgressDelayStringPropertyName = ExtractPropertyName(() => _staticCVM.CallRingingOrSessionProgressDelayString);

        private static string _callRingingOrSessionProgressDelayBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.CallRingingOrSessionProgressDelayBackground);

        private static string _callSessionProgressDelayStringPropertyName = ExtractPropertyName(() => _staticCVM.CallSessionProgressDelayString);

        private static string _callSessionProgressDelayBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.CallSessionProgressDelayBackground);

        private static string _signal24dBDelayStringPropertyName = ExtractPropertyName(() => _staticCVM.Signal24dBDelayString);

        private static string _signal24dBDelayBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.Signal24dBDelayBackground);

        private static string _callAnswerDelayStringPropertyName = ExtractPropertyName(() => _staticCVM.CallAnswerDelayString);

        private static string _callAnswerDelayBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.CallAnswerDelayBackground);

        private static string _dateAnsweredPropertyName = ExtractPropertyName(() => _staticCVM.DateAnswered);

        private static string _dateDestroyedPropertyName = ExtractPropertyName(() => _staticCVM.DateDestroyed);

        private static string _ReleasedByPropertyName = ExtractPropertyName(() => _staticCVM.ReleasedBy);

        /// <summary>
        /// called only after session destroyed
        /// </summary>
        class SipCallOnDisposedParameters
        {
            public DateTime dtDestroyed;
            public string rxDebugRecorderFileName;
            public string txDebugRecorderFileName;
            public string mixedRecorderFileName;
            public bool outgoingOrIncoming;
            public StatusCode sipReleaseCause;
            public string releasedBy;
            /// <summary>
            /// There is one statistics slot per direction, caller-to-called and called-to-caller.
            /// Either slot may be null.
            /// </summary>
            public PacketAnalyserRtpStreamStatistics? packetAnalyserCallerToCalledRtpStreamStatistics;
            public PacketAnalyserRtpStreamStatistics? packetAnalyserCalledToCallerRtpStreamStatistics;
            public DetectedSipCallInfo? detectedSipCallInfo;
            public DateTime? timeWhenGotFirstFrameFromJbUtc;
            public RtcpInfo? callerRtcpInfo;
            public RtcpInfo? calledRtcpInfo;
            public RtpTermInfo? localRxRtpInfo;
            public int latestRbtTimestampMs;
            /// <summary>
            /// The two peak levels are nullable, so a missing measurement can be told apart from a
            /// real 0 dB value.
            /// </summary>
            public double? earlyMediaPeakSignalLevelDb;
            public double? activeMediaPeakSignalLevelDb;
        }

        /// <summary>
        /// CallViewModel is used in historic CDR and in real-time current calls tab.
        /// </summary>
        public enum DisplayModes
        {
            None,
            /// <summary>
            /// Only CurrentCallsForStatusWebUI takes the short branch at the top of GetTableRow.
            /// Every other mode, None included, renders through the CDR path.
            /// </summary>
            CurrentCallsForStatusWebUI,
            CurrentCallsForWebUI,

            CdrForWebUI, // historic CDRs
            CdrForDownloadedCsv, // CDR or historic CDRs
        }

        /// <summary>
        /// More property names, cached in the same way as those above.
        /// </summary>
        private static string _answeredDurationStringPropertyName = ExtractPropertyName(() => _staticCVM.AnsweredDurationString);

        private static string _statusCodePropertyName = ExtractPropertyName(() => _staticCVM.StatusCode);

        private static string _statusCodeBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.StatusCodeBackground);

        private static string _earlyMediaPeakSignalLevelDbStringPropertyName = ExtractPropertyName(() => _staticCVM.EarlyMediaPeakSignalLevelDbString);


        private static string _activeMediaPeakSignalLevelDbStringPropertyName = ExtractPropertyName(() => _staticCVM.ActiveMediaPeakSignalLevelDbString);


        private static string _customCdrFieldsPropertyName = ExtractPropertyName(() => _staticCVM.CustomCdrFields);

        private static bool _RecordedFileWritingProcessorOverloadingisReportedToLogs = false;

        private static string _MixedRecorderFileNamePropertyName = ExtractPropertyName(() => _staticCVM.MixedRecorderFileName);

        private static string _LatestRbtTimestampStringPropertyName = ExtractPropertyName(() => _staticCVM.LatestRbtTimestampString);

        private static string _LatestRbtTimestampBackgroundPropertyName = ExtractPropertyName(() => _staticCVM.LatestRbtTimestampBackground);

        private static string _ListenMixedButtonTextPropertyName = ExtractPropertyName(() => _staticCVM.ListenMixedButtonText);

        private static string _rxDebugRecorderFileNamePropertyName = ExtractPropertyName(() => _staticCVM.RxDebugRecorderFileName);

        private static string _ListenRxStreamButtonTextPropertyName = ExtractPropertyName(() => _staticCVM.ListenRxStreamButtonText);

        private static string _ListenRxStreamButtonTooltipPropertyName = ExtractPropertyName(() => _staticCVM.ListenRxStreamButtonTooltip);

        private static string _ShowRxStreamFileInFolderButtonVisibilityPropertyName = ExtractPropertyName(() => _staticCVM.ShowRxStreamFileInFolderButtonVisibility);

        private static string _TxDebugRecorderFileNamePropertyName = ExtractPropertyName(() => _staticCVM.TxDebugRecorderFileName);
        #endregion

        /// <summary>
        /// Builds the cells of one row without the surrounding tr element. A null csvDelimiter
        /// means HTML td cells; a non-null value means plain CSV values joined by that delimiter. A
        /// null columns list falls back to the main view model's BooleanExpressionSymbolColumns.
        /// The status-page branch runs outside the try block, so its exceptions reach the caller.
        /// Exceptions in the CDR part are logged and give an empty string.
        /// </summary>
        public string GetTableRow(string csvDelimiter, List<CdrDataGridColumnVisibilityManager.ColumnViewModel> columns = null)
        {
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Trace, ">> GetTableRow CallerId={0}", CallerId);
            }

            if (DisplayMode == DisplayModes.CurrentCallsForStatusWebUI)
            {
                if (DateAnswered != null)
                {
                    // The duration is recomputed on every render, so a live call's duration grows
                    // between table refreshes. If the call is unanswered, the earlier value is
                    // left as it is.
                    AnsweredDuration = MainViewModel.Instance.DateTimeNowNonInterrupted - DateAnswered.Value;
                }
                var sipCall = SipCall;
                decimal? origination = sipCall?.OriginatorRate?.RatePerMinuteNow;
                decimal? term = sipCall?.TerminatorRate?.RatePerMinuteNow;
                string marginPercent = "";
                // A zero terminator rate is skipped so the decimal division cannot throw. Example:
                // origination 0.012 and term 0.010 give (0.002 / 0.010) * 100 = 20, shown as
                // "20.0%". If either rate is missing, the cell stays empty.
                if (origination != null && term != null && term.Value != decimal.Zero)
                {
                    marginPercent = string.Format("{0:0.0}%", (origination.Value - term.Value) / term.Value * 100);
                }
                string terminatorId = TerminatorId;
                // With SIM management on and a gateway set, the gateway and channel are added to
                // the terminator, e.g. "T1" becomes "T1/G5:3".
                if (ProductInfo.EnableSimManagement && !string.IsNullOrEmpty(GatewayId))
                {
                    terminatorId += "/" + GatewayId + ":" + GatewayChannelId;
                }
                // Text fields are HTML-encoded for display, while CallId is URL-encoded because it
                // goes into a query string. {5:F4} prints origination with four decimals, and
                // prints nothing when it is null. The tenant cell is added only for multitenant
                // admins, so the header must follow the same rule to keep the columns aligned.
                return string.Format(
                    "<td>{0}</td><td><a href='/CallDetails.html?sipCallId={9}&direction={10}' target='_blank' title='view call details'>{1}</a> {2}</td><td>{3}</td><td>{4}</td><td>{5:F4}</td><td>{6}</td><td>{7}</td><td>{8}</td>"
                    , System.Web.HttpUtility.HtmlEncode(CallerId)
                    , System.Web.HttpUtility.HtmlEncode(CalledId)
                    , System.Web.HttpUtility.HtmlEncode(CalledIdDescriptionForCurrentCall)
                    , CreatedForWebUI
                    , AnsweredDurationHtmlForWebUI
                    , origination, marginPercent
                    , System.Web.HttpUtility.HtmlEncode(OriginatorId)
                    , System.Web.HttpUtility.HtmlEncode(terminatorId)
                    , HttpUtility.UrlEncode(CallId)
                    , Direction
                    )
                     + (WebThreadContext.CurrentUserIsMultitenantAdmin ? string.Format("<td>{0}</td>", HttpUtility.HtmlEncode(TenantId)) : "")
                     ;
            }

            //
            // CDR
            //

            bool firstCellInRow = true;
            // firstCellInRow matters only for CSV. It puts the delimiter between values and never
            // before the first one.
            StringBuilder row = new StringBuilder();
            try
            {
                // This first, unnamed cell exists only in HTML output. With no originator on the
                // current web thread, it holds a details link, a disconnect button and the
                // recording players. With an originator, the next branch writes only the players.
                // CSV output gets no such cell.
                if (WebThreadContext.CurrentOriginator == null && csvDelimiter == null)
                {
                    string disconnectCallButtonHtml = "";
                    // Only a call that still exists and is not disposed gets a button. Its
                    // command='Disconnect' matches the name of the Disconnect property below.
                    if (_sipCall != null
                        && !_sipCall.IsDisposed
                        )
                    {
                        disconnectCallButtonHtml = "<s3Button img='/disconnect_call.png' tooltip='disconnect' command='Disconnect' refreshTable='true' />";
                    }

                    row.AppendFormat
                        ( "<td><a href='/CallDetails.html?sipCallId={0}&direction={1}' target='_blank' title='details...'>...</a>" +
                          disconnectCallButtonHtml + "&nbsp;" + // do not break line before button, so user has to move "button-hash" instead of "button-arrow" in this column
                          (string.IsNullOrEmpty(RxDebugRecorderFileName) ? "" : RenderPlayRecordingHtml5("/DownloadRecordedFile?fileName=" + System.Web.HttpUtility.UrlEncode(RxDebugRecorderFileName), "rx", "RX recording (received by the software)")) +
                          (string.IsNullOrEmpty(TxDebugRecorderFileName) ? "" : RenderPlayRecordingHtml5("/DownloadRecordedFile?fileName=" + System.Web.HttpUtility.UrlEncode(TxDebugRecorderFileName), "tx", "TX recording (transmitted by the software)")) +
                          (string.IsNullOrEmpty(MixedRecorderFileName) ? "" : RenderPlayRecordingHtml5("/DownloadRecordedFile?fileName=" + System.Web.HttpUtility.UrlEncode(MixedRecorderFileName), "m", "mixed recording (received+transmitted by the software)")) +
                          "</td>"
                         , System.Web.HttpUtility.UrlEncode(CallId)
                         , Direction
                         );
                }
                else if (WebThreadContext.CurrentOriginator != null && csvDelimiter == null) // CDR with player implemented in HTML5+JS
                {
                    row.Append("<td>"
                        + (string.IsNullOrEmpty(RxDebugRecorderFileName) ? "" : RenderPlayRecordingHtml5("/DownloadRecordedFile?fileName=" + System.Web.HttpUtility.UrlEncode(RxDebugRecorderFileName), "rx", "RX recording (received by the software)"))
                        + (string.IsNullOrEmpty(TxDebugRecorderFileName) ? "" : RenderPlayRecordingHtml5("/DownloadRecordedFile?fileName=" + System.Web.HttpUtility.UrlEncode(TxDebugRecorderFileName), "tx", "TX recording (transmitted by the software)"))
                        + (string.IsNullOrEmpty(MixedRecorderFileName) ? "" : RenderPlayRecordingHtml5("/DownloadRecordedFile?fileName=" + System.Web.HttpUtility.UrlEncode(MixedRecorderFileName), "m", "mixed recording (received+transmitted by the software)"))
                        + "</td>"
                        );
                }
                // Hidden columns are skipped, so HTML cells and CSV values appear in the same
                // order as the visible columns.
                foreach (var columnheader in columns ?? _mainViewModel.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns)
                {
                    if (columnheader.IsVisible)
                    {
                        if (csvDelimiter == null)
                        {
                            // In HTML, the disconnection status is matched by its display name and
                            // gets a coloured cell with a details link. A release cause of 0 means
                            // the call has not been released, so the text is "connected" once
                            // answered, or otherwise the lower-cased INVITE session state. Any
                            // other cause shows its number, e.g. "486", while the link title shows
                            // the enum name.
                            if (columnheader.UserFriendlyName == "Disconnection status")
                            {
                                string statusText = "";
                                if ((int)SipCallReleaseCause == 0)
                                {
                                    var sipCall = SipCall;
                                    if (sipCall != null)
                                    {
                                        statusText = sipCall.CallIsAnswered ? "connected" : sipCall.InviteSessionState.ToString().ToLower();
                                    }
                                }
                                else
                                {
                                    statusText = ((int)SipCallReleaseCause).ToString();
                                }

                                row.AppendFormat(
                                    "<td style='{1}'>{0} <a href='/CallDetails.html?sipCallId={2}&direction={3}' target='_blank' title='{4} - view details'>details</a></td>"
                                    , statusText
                                    , ColorConversionProcedures.ColorToCssStyle(StatusCodeColor)
                                    , System.Web.HttpUtility.UrlEncode(CallId)
                                    , Direction
                                    , (int)SipCallReleaseCause != 0 ? SipCallReleaseCause.ToString() : statusText
                                    );
                            }
                            else
                            {
                                // A null value becomes an empty cell, so a row never has fewer
                                // cells than the header.
                                string s = GetPropertyValueByColumnName(columnheader.UserFriendlyName, true, true) ?? "";
                                row.AppendFormat("<td>{0}</td>", System.Web.HttpUtility.HtmlEncode(s));
                            }
                        }
                        else
                        {
                            string s = GetPropertyValueByColumnName(columnheader.UserFriendlyName, true, true) ?? "";
                            if (!firstCellInRow)
                                row.Append(csvDelimiter);
                            // CSV values pass through HtmlEncode as well, so a character such as &
                            // is written as &amp;.
                            row.Append(System.Web.HttpUtility.HtmlEncode(s));
                            firstCellInRow = false;
                        }
                    }
                }

                // Custom CDR fields that are not among the shown columns are added after them, in
                // the order of _notDisplayedCustomCdrFields. A field missing from this call gives
                // an empty value, which keeps the columns aligned. If a name appears twice,
                // FirstOrDefault takes the first match.
                foreach (string column in _notDisplayedCustomCdrFields)
                {
                    string value = "";
                    if (CustomCdrFields != null)
                    {
                        CustomCdrField ccf = CustomCdrFields.FirstOrDefault(x => x.FieldName == column);
                        if (ccf != null)
                        {
                            value = ccf.FieldValue;
                        }
                    }
                    if (csvDelimiter == null)
                    {
                        row.AppendFormat("<td>{0}</td>", System.Web.HttpUtility.HtmlEncode(value));
                    }
                    else
                    {
                        if (!firstCellInRow)
                            row.Append(csvDelimiter);
                        row.Append(System.Web.HttpUtility.HtmlEncode(value));
                        firstCellInRow = false;
                    }
                }

                // The tenant column follows DisplayTenantIdHeader. Here TenantId is HTML-encoded
                // in the HTML branch and written as it is in the CSV branch.
                if (WebThreadContext.DisplayTenantIdHeader)
                {
                    if (csvDelimiter == null)
                    {
                        row.AppendFormat("<td>{0}</td>", System.Web.HttpUtility.HtmlEncode(TenantId));
                    }
                    else
                    {
                        if (!firstCellInRow)
                            row.Append(csvDelimiter);
                        row.Append(TenantId);
                        firstCellInRow = false;
                    }
                }

                if (Logs.LogLevel_flag_trace)
                {
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Trace, "<< GetTableRow CallerId={0} returns\r\n{1}", CallerId, row);
                }
                return row.ToString();
            }
            catch (Exception ex)
            {
                // A failing row is logged and returned as an empty string, so one bad call does
                // not stop the rest of the table from rendering.
                Logs.OnException(ex, this, "failed to render call HTML for table Web UI", true);
                return "";
            }
        }

        /// <summary>
        /// This property is how the web table gets a row. It always passes a null delimiter for
        /// HTML and uses ColumnsForWebUI.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                StringBuilder row = new StringBuilder();
                row.Append("<tr>");
                // This is always HTML with the columns of the web user's tenant.
                row.Append(GetTableRow(null, ColumnsForWebUI));
                row.Append("</tr>");
                return row.ToString();
            }
        }

        /// <summary>
        /// CallId serves as the row identity the table uses for this element.
        /// </summary>
        string IDataElementForHtmlTable.Id
        {
            get
            {
                return CallId;
            }
        }

        /// <summary>
        /// Each read of the property builds a new DelegateCommand. When run, it first asserts web
        /// API write access, then enqueues the disposal on StaticObjects.Processor instead of
        /// disposing on the web thread. The null and disposed check is repeated inside the queued
        /// action because the call may end between queuing and running. The call is released with
        /// StatusCode.OK as an internal cause.
        /// </summary>
        public ICommand Disconnect
        {
            get
            {
                return new DelegateCommand
                (() =>
                    {
                        WebThreadContext.AssertWriteAccessForWebAPI();
                        StaticObjects.Processor.Enqueue
                        (() =>
                           {
                               if (_sipCall != null
                                   && !_sipCall.IsDisposed
                                   )
                               {
                                   _sipCall.DisposeOnInternalCause(SeldaLix.StatusCode.OK, null);
                               }
                           }
                        , false
                        );
                    }
                );
            }
        }

        /// <summary>
        /// Starts as null and can be assigned only inside this class.
        /// </summary>
        public LinkedList<SipCall.RoutingBillingLogMessage> RoutingBillingLogMessages { get; private set; } = null;

        public string RoutingBillingLogMessagesHtml
        {
            get
            {
                // A null or empty list gives an explanatory message instead of an empty table.
                if (RoutingBillingLogMessages == null || RoutingBillingLogMessages.Count == 0)
                {
                    return "[not available in RAM memory - please increase setting MaxMemoryCdrCallsCount] " +
                        "<i>the log is stored in RAM for performance reasons, and gets erased for old calls or after software restart</i>"
                        ;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("<table>");
                foreach (var m in RoutingBillingLogMessages)
                {
                    // Each message becomes one row: red for Error level and black otherwise, with
                    // the time in yy-MM-dd HH:mm:ss format and the message text HTML-encoded.
                    sb.AppendFormat("<tr style='color: {0}'><td>{1:yy-MM-dd HH:mm:ss}</td><td>{2}</td></tr>", m.Level == LogLevel.Error ? "red" : "black", m.Time, HttpUtility.HtmlEncode(m.Message));
                }
                sb.Append("</table>");
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// ComVisible(false) keeps this type hidden from COM. The addresses and ports can only be set
    /// inside the class, while MediaDirection has a public setter. The ports are nullable, so a
    /// missing port can be told apart from 0.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class RtpStreamStatisticsViewModel : BaseNotify
    {
        public string SourceAddress { get; private set; }

        public int? SourcePort { get; private set; }

        public string DestinationAddress { get; private set; }

        public int? DestinationPort { get; private set; }

        public MediaDirection? MediaDirection { get; set; }
    }
}
