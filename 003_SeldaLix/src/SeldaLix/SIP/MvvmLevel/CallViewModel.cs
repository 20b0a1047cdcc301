/*
 * Writes 16-bit mono 8000 Hz PCM samples to a WAV file, maps a column or boolean-expression symbol
 * name to one typed call property, and builds HTML or CSV table headers for call and CDR lists.
 * The string overload of GetPropertyValueByColumnName wraps the typed overload and turns whichever
 * value it produced into text, with one format for the GUI and another for boolean expressions.
 * GetTableHeader walks a column list and stores in _notDisplayedCustomCdrFields the custom CDR
 * fields that no column covers, so they are appended as extra header cells. The HTML header
 * property feeds GetTableHeader with per-tenant column copies from ColumnsForWebUI. A static
 * helper renders a link that shows or hides an HTML5 audio player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using SeldaLix;
using SeldaLix.Softswitch;
using SeldaLix.WebServer;
using SeldaLix.VoipStatus;

namespace SeldaLix.SIP.MvvmLevel
{
    public partial class CallViewModel: BaseNotify, IDataElementForHtmlTable
    {
        #region Save files

        /// <summary>
        /// Writes a RIFF/WAVE file in three parts: the RIFF header, a 16-byte PCM "fmt " chunk for
        /// mono 16-bit 8000 Hz audio, and a "data" chunk holding the samples. BinaryWriter always
        /// writes little-endian, which is the byte order WAV expects. For example, 8000 samples
        /// make one second of audio and 16000 data bytes.
        /// </summary>
        private void SaveToWavFile(string fileName, short[] pcmData)
        {
            // A null sample array is treated as empty, so a header-only file with a zero data
            // length is still written.
            if (pcmData == null)
                pcmData = new short[0];

            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.mvvm, this.CallId, LogLevel.Debug, ">> CallViewModel.SaveToWavFile({0}, {1} bytes)", fileName, pcmData.Length);

            // The target directory is created first, because File.OpenWrite throws when the
            // directory does not exist.
            Log.CreateSubdirectories(Path.GetDirectoryName(fileName));

            // File.OpenWrite opens an existing file without truncating it.
            using (FileStream fs = File.OpenWrite(fileName))
            {
                // Truncating is needed here. Without it, rewriting a longer existing file would
                // leave its old trailing bytes after the new, shorter content.
                fs.SetLength(0);

                // With ASCII encoding, each char of the chunk tags becomes one byte. Writing a
                // char[] adds no length prefix, unlike Write(string), so "RIFF", "WAVEfmt " and
                // "data" take exactly 4, 8 and 4 bytes.
                BinaryWriter bw = new BinaryWriter(fs, Encoding.ASCII);
                bw.Write("RIFF".ToCharArray());
                bw.Write((int)(pcmData.Length * sizeof(short) + 40));	// File length - 8, which is 4 bytes for format field (0196) and 36 bytes of following sub-chunks (0220)
                bw.Write("WAVEfmt ".ToCharArray());

                // The samples are shorts, so this gives 2 * 8 = 16 bits per sample.
                int bitsPerSample = sizeof(short)*8;
                // 16 is the size of a plain PCM fmt chunk with no extension bytes.
                int subchunk1Size = 16; //PCM
                bw.Write(subchunk1Size);   //  s3 Subchunk1Size		
                // Format code 1 means uncompressed PCM; the channel count 1 on the next line means
                // mono.
                bw.Write((short)1);    // Audio format
                bw.Write((short)1);    // Num channels
                bw.Write(8000);        // Сэмплов в секунду (частота дискретизации)
                // For mono 16-bit audio this is 8000 * 2 = 16000 bytes per second.
                bw.Write(8000 * sizeof(short));  // Байт в секунду = SampleRate * NumChannels * BitsPerSample/8
                // One frame is a single 2-byte sample, because there is only one channel.
                bw.Write((short)(1 * sizeof(short))); // BlockAlign=NumChannels*BitsPerSample/8
                bw.Write((short)bitsPerSample);

                bw.Write("data".ToCharArray());
                // The data size is the sample count times 2, so 160 samples give 320.
                bw.Write((int)(pcmData.Length * sizeof(short)));	// Записано байт в дата
                // Each sample is written as two little-endian bytes, in the order given.
                foreach (short s in pcmData)
                {
                    bw.Write(s);
                }
                // Flush pushes everything written so far into the FileStream before it is closed.
                // The writer itself is never disposed.
                bw.Flush();
                fs.Close();
            }

        }
        /// <summary>
        /// Collapsed while _uasToUacRtpPackets is null and Visible for any non-null value. The
        /// getter checks only that field.
        /// </summary>
        public Visibility SaveCalledPacketsToWavFileVisibility
        {
            get 
            {
                if (_uasToUacRtpPackets == null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion

        #region GetPropertyValueByColumnName

        /// <summary>
        /// Resolves one normalized name to at most one typed out value, chosen by a switch over
        /// fixed names. Names not in the switch go first to the CDR's CSV fields and then to
        /// CustomCdrFields. If nothing matches, every out stays null, and callers tell "not found"
        /// apart by that.
        /// </summary>
        public void GetPropertyValueByColumnName(string userFriendlyColumnName_or_BoolExpressionSymbolName, bool tryToGetCustomCdrFieldAsDouble, out string callPropertyValueAsString, out int? callPropertyValueAsInt, out TimeSpan? callPropertyValueAsTimeSpan, out DateTime? callPropertyValueAsDateTime, out double? callPropertyValueAsDouble)
        {
            // Every out is reset first, so that at most one ends up non-null. The string overload
            // relies on this.
            callPropertyValueAsString = null;
            callPropertyValueAsInt = null;
            callPropertyValueAsTimeSpan = null;
            callPropertyValueAsDateTime = null;
            callPropertyValueAsDouble = null;

            // The lowering uses en-US, so the result does not depend on the machine culture.
            // Underscores become spaces, so "Answer_Delay" and "answer delay" both reach the
            // "answer delay" case. A null name throws here.
            userFriendlyColumnName_or_BoolExpressionSymbolName = userFriendlyColumnName_or_BoolExpressionSymbolName.ToLower(StaticObjects.CultureInfoEnUs).Replace("_", " ");
            switch (userFriendlyColumnName_or_BoolExpressionSymbolName)
            {
                case "direction":
                    callPropertyValueAsString = Direction;
                    break;
                // Several cases have aliases that map to the same property. For this one, the
                // value is also written to the trace log when trace logging is on.
                case "callerid":
                case "cli":
                    callPropertyValueAsString = CallerId;
                    if (Logs.LogLevel_flag_trace == true)
                    {
                        Logs.WriteToLog(LogModule.ssk, null, LogLevel.Trace, "@GetPropertyValueByColumnName CallerId={0}", CallerId);
                    }
                    break;
                case "calledid":
                case "cld":
                    callPropertyValueAsString = CalledId;
                    break;
                case "cld orig":
                    callPropertyValueAsString = CalledIdOrig;
                    break;
                case "cld description":
                    callPropertyValueAsString = CalledIdDescription;
                    break;
                case "direction/callerid/calledid":
                    callPropertyValueAsString = DirectionCallerCalledId;
                    break;
                case "test id":
                case "dialercampaignid":
                    callPropertyValueAsString = TestId;
                    break;

                // The release cause enum is cast to int, so it comes out as a number and not as a
                // name.
                case "disconnection status":
                    callPropertyValueAsInt = (int)SipCallReleaseCause;
                    break;
                case "released by":
                    callPropertyValueAsString = ReleasedBy;
                    break;

                // The delays are returned as TimeSpans. The string overload renders them as
                // milliseconds for expressions and as formatted text for the GUI.
                case "answer delay":
                    callPropertyValueAsTimeSpan = CallAnswerDelay;
                    break;
                case "100 delay":
                    callPropertyValueAsTimeSpan = CallTryingDelay;
                    break;
                case "180 delay":
                    callPropertyValueAsTimeSpan = CallRingingDelay;
                    break;
                case "183 delay":
                    callPropertyValueAsTimeSpan = CallSessionProgressDelay;
                    break;
                case "180/183 delay":
                    callPropertyValueAsTimeSpan = CallRingingOrSessionProgressDelay;
                    break;

                case "sip callid":
                case "sip call-id":
                    callPropertyValueAsString = CallId;
                    break;
                case "callerip":
                    callPropertyValueAsString = CallerIpAddress;
                    break;
                case "calledip":
                    callPropertyValueAsString = CalledIpAddress;
                    break;		
                case "audio signal delay":
                    callPropertyValueAsTimeSpan = Signal24dBDelay;
                    break;

                // Timestamps are returned as DateTimes. The string overload formats them as
                // yy-MM-dd HH:mm:ss.fff.
                case "created time":
                    callPropertyValueAsDateTime = DateCreated;
                    break;
                case "answered time":
                    callPropertyValueAsDateTime = DateAnswered;
                    break;
                case "destroyed time":
                    callPropertyValueAsDateTime = DateDestroyed;
                    break;
                case "answered duration":
                    callPropertyValueAsTimeSpan = AnsweredDuration;
                    break;

                case "current calls (avg)":
                    callPropertyValueAsDouble = AverageCurrentCalls;
                    break;
                case "calls per second (avg)":
                    callPropertyValueAsDouble = AverageCPS;
                    break;

                // The codec is whatever PayloadType.ToString() yields.
                case "codec":
                    callPropertyValueAsString = PayloadType.ToString();
                    break;

                case "caller ssrc":
                    callPropertyValueAsString = CallerToCalledRtpStreamSsrcString;
                    break;
                case "called ssrc":
                    callPropertyValueAsString = CalledToCallerRtpStreamSsrcString;
                    break;

                // A "caller" metric reads the caller-to-called RTP stream and a "called" metric
                // reads the called-to-caller stream. Each metric accepts a dotted and an undotted
                // spelling.
                case "caller g107 rfactor":
                case "caller g.107 r-factor":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamG107R;
                    break;
                case "called g107 rfactor":
                case "called g.107 r-factor":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamG107R;
                    break;

                case "caller g107 mos":
                case "caller g.107 mos":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamG107MOS;
                    break;
                case "called g107 mos":
                case "called g.107 mos":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamG107MOS;
                    break;

                case "caller lost packets":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamLostPacketsPercentage;
                    break;
                case "called lost packets":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamLostPacketsPercentage;
                    break;

                case "caller max rfc3550 jitter":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamMaxRfc3550Jitter;
                    break;
                case "called max rfc3550 jitter":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamMaxRfc3550Jitter;
                    break;
                case "caller mean rfc3550 jitter":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamMeanRfc3550Jitter;
                    break;
                case "called mean rfc3550 jitter":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamMeanRfc3550Jitter;
                    break;
                case "caller max delta":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamMaxDelta;
                    break;
                case "called max delta":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamMaxDelta;
                    break;
                case "caller max instant jitter":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamMaxInstantJitter;
                    break;
                case "called max instant jitter":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamMaxInstantJitter;
                    break;

                case "caller dscp":
                    callPropertyValueAsString = CallerToCalledRtpStreamDscpStr;
                    break;
                case "called dscp":
                    callPropertyValueAsString = CalledToCallerRtpStreamDscpStr;
                    break;

                case "caller packet time":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamPacketTime;
                    break;
                case "called packet time":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamPacketTime;
                    break;

                case "caller nonsilent duration":
                case "caller non-silent duration":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamNonSilentDuration;
                    break;
                case "called nonsilent duration":
                case "called non-silent duration":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamNonSilentDuration;
                    break;

                case "caller rtp delay":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamFirstPacketDelayMs;
                    break;
                case "called rtp delay":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamFirstPacketDelayMs;
                    break;
                case "rtcp max rtt":
                    callPropertyValueAsDouble = RtcpMaxRtt;
                    break;
                case "rtcp caller packet loss":
                    callPropertyValueAsDouble = RtcpCallerPacketLoss;
                    break;

                case "rtcp called packet loss":
                    callPropertyValueAsDouble = RtcpCalledPacketLoss;
                    break;
                case "rtcp caller jitter":
                    callPropertyValueAsDouble = RtcpCallerJitter;
                    break;
                case "rtcp called jitter":
                    callPropertyValueAsDouble = RtcpCalledJitter;
                    break;

                case "rtp rx discarded":
                    callPropertyValueAsString = RtpRxPacketsDiscardedString;
                    break;

                case "sdp rtp caller delay":
                    callPropertyValueAsDouble = CallerToCalledRtpStreamAfterSdpnDelayMs;
                    break;
                case "sdp rtp called delay":
                    callPropertyValueAsDouble = CalledToCallerRtpStreamAfterSdpnDelayMs;
                    break;

                case "mixed recording":
                    callPropertyValueAsString = MixedRecorderFileName;
                    break;
                case "rx recording":
                    callPropertyValueAsString = RxDebugRecorderFileName;
                    break;
                case "tx recording":
                    callPropertyValueAsString = TxDebugRecorderFileName;
                    break;

                case "active media peak":
                    callPropertyValueAsDouble = ActiveMediaPeakSignalLevelDb;
                    break;

                case "rtp stream":
                    callPropertyValueAsString = string.Format(CallerToCalledRtpAddressesAndPorts);
                    break;

                case "tenantid":
                    callPropertyValueAsString = TenantId;
                    break;
                case "originatorid":
                    callPropertyValueAsString = OriginatorId;
                    break;
                case "terminatorid":
                    callPropertyValueAsString = TerminatorId;
                    break;

                // The decimal minutes go through double into a TimeSpan. For example, 1.5 becomes
                // 90 seconds, which StrFromTimeSpan then renders.
                case "billed duration":
                    callPropertyValueAsString = TimeSpanConvertor.StrFromTimeSpan(TimeSpan.FromMinutes((double)this.BilledDurationInMinutes), false, true);
                    break;
                // The result is minutes:seconds, with the seconds padded to two digits. For 2.5
                // minutes, totalSeconds is 150, the cast truncates the minutes to 2, and 150 % 60
                // = 30, giving "2:30". For 0.75 the result is "0:45".
                case "terminator billed duration":
                    int totalSeconds = (int)(this.BilledTerminatorDurationInMinutes2 * 60);
                    callPropertyValueAsString = string.Format("{0}:{1:D2}", (int)this.BilledTerminatorDurationInMinutes2, totalSeconds % 60);
                    break;
                case "billed rate":
                    callPropertyValueAsDouble = (double)BilledRatePerMinute;
                    break;
                // When both values are non-zero, duration 1.5 at rate 0.02 renders as
                // "1.50min*0.0200 = 0.0300". With no rate it gives just "1.50min". A zero duration
                // gives an empty string, which is non-null, so the string overload returns "" and
                // not null.
                case "originator billing info":
                    if (BilledDurationInMinutes != 0m && BilledRatePerMinute != 0m)
                        callPropertyValueAsString = string.Format("{0:0.00}min*{1:0.0000} = {2:0.0000}", BilledDurationInMinutes, BilledRatePerMinute, BilledDurationInMinutes * BilledRatePerMinute);
                    else if (BilledDurationInMinutes != 0m)
                        callPropertyValueAsString = string.Format("{0:0.00}min", BilledDurationInMinutes);
                    else
                        callPropertyValueAsString = string.Empty;
                    break;
                // This case follows the same three-way rule as the originator billing info, but
                // uses the terminator duration and TerminatorRatePerMinute.
                case "terminator billing info":
                    if (BilledTerminatorDurationInMinutes2 != 0m && TerminatorRatePerMinute != 0m)
                        callPropertyValueAsString = string.Format("{0:0.00}min*{1:0.0000} = {2:0.0000}", BilledTerminatorDurationInMinutes2, TerminatorRatePerMinute, BilledTerminatorDurationInMinutes2 * TerminatorRatePerMinute);
                    else if (BilledTerminatorDurationInMinutes2 != 0m)
                        callPropertyValueAsString = string.Format("{0:0.00}min", BilledTerminatorDurationInMinutes2);
                    else
                        callPropertyValueAsString = string.Empty;
                    break;
                case "gatewayid":
                    callPropertyValueAsString = GatewayId;
                    break;
                case "iccid":
                    callPropertyValueAsString = SimIccid;
                    break;
                case "imsi":
                    callPropertyValueAsString = SimImsi;
                    break;
                case "channel":
                    callPropertyValueAsString = GatewayChannelId;
                    break;
                case "imei":
                    callPropertyValueAsString = GatewayChannelImei;
                    break;
                case "lac":
                    callPropertyValueAsString = GatewayChannelLac;
                    break;
                case "cellid":
                    callPropertyValueAsString = GatewayChannelCellId;
                    break;
                default:
                    // The CDR's own column names (CdrViewModel.GetColumns) give the column's raw CSV value.
                    if (CdrViewModel.TryGetCsvField(this, userFriendlyColumnName_or_BoolExpressionSymbolName, out callPropertyValueAsString))
                        break;
                    // Custom CDR fields are searched only when the CSV lookup did not handle the
                    // name.
                    if (CustomCdrFields != null)
                    {
                        // FieldName is compared ordinally against the name that was already
                        // lowered and had its underscores replaced, so only field names written in
                        // that form match. The first match wins.
                        var v = CustomCdrFields.FirstOrDefault(x => x.FieldName == userFriendlyColumnName_or_BoolExpressionSymbolName);
                        if (v != null)
                        {
                            double parsedDouble;
                            // The value becomes a double only when the caller asks for it and
                            // DoubleEx.TryParse accepts the text, as with "12.5" → 12.5. Otherwise
                            // the raw text is returned as the string value.
                            if (tryToGetCustomCdrFieldAsDouble == true &&
                                DoubleEx.TryParse(v.FieldValue, out parsedDouble))
                                callPropertyValueAsDouble = parsedDouble;
                            else
                                callPropertyValueAsString = v.FieldValue;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Calls the typed overload and turns the one value found into text, checking string,
        /// double, int, TimeSpan and then DateTime. It returns null when nothing matched. A true
        /// flag formats for display; false gives raw numbers for boolean expressions.
        /// </summary>
        public string GetPropertyValueByColumnName(string userFriendlyColumnName_or_BoolExpressionSymbolName, bool stringFormatForGuiOrForBooleanExpression = true, bool tryToGetCustomCdrFieldAsDouble = true)
        {
            string callPropertyValueAsString = null;
            int? callPropertyValueAsInt = null;
            TimeSpan? callPropertyValueAsTimeSpan = null;
            DateTime? callPropertyValueAsDateTime = null;
            double? callPropertyValueAsDouble = null;
            GetPropertyValueByColumnName(userFriendlyColumnName_or_BoolExpressionSymbolName, tryToGetCustomCdrFieldAsDouble,
                                        out callPropertyValueAsString, out callPropertyValueAsInt, out callPropertyValueAsTimeSpan, out callPropertyValueAsDateTime, out callPropertyValueAsDouble);
            // A string, even an empty one, is returned as it is and takes priority over the other
            // types.
            if (callPropertyValueAsString != null)
                return callPropertyValueAsString;
            else if (callPropertyValueAsDouble != null)
            {
                // For expressions, the double uses its full ToString() in the current culture. For
                // the GUI it is rounded to two decimals, so 3.14159 becomes "3.14".
                if (stringFormatForGuiOrForBooleanExpression == false)
                    return ((double)callPropertyValueAsDouble).ToString();
                else
                    return string.Format("{0:0.00}", (double)callPropertyValueAsDouble);
            }
            else if (callPropertyValueAsInt != null)
                return ((int)callPropertyValueAsInt).ToString();
            else if (callPropertyValueAsTimeSpan != null)
            {
                // For expressions, a TimeSpan becomes total milliseconds, so 1.5 seconds gives
                // "1500". The GUI gets the StrFromTimeSpan text instead.
                if (stringFormatForGuiOrForBooleanExpression == false)
                    return ((TimeSpan)callPropertyValueAsTimeSpan).TotalMilliseconds.ToString();
                else
                    return TimeSpanConvertor.StrFromTimeSpan((TimeSpan)callPropertyValueAsTimeSpan, true, true);
            }
            else if (callPropertyValueAsDateTime != null)
                return string.Format("{0:yy-MM-dd HH:mm:ss.fff}", (DateTime)callPropertyValueAsDateTime);
            else
                return null;
        }

        #endregion

        #region GetTableHeader
		/// <summary>
		/// A null csvDelimiter produces a string of HTML &lt;th&gt; cells; any other value produces
		/// one CSV header line that uses it as the separator. In the current-calls web mode, the
		/// columns and the delimiter are ignored.
		/// </summary>
		public string GetTableHeader(string csvDelimiter, List<CdrDataGridColumnVisibilityManager.ColumnViewModel> columns = null)
        {
            // In the current-calls web mode, the header is fixed and does not depend on the column
            // list.
            if (CallViewModel.DisplayMode == DisplayModes.CurrentCallsForStatusWebUI)
            {
                // This header has eight cells. The terminator label changes when SIM management is
                // on, and multitenant admins get a ninth "Tenant" cell.
                return "<th>CLI</th><th>CLD</th><th>Created</th><th>Duration</th><th><span title='Originator Rate'>Rate</span></th><th>Margin</th>" + 
                    "<th>Originator</th>" + 
                    (ProductInfo.EnableSimManagement ? "<th>Term./Gw:ch.</th>" : "<th>Terminator</th>") + (WebThreadContext.CurrentUserIsMultitenantAdmin ? "<th>Tenant</th>" : "");
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                // HTML mode starts with an empty cell that sits above a leading column in each
                // row.
                if (csvDelimiter == null)
                    sb.Append("<th></th>");
                // The set starts with every custom CDR field name, and names covered by a column
                // are then removed. The set lives in an instance field, not a local, and is
                // rebuilt on every call.
                _notDisplayedCustomCdrFields = new HashSet<string>();
                if (this.CustomCdrFields != null)
                    foreach (CustomCdrField v in this.CustomCdrFields)
                        _notDisplayedCustomCdrFields.Add(v.FieldName);
                // When no columns are passed, the main view model's boolean-expression symbol
                // columns are used. This also covers ColumnsForWebUI returning null.
                foreach (CdrDataGridColumnVisibilityManager.ColumnViewModel mvm in columns ?? MainViewModel.Instance.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns)
                {
                    if (mvm.IsVisible)
                    {
                        // In CSV mode, the delimiter goes before every name except the first,
                        // because the builder is empty only then. With ";" and columns A and B,
                        // the result is "A;B".
                        if (csvDelimiter == null)
                            sb.AppendFormat("<th>{0}</th>", mvm.UserFriendlyName);
                        else
                            sb.AppendFormat("{0}{1}", sb.Length > 0 ? csvDelimiter : "", mvm.UserFriendlyName);
                    }
                    // A name is removed whether or not its column is visible. So a custom field
                    // whose column is hidden is not added back below.
                    _notDisplayedCustomCdrFields.Remove(mvm.UserFriendlyName);
                }
                // The remaining custom fields come after the columns. HashSet enumeration order is
                // not guaranteed to follow CustomCdrFields.
                foreach (string fieldName in _notDisplayedCustomCdrFields)
                {
                    if (csvDelimiter == null)
                        sb.AppendFormat("<th>{0}</th>", fieldName);
                    else
                        sb.AppendFormat("{0}{1}", sb.Length > 0 ? csvDelimiter : "", fieldName);
                }
                // When the TenantId header is needed, it is always the last cell.
                if (WebThreadContext.DisplayTenantIdHeader == true)
                {
                    if (csvDelimiter == null)
                        sb.Append("<th>TenantId</th>");
                    else
                        sb.AppendFormat("{0}TenantId", sb.Length > 0 ? csvDelimiter : "");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The CDR columns as the web user's tenant (the admin's: "") shows them: copies with the
        /// tenant's visibility (TenantViewModel.IsCdrColumnVisible, /CDRColumns.html).
        /// </summary>
        static List<CdrDataGridColumnVisibilityManager.ColumnViewModel> ColumnsForWebUI
        {
            get
            {
                // Without a current web tenant, the tenant with id "" is used.
                var tenant = WebThreadContext.CurrentTenantCLnullable ?? MainViewModel.Instance.Tenants.GetTenantById("", true);
                // New ColumnViewModel objects are built from each tenant column's Id and Visible,
                // so the header works on detached copies. A null tenant yields null, and
                // GetTableHeader then falls back to its default columns.
                return tenant?.CdrColumnsForWebUI.Select(x => new CdrDataGridColumnVisibilityManager.ColumnViewModel { UserFriendlyName = x.Id, IsVisible = x.Visible }).ToList();
            }
        }

        /// <summary>
        /// This explicit interface member is reachable only through an IDataElementForHtmlTable
        /// reference. It wraps the HTML-mode header for the web tenant's columns in a single table
        /// row.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<tr>");
                sb.Append(GetTableHeader(null, ColumnsForWebUI));
                sb.Append("</tr>");
                return sb.ToString();
            }
        }
        #endregion

        /// <summary>
        /// Builds a link whose click toggles a hidden span that holds an HTML5 audio player for a
        /// WAV URL. The format arguments fill in {0} as the URL, {1} as the link tooltip, {2} as
        /// the link text and {3} as the span id.
        /// </summary>
        private static string RenderPlayRecordingHtml5(string audioFileUrl, string text, string comments)
        {
            // Each call gets a new GUID as the span id. Several players on one page then toggle
            // only their own span.
            string spanId = Guid.NewGuid().ToString();
           
           return string.Format(
                "<a title='{1}' onclick='s3_ToggleVisibility(\"{3}\")' style='cursor: pointer; text-decoration: underline')'>{2}</a>" + 
                "<span id='{3}' style='display: none'><br/><audio controls>" + 
                " <source src='{0}' type='audio/wav' >Your browser does not support the audio element</audio></span>&nbsp;",
                    audioFileUrl, 
                    comments,
                    text,
                    spanId
                    );
        }

    }
}
