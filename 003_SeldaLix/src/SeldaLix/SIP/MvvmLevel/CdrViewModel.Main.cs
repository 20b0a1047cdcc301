using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// The CDR: calls that ended are kept in memory (MemoryCalls, the newest last), shown
	/// (DisplayedCalls) and appended to daily CSV files in the CDR folder
	/// (BaseDirectory/Logs/CDR/yyyy_MM_dd.csv, by the UTC day the call ended; the first line of a
	/// file is its header).
	/// </summary>
	public partial class CdrViewModel
	{
		public enum ColumnDataType
		{
			DatetimeNull,
			Varchar255Null,
			Int32Null,
			Float64Null,
			DecimalNull
		}

		public class Column
		{
			public ColumnDataType DataType { get; set; }
			public string Name { get; set; }
		}

		public const string ColumnName_Answer_Delay = "Answer_Delay";
		public const string ColumnName_Answered = "Answered";
		public const string ColumnName_Answered_Duration = "Answered_Duration";
		public const string ColumnName_Billed_Duration = "Billed_Duration";
		public const string ColumnName_Billed_Rate = "Billed_Rate";
		public const string ColumnName_Billed_Terminator_Duration = "Billed_Terminator_Duration";
		public const string ColumnName_CalledId = "CalledId";
		public const string ColumnName_CalledIdOrig = "CalledIdOrig";
		public const string ColumnName_CalledId_Description = "CalledId_Description";
		public const string ColumnName_CalledIp = "CalledIp";
		public const string ColumnName_CallerId = "CallerId";
		public const string ColumnName_CallerIp = "CallerIp";
		public const string ColumnName_Created = "Created";
		public const string ColumnName_Destroyed = "Destroyed";
		public const string ColumnName_Direction = "Direction";
		public const string ColumnName_DisconnectionCode = "DisconnectionCode";
		public const string ColumnName_GatewayChannelCellId = "GatewayChannelCellId";
		public const string ColumnName_GatewayChannelId = "GatewayChannelId";
		public const string ColumnName_GatewayChannelImei = "GatewayChannelImei";
		public const string ColumnName_GatewayChannelLac = "GatewayChannelLac";
		public const string ColumnName_GatewayId = "GatewayId";
		public const string ColumnName_OriginatorId = "OriginatorId";
		public const string ColumnName_RTCP_Called_Jitter_Max = "RTCP_Called_Jitter_Max";
		public const string ColumnName_RTCP_Called_Jitter_Mean = "RTCP_Called_Jitter_Mean";
		public const string ColumnName_RTCP_Called_LostPackets = "RTCP_Called_LostPackets";
		public const string ColumnName_RTCP_Caller_Jitter_Max = "RTCP_Caller_Jitter_Max";
		public const string ColumnName_RTCP_Caller_Jitter_Mean = "RTCP_Caller_Jitter_Mean";
		public const string ColumnName_RTCP_Caller_LostPackets = "RTCP_Caller_LostPackets";
		public const string ColumnName_RTCP_RTT_Max = "RTCP_RTT_Max";
		public const string ColumnName_RTCP_RTT_Mean = "RTCP_RTT_Mean";
		public const string ColumnName_RTP_Called_Address = "RTP_Called_Address";
		public const string ColumnName_RTP_Called_DSCP = "RTP_Called_DSCP";
		public const string ColumnName_RTP_Called_Delay = "RTP_Called_Delay";
		public const string ColumnName_RTP_Called_G107MOS = "RTP_Called_G107MOS";
		public const string ColumnName_RTP_Called_G107R = "RTP_Called_G107R";
		public const string ColumnName_RTP_Called_LostPackets = "RTP_Called_LostPackets";
		public const string ColumnName_RTP_Called_MaxDelta = "RTP_Called_MaxDelta";
		public const string ColumnName_RTP_Called_MaxRfc3550Jitter = "RTP_Called_MaxRfc3550Jitter";
		public const string ColumnName_RTP_Called_MeanRfc3550Jitter = "RTP_Called_MeanRfc3550Jitter";
		public const string ColumnName_RTP_Called_MinDelta = "RTP_Called_MinDelta";
		public const string ColumnName_RTP_Called_NonSilentPercentage = "RTP_Called_NonSilentPercentage";
		public const string ColumnName_RTP_Called_PacketTime = "RTP_Called_PacketTime";
		public const string ColumnName_RTP_Called_PacketsCount = "RTP_Called_PacketsCount";
		public const string ColumnName_RTP_Called_Port = "RTP_Called_Port";
		public const string ColumnName_RTP_Called_SSRC = "RTP_Called_SSRC";
		public const string ColumnName_RTP_Caller_Address = "RTP_Caller_Address";
		public const string ColumnName_RTP_Caller_DSCP = "RTP_Caller_DSCP";
		public const string ColumnName_RTP_Caller_Delay = "RTP_Caller_Delay";
		public const string ColumnName_RTP_Caller_G107MOS = "RTP_Caller_G107MOS";
		public const string ColumnName_RTP_Caller_G107R = "RTP_Caller_G107R";
		public const string ColumnName_RTP_Caller_LostPackets = "RTP_Caller_LostPackets";
		public const string ColumnName_RTP_Caller_MaxDelta = "RTP_Caller_MaxDelta";
		public const string ColumnName_RTP_Caller_MaxRfc3550Jitter = "RTP_Caller_MaxRfc3550Jitter";
		public const string ColumnName_RTP_Caller_MeanRfc3550Jitter = "RTP_Caller_MeanRfc3550Jitter";
		public const string ColumnName_RTP_Caller_MinDelta = "RTP_Caller_MinDelta";
		public const string ColumnName_RTP_Caller_NonSilentPercentage = "RTP_Caller_NonSilentPercentage";
		public const string ColumnName_RTP_Caller_PacketTime = "RTP_Caller_PacketTime";
		public const string ColumnName_RTP_Caller_PacketsCount = "RTP_Caller_PacketsCount";
		public const string ColumnName_RTP_Caller_Port = "RTP_Caller_Port";
		public const string ColumnName_RTP_Caller_SSRC = "RTP_Caller_SSRC";
		public const string ColumnName_RTP_Codec = "RTP_Codec";
		public const string ColumnName_RTP_CodecSampleRate = "RTP_CodecSampleRate";
		public const string ColumnName_RTP_RX_PacketsDiscarded = "RTP_RX_PacketsDiscarded";
		public const string ColumnName_RTP_RX_PacketsDiscarded_Duplicated = "RTP_RX_PacketsDiscarded_Duplicated";
		public const string ColumnName_RTP_RX_PacketsDiscarded_Early = "RTP_RX_PacketsDiscarded_Early";
		public const string ColumnName_RTP_RX_PacketsDiscarded_Error = "RTP_RX_PacketsDiscarded_Error";
		public const string ColumnName_RTP_RX_PacketsDiscarded_Late = "RTP_RX_PacketsDiscarded_Late";
		public const string ColumnName_RTP_RX_PacketsTotal = "RTP_RX_PacketsTotal";
		public const string ColumnName_Recorded_Mix_FileName = "Recorded_Mix_FileName";
		public const string ColumnName_Recorded_RX_FileName = "Recorded_RX_FileName";
		public const string ColumnName_Recorded_TX_FileName = "Recorded_TX_FileName";
		public const string ColumnName_SDP_RTP_Called_Delay = "SDP_RTP_Called_Delay";
		public const string ColumnName_SDP_RTP_Caller_Delay = "SDP_RTP_Caller_Delay";
		public const string ColumnName_SimIccid = "SimIccid";
		public const string ColumnName_SimImsi = "SimImsi";
		public const string ColumnName_SipCallId = "SipCallId";
		public const string ColumnName_TenantId = "TenantId";
		public const string ColumnName_TerminatorId = "TerminatorId";
		public const string ColumnName_Terminator_Rate = "Terminator_Rate";
		public const string ColumnName_Test_ID = "Test_ID";
		public const string ColumnName_avDelay = "avDelay";
		public const string ColumnName_avScore = "avScore";

		private static List<Column> _columns;

		public const string CsvDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";


		private readonly MainViewModel _mainViewModel;
		private readonly object _csvFileLock = new object();

		public CdrViewModel(MainViewModel mainViewModel)
		{
			_mainViewModel = mainViewModel;
			InitializeColumns();
			MaxDisplayedCallsCount = StaticObjects.GetSettingsIntValue(SettingsNames.MaxDisplayedCdrCallsCount, 1000);
			PerformanceChartXAxis = "Number of concurrent calls";
			PerformanceChartYAxis = "Max caller RFC3550 jitter (ms)";
		}

		/// <summary>
		/// Raised after a call is added to DisplayedCalls.
		/// </summary>
		public event Action CallsGuiUpdated;

		public LinkedList<CallViewModel> MemoryCalls { get; } = new LinkedList<CallViewModel>();
		public ObservableCollection<CallViewModel> DisplayedCalls { get; } = new ObservableCollection<CallViewModel>();

		/// <summary>
		/// The newest displayed calls, newest first (a copy).
		/// </summary>
		public List<CallViewModel> DisplayedCallsForWebUI
		{
			get
			{
				lock (MemoryCalls)
					return MemoryCalls.Reverse().Take(MaxDisplayedCallsCount).ToList();
			}
		}

		public int MaxDisplayedCallsCount { get; set; }

		/// <summary>
		/// The web user's CDR page filters and asynchronous loading of CSV CDR (see WebThreadContext).
		/// </summary>
		public WebUserCommonFields WebUserCommonFields { get { return WebThreadContext.WebUserCommonFields; } }

		/// <summary>
		/// Semicolon-separated tenant ids whose calls the web CDR view leaves out.
		/// </summary>
		public string FilterExcludeTenantIds { get; set; }

		public string PerformanceChartXAxis { get; set; }
		public string PerformanceChartYAxis { get; set; }

		/// <summary>
		/// Takes a call that ended: counts it as answered or failed, adds it to the calls of the
		/// stress parameters in force, keeps it in memory (at most MaxDisplayedCallsCount calls),
		/// shows it and writes its CSV line; without call measurements (EnableCallMeasurements
		/// false) it only counts it.
		/// </summary>
		public void AddDestroyedCall(CallViewModel call)
		{
			var m = _mainViewModel.MeasuredEffect;
			if (call.DateAnswered != null)
				m.AnsweredCallsCount++;
			else
				m.FailedCallsCount++;
			var p = _mainViewModel.OutgoingCallsStressParameters;
			if (p != null)
				lock (p.Calls)
					p.Calls.Add(call);
			if (!_mainViewModel.EnableCallMeasurements)
				return;
			lock (MemoryCalls)
			{
				MemoryCalls.AddLast(call);
				while (MemoryCalls.Count > Math.Max(MaxDisplayedCallsCount, 1))
					MemoryCalls.RemoveFirst();
			}
			_mainViewModel.TryBeginInvokeInGuiThread(() =>
			{
				DisplayedCalls.Add(call);
				while (DisplayedCalls.Count > Math.Max(MaxDisplayedCallsCount, 1))
					DisplayedCalls.RemoveAt(0);
				var h = CallsGuiUpdated;
				if (h != null)
					h();
			}, false);
			try
			{
				WriteCsvLine(call);
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, call.CallId, "writing CSV CDR");
			}
		}

		public static IEnumerable<string> GetColumnNames()
		{
			return (_columns ?? GetColumns()).Select(x => x.Name);
		}

		public static string CdrDirectory
		{
			get { return Path.Combine(StaticObjects.BaseDirectory, "Logs", "CDR"); }
		}

		private void WriteCsvLine(CallViewModel call)
		{
			string delimiter = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, CallXml.CallXmlEngine.CsvReader.DefaultCsvDelimiter);
			DateTime day = (call.DateDestroyed ?? _mainViewModel.DateTimeNowForCdr).ToUniversalTime();
			string fileName = Path.Combine(CdrDirectory, day.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".csv");
			var customFields = call.CustomCdrFields ?? new List<CustomCdrField>();
			lock (_csvFileLock)
			{
				Directory.CreateDirectory(CdrDirectory);
				var sb = new StringBuilder();
				if (!File.Exists(fileName))
					sb.AppendLine(string.Join(delimiter, GetColumnNames().Concat(customFields.Select(x => x.FieldName))));
				sb.AppendLine(string.Join(delimiter, GetCsvFields(call, true)));
				File.AppendAllText(fileName, sb.ToString(), Encoding.UTF8);
			}
		}

		/// <summary>
		/// The call's CSV CDR fields in the order of GetColumns (then its custom fields), raw: the
		/// values of the ODBC CDR insert, which binds them in that same order; dates in
		/// CsvDateTimeFormat, delays and durations in ms, billed durations in minutes, invariant numbers.
		/// </summary>
		public static List<string> GetCsvFields(CallViewModel call, bool includeCustomCdrFields)
		{
			var fields = new List<string>();
			InitOdbcInsertCdrCommandParameters(call, p => fields.Add(p.Value is DateTime ? CdrFieldToCsvString((DateTime)p.Value)
				: p.Value is IFormattable ? ((IFormattable)p.Value).ToString(null, CultureInfo.InvariantCulture) : HttpUtility.HtmlEncode(Convert.ToString(p.Value))), includeCustomCdrFields);
			return fields;
		}

		/// <summary>
		/// The raw CSV value of a CDR column (names compared as GetPropertyValueByColumnName does:
		/// lower case, '_' as ' '); false if the name is no CDR column.
		/// </summary>
		public static bool TryGetCsvField(CallViewModel call, string normalizedColumnName, out string value)
		{
			var names = GetColumnNames().Select(x => x.ToLowerInvariant().Replace("_", " ")).ToList();
			int i = names.IndexOf(normalizedColumnName);
			value = i == -1 ? null : GetCsvFields(call, false)[i];
			return i != -1;
		}

		/// <summary>
		/// The CallViewModel members that hold the CDR columns, where the member has another name than
		/// the column ("A.B": field B of the struct property A); the other columns are the member of
		/// their name. The same relation as the values of GetCsvFields.
		/// </summary>
		static readonly Dictionary<string, string> ColumnMembers = new Dictionary<string, string>
		{
			{ ColumnName_Created, "DateCreated" }, { ColumnName_Answered, "DateAnswered" }, { ColumnName_Destroyed, "DateDestroyed" },
			{ ColumnName_SipCallId, "CallId" }, { ColumnName_CallerIp, "CallerIpAddress" }, { ColumnName_CalledIp, "CalledIpAddress" },
			{ ColumnName_DisconnectionCode, "SipCallReleaseCause" }, { "DisconnectionStatus", null },
			{ ColumnName_Answer_Delay, "CallAnswerDelay" }, { "_100_Delay", "CallTryingDelay" }, { "_180_Delay", "CallRingingDelay" },
			{ "_183_Delay", "CallSessionProgressDelay" }, { "_180_183_Delay", "CallRingingOrSessionProgressDelay" }, { "Audio_Signal_Delay", "Signal24dBDelay" },
			{ "Latest_RBT_Delay", "LatestRbtTimestampMs" }, { "Early_Media_Peak_Signal_Level", "EarlyMediaPeakSignalLevelDb" },
			{ "Active_Media_Peak_Signal_Level", "ActiveMediaPeakSignalLevelDb" }, { ColumnName_Recorded_RX_FileName, "RxDebugRecorderFileName" },
			{ ColumnName_Recorded_TX_FileName, "TxDebugRecorderFileName" }, { ColumnName_Recorded_Mix_FileName, "MixedRecorderFileName" },
			{ ColumnName_Answered_Duration, "AnsweredDuration" }, { "Current_Calls_Count", "AverageCurrentCalls" }, { "Calls_Per_Second", "AverageCPS" },
			{ "Sip_Pcap_FileName", "SipPcapFileName" }, { "Sip_And_Rtp_Pcap_FileName", "SipAndRtpPcapFileName" }, { ColumnName_RTP_Codec, "PayloadType" },
			{ ColumnName_RTP_Caller_Address, "CalledToCallerRtpStream.SetByCS_DestinationAddress" }, { ColumnName_RTP_Caller_Port, "CalledToCallerRtpStream.SetByCS_DestinationPort" },
			{ ColumnName_RTP_Called_Address, "CalledToCallerRtpStream.SetByCS_SourceAddress" }, { ColumnName_RTP_Called_Port, "CalledToCallerRtpStream.SetByCS_SourcePort" },
			{ ColumnName_RTP_Caller_Delay, "CallerToCalledRtpStreamFirstPacketDelayMs" }, { ColumnName_RTP_Called_Delay, "CalledToCallerRtpStreamFirstPacketDelayMs" },
			{ ColumnName_RTP_Caller_DSCP, "CallerToCalledRtpStreamDscp" }, { ColumnName_RTP_Called_DSCP, "CalledToCallerRtpStreamDscp" },
			{ ColumnName_SDP_RTP_Caller_Delay, "CallerToCalledRtpStreamAfterSdpnDelayMs" }, { ColumnName_SDP_RTP_Called_Delay, "CalledToCallerRtpStreamAfterSdpnDelayMs" },
			{ ColumnName_RTCP_RTT_Max, "CallerRtcpInfo.RttMaxMs" }, { ColumnName_RTCP_RTT_Mean, "CallerRtcpInfo.RttMeanMs" },
			{ ColumnName_RTCP_Caller_Jitter_Max, "CallerRtcpInfo.JitterMaxMs" }, { ColumnName_RTCP_Caller_Jitter_Mean, "CallerRtcpInfo.JitterMeanMs" },
			{ ColumnName_RTCP_Called_Jitter_Max, "CalledRtcpInfo.JitterMaxMs" }, { ColumnName_RTCP_Called_Jitter_Mean, "CalledRtcpInfo.JitterMeanMs" },
			{ ColumnName_RTCP_Caller_LostPackets, "RtcpCallerPacketLoss" }, { ColumnName_RTCP_Called_LostPackets, "RtcpCalledPacketLoss" },
			{ ColumnName_Test_ID, "TestId" }, { ColumnName_RTP_RX_PacketsTotal, "LocalRxRtpInfo.PacketsTotal" },
			{ ColumnName_RTP_RX_PacketsDiscarded, "LocalRxRtpInfo.PacketsDiscarded" }, { ColumnName_RTP_RX_PacketsDiscarded_Duplicated, "LocalRxRtpInfo.PacketsDiscarded_Duplicated" },
			{ ColumnName_RTP_RX_PacketsDiscarded_Early, "LocalRxRtpInfo.PacketsDiscarded_Early" }, { ColumnName_RTP_RX_PacketsDiscarded_Late, "LocalRxRtpInfo.PacketsDiscarded_Late" },
			{ ColumnName_RTP_RX_PacketsDiscarded_Error, "LocalRxRtpInfo.PacketsDiscarded_Error" }, { ColumnName_RTP_CodecSampleRate, null },
			{ ColumnName_Billed_Duration, "BilledDurationInMinutes" }, { ColumnName_Billed_Terminator_Duration, "BilledTerminatorDurationInMinutes2" },
			{ ColumnName_Billed_Rate, "BilledRatePerMinute" }, { ColumnName_Terminator_Rate, "TerminatorRatePerMinute" }, { ColumnName_CalledId_Description, "CalledIdDescription" },
		};

		static CdrViewModel()
		{
			// The RTP stream columns: a column "RTP_Caller_X" is field Y of the caller's stream, "RTP_Called_X" of the called side's.
			foreach (var f in new[] { "SSRC:SsrcString", "G107R:G107R", "G107MOS:G107MOS", "PacketsCount:DetectedPacketsCount", "LostPackets:LostPacketsPercentage",
				"MaxRfc3550Jitter:MaxRfc3550JitterMs", "MeanRfc3550Jitter:MeanRfc3550JitterMs", "MaxDelta:MaxDeltaMs", "MinDelta:MinDeltaMs", "PacketTime:PacketTimeMs",
				"NonSilentPercentage:NonSilentRatio" })
			{
				var cf = f.Split(':');
				ColumnMembers.Add("RTP_Caller_" + cf[0], "CallerToCalledRtpStream." + cf[1]);
				ColumnMembers.Add("RTP_Called_" + cf[0], "CalledToCallerRtpStream." + cf[1]);
			}
		}

		/// <summary>
		/// The CSV CDR files of the days from minDateTime to maxDateTime (by file name), oldest first.
		/// </summary>
		public static IEnumerable<string> EnumerateCsvCdrFiles(DateTime minDateTime, DateTime maxDateTime, bool newestFirst = false, string directory = null)
		{
			directory = directory ?? CdrDirectory;
			if (!Directory.Exists(directory))
				return new string[0];
			var files = new List<KeyValuePair<DateTime, string>>();
			foreach (var f in Directory.GetFiles(directory, "*.csv"))
			{
				DateTime d;
				if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
					&& d >= minDateTime.Date && d <= maxDateTime.Date)
					files.Add(new KeyValuePair<DateTime, string>(d, f));
			}
			var sorted = files.OrderBy(x => x.Key).Select(x => x.Value);
			return newestFirst ? sorted.Reverse().ToList() : sorted.ToList();
		}

		public static string CdrFieldToCsvString(DateTime value)
		{
			return value.ToString(CsvDateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static DateTime ParseDateTime(string value)
		{
			DateTime d;
			if (DateTime.TryParseExact(value, CsvDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				return d;
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A call from a CSV CDR line: each column sets its CallViewModel member (ColumnMembers; string,
		/// number, date, enum; delays and durations in milliseconds); columns that are no CDR column
		/// become custom CDR fields.
		/// </summary>
		public static CallViewModel LoadFromCsvFields(string[] columnNames, string[] values)
		{
			var call = new CallViewModel();
			var custom = new List<CustomCdrField>();
			var cdrColumns = new HashSet<string>(GetColumnNames());
			for (int i = 0; i < columnNames.Length && i < values.Length; i++)
			{
				string value = HttpUtility.HtmlDecode(values[i]);
				string member;
				if (!ColumnMembers.TryGetValue(columnNames[i], out member))
					member = columnNames[i].Replace(" ", "_");
				var path = (member ?? "").Split('.');
				var p = typeof(CallViewModel).GetProperty(path[0]);
				if (p == null || !p.CanWrite || p.GetSetMethod() == null)
				{
					if (!cdrColumns.Contains(columnNames[i]))
						custom.Add(new CustomCdrField { FieldName = columnNames[i], FieldValue = value });
					continue;
				}
				if (string.IsNullOrEmpty(value))
					continue;
				var pt = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
				var field = path.Length > 1 ? pt.GetField(path[1]) : null;
				var t = field != null ? field.FieldType : pt;
				object v;
				if (t == typeof(string))
					v = value;
				else if (t == typeof(DateTime))
					v = ParseDateTime(value);
				else if (t == typeof(TimeSpan))
					v = TimeSpan.FromMilliseconds(double.Parse(value, CultureInfo.InvariantCulture));
				else if (t.IsEnum)
					v = Enum.Parse(t, value, true);
				else if (t == typeof(decimal))
					v = decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
				else if (t.IsPrimitive)
					v = Convert.ChangeType(double.Parse(value, CultureInfo.InvariantCulture) / (path[path.Length - 1] == "NonSilentRatio" ? 100 : 1), t, CultureInfo.InvariantCulture);
				else
					continue;
				if (field != null)
				{
					// A field of a struct member: set it on (a copy of) the struct and put that back. An
					// RTT that no column gives (none for the called side) stays unmeasured (-1).
					object s = p.GetValue(call) ?? (pt == typeof(RtcpInfo) ? new RtcpInfo { RttMaxMs = -1, RttMeanMs = -1 } : Activator.CreateInstance(pt));
					field.SetValue(s, v);
					v = s;
				}
				p.SetValue(call, v);
			}
			if (custom.Count > 0)
				call.CustomCdrFields = custom;
			return call;
		}

		/// <summary>
		/// Reads the CSV CDR files through the CDR reader (stubs/CdrReader): the rows of the files that
		/// pass the filters and the Created bounds, with the values of the columns, each with its file
		/// name; onRow returning false stops (the reader's aborted error), onStartingFile returning false
		/// stops before the file.
		/// </summary>
		static void ReadCsvCdr(IEnumerable<string> files, List<CdrColumnFilter> filters, string[] columnNames, DateTime? minCreated, DateTime? maxCreated,
			Func<string[], string, bool> onRow, Func<string, bool> onStartingFile = null)
		{
			var reader = CdrReaderDLL.InstantiateCdrReader();
			double timeoutMs = StaticObjects.GetSettingsIntValue(SettingsNames.CdrStatisticsReadTimeoutS, 2 * 60 * 60) * 1000.0;
			foreach (string file in files)
			{
				if (onStartingFile != null && !onStartingFile(file))
					return;
				var sw = System.Diagnostics.Stopwatch.StartNew();
				reader.Read(StaticObjects.DefaultSettings, new CdrReaderDLL.CdrReaderCaller(filters.ToArray(), values => onRow(values, file)), new CdrReaderParameters
				{
					CsvFileName = file, SelectedColumnNames = columnNames, ReadCalls = true, ReadTimeoutMs = (int)timeoutMs,
					MinCreatedTime = minCreated == null ? null : CdrFieldToCsvString(minCreated.Value),
					MaxCreatedTime = maxCreated == null ? null : CdrFieldToCsvString(maxCreated.Value),
				});
				timeoutMs -= sw.Elapsed.TotalMilliseconds;
			}
		}

		static bool IsAbortedRead(Exception exc)
		{
			return exc is System.Runtime.InteropServices.COMException && ((System.Runtime.InteropServices.COMException)exc).ErrorCode == CsvCdrReader.E_ABORTED_BY_CALLER;
		}

		/// <summary>
		/// The call of the SIP Call-ID and direction from the CSV CDR (newest file first), null if none.
		/// </summary>
		public static CallViewModel QuerySingleCall(string sipCallId, string direction)
		{
			var columnNames = GetColumnNames().ToArray();
			CallViewModel call = null;
			var filters = new List<CdrColumnFilter> {
				new CdrColumnFilter { ColumnName = ColumnName_SipCallId, ColumnValue = sipCallId, Operator = CdrColumnFilterOperator.equals },
				new CdrColumnFilter { ColumnName = ColumnName_Direction, ColumnValue = direction, Operator = CdrColumnFilterOperator.equals } };
			try
			{
				ReadCsvCdr(EnumerateCsvCdrFiles(DateTime.MinValue, DateTime.MaxValue, true), filters, columnNames, null, null, (values, file) =>
				{
					call = LoadFromCsvFields(columnNames, values);
					return false;
				});
			}
			catch (Exception exc) when (IsAbortedRead(exc))
			{
			}
			return call;
		}

		/// <summary>
		/// The filters with the tenant's (null: the web user's tenant, if any) added.
		/// </summary>
		public static List<CdrColumnFilter> QueryCalls2_GetFilter(List<CdrColumnFilter> filters, string tenantId)
		{
			var list = new List<CdrColumnFilter>(filters ?? new List<CdrColumnFilter>());
			tenantId = tenantId ?? WebThreadContext.TenantIdForCdrFilter;
			if (!string.IsNullOrEmpty(tenantId))
				list.Add(new CdrColumnFilter { ColumnName = ColumnName_TenantId, ColumnValue = tenantId, Operator = CdrColumnFilterOperator.equals });
			return list;
		}

		/// <summary>
		/// The columns to read: all CDR columns, or the given ones and the visible CDR columns (those the tables show).
		/// </summary>
		public static string[] QueryCalls2_GetColumnNames(string[] columnNames, bool allColumns)
		{
			if (allColumns)
				return GetColumnNames().ToArray();
			var visible = MainViewModel.Instance.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns.Where(x => x.IsVisible).Select(x => x.UserFriendlyName);
			return columnNames.Union(visible.Intersect(GetColumnNames())).ToArray();
		}

		/// <summary>
		/// The calls of the CSV CDR files from minDestroyedDateTime to maxDestroyedDateTime (bounds of
		/// their Created time; newest file first) that pass the filters, at most maxRecordsToBeProcessed;
		/// a record whose columnsToCheckForEqualityWithPrevRecordColumn equal the previous one's is
		/// skipped. onReadCall returning false stops with the reader's aborted error.
		/// </summary>
		public static void QueryCalls3(Func<CallViewModel, string, bool> onReadCall, int? maxRecordsToBeProcessed, DateTime? minDestroyedDateTime,
			DateTime? maxDestroyedDateTime, List<CdrColumnFilter> filters, string[] columnNames, string[] columnsToCheckForEqualityWithPrevRecordColumn,
			Func<string, bool> onStartingFile)
		{
			int count = 0;
			string previous = null;
			try
			{
				ReadCsvCdr(EnumerateCsvCdrFiles(minDestroyedDateTime ?? DateTime.MinValue, maxDestroyedDateTime ?? DateTime.MaxValue, true), filters, columnNames,
					minDestroyedDateTime, maxDestroyedDateTime, (values, file) =>
				{
					if (columnsToCheckForEqualityWithPrevRecordColumn != null)
					{
						string key = string.Join("\n", columnsToCheckForEqualityWithPrevRecordColumn.Select(x => Array.IndexOf(columnNames, x)).Select(i => i == -1 ? "" : values[i]));
						if (key == previous)
							return true;
						previous = key;
					}
					if (maxRecordsToBeProcessed != null && count++ >= maxRecordsToBeProcessed)
						return false;
					return onReadCall(LoadFromCsvFields(columnNames, values), file);
				}, onStartingFile);
			}
			catch (Exception exc) when (IsAbortedRead(exc) && maxRecordsToBeProcessed != null && count > maxRecordsToBeProcessed)
			{
			}
		}

		/// <summary>
		/// The calls of the CSV CDR created from minCreatedDateTime to maxCreatedDateTime of the tenant
		/// (null: all) that pass the filters and the CDR boolean expression, at most maxCount.
		/// </summary>
		public void QueryCalls(Action<CallViewModel> onReadCall, List<CdrColumnFilter> filters, string[] columnNames, DateTime? minCreatedDateTime,
			DateTime? maxCreatedDateTime, string tenantId, int? maxCount, string expression, bool newestFirst)
		{
			columnNames = columnNames ?? GetColumnNames().ToArray();
			int count = 0;
			try
			{
				ReadCsvCdr(EnumerateCsvCdrFiles(minCreatedDateTime ?? DateTime.MinValue, maxCreatedDateTime ?? DateTime.MaxValue, newestFirst),
					QueryCalls2_GetFilter(filters, tenantId), columnNames, minCreatedDateTime, maxCreatedDateTime, (values, file) =>
				{
					var call = LoadFromCsvFields(columnNames, values);
					if (FilterCall(call, expression))
					{
						onReadCall(call);
						count++;
					}
					return maxCount == null || count < maxCount;
				});
			}
			catch (Exception exc) when (IsAbortedRead(exc) && maxCount != null && count >= maxCount)
			{
			}
		}

		/// <summary>
		/// Whether the call passes the CDR boolean expression (null or empty passes every call): the
		/// CallXML expression (ExpressionsEngine) with each symbol, a name of GetPropertyValueByColumnName
		/// (e.g. CalledId, Answered_Duration, Disconnection_Status), replaced by the call's raw value.
		/// </summary>
		public static bool FilterCall(CallViewModel call, string expression)
		{
			if (string.IsNullOrWhiteSpace(expression))
				return true;
			var columns = new HashSet<string>(GetColumnNames(), StringComparer.OrdinalIgnoreCase);
			expression = System.Text.RegularExpressions.Regex.Replace(expression, "'[^']*'|\"[^\"]*\"|[A-Za-z_][A-Za-z0-9_.]*", m =>
			{
				if (m.Value[0] == '\'' || m.Value[0] == '"' || new[] { "and", "or" }.Contains(m.Value.ToLowerInvariant()))
					return m.Value;
				string v = call.GetPropertyValueByColumnName(m.Value, false);
				if (v == null && !columns.Contains(m.Value))
					return m.Value;
				v = v ?? "";
				return v.Contains("'") ? "\"" + v + "\"" : "'" + v + "'";
			});
			return Utils.ExpressionsEngine.EvaluateBooleanExpression(expression);
		}

		/// <summary>
		/// The calls as a JSON array of objects with the CDR fields that have values.
		/// </summary>
		public static string CallsToJSON(List<CallViewModel> calls, bool forHtmlControlOnTheLeft, bool forSelectedCallDetails)
		{
			var sb = new StringBuilder("[");
			bool firstCall = true;
			foreach (var call in calls)
			{
				if (!firstCall)
					sb.Append(",");
				firstCall = false;
				sb.Append("{");
				bool firstField = true;
				foreach (var c in _columns ?? GetColumns())
				{
					string v = call.GetPropertyValueByColumnName(c.Name);
					if (string.IsNullOrEmpty(v))
						continue;
					if (!firstField)
						sb.Append(",");
					firstField = false;
					sb.AppendFormat("\"{0}\":\"{1}\"", HttpUtility.JavaScriptStringEncode(c.Name), HttpUtility.JavaScriptStringEncode(v));
				}
				sb.Append("}");
			}
			sb.Append("]");
			return sb.ToString();
		}

		/// <summary>
		/// The newest (or oldest) maxCount calls in memory of the tenant (null: all) and job (null: all) as JSON.
		/// </summary>
		public string GetCallsJSON_Internal(string tenantId, bool newestFirst, int maxCount, bool forHtmlControlOnTheLeft, bool forSelectedCallDetails, JobViewModel job)
		{
			List<CallViewModel> calls;
			lock (MemoryCalls)
			{
				IEnumerable<CallViewModel> e = newestFirst ? MemoryCalls.Reverse() : MemoryCalls;
				calls = e.Where(x => (tenantId == null || x.TenantId == tenantId) && (job == null || x.Job == job)).Take(maxCount).ToList();
			}
			return CallsToJSON(calls, forHtmlControlOnTheLeft, forSelectedCallDetails);
		}

		public void Dispose()
		{
			lock (MemoryCalls)
				MemoryCalls.Clear();
		}
	}
}
