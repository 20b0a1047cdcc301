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

		private const string CdrReaderPart = "needs the CDR reader replacement (stubs/CdrReader, a later issue)";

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
		/// shows it and writes its CSV line.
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
			string delimiter = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, ",");
			DateTime day = (call.DateDestroyed ?? _mainViewModel.DateTimeNowForCdr).ToUniversalTime();
			string fileName = Path.Combine(CdrDirectory, day.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".csv");
			lock (_csvFileLock)
			{
				Directory.CreateDirectory(CdrDirectory);
				var sb = new StringBuilder();
				if (!File.Exists(fileName))
					sb.AppendLine(call.GetTableHeader(delimiter));
				sb.AppendLine(call.GetTableRow(delimiter));
				File.AppendAllText(fileName, sb.ToString(), Encoding.UTF8);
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
		/// A call from a CSV CDR line: each column sets the CallViewModel property of its name
		/// (string, number, date; delays in milliseconds); other columns become custom CDR fields.
		/// </summary>
		public static CallViewModel LoadFromCsvFields(string[] columnNames, string[] values)
		{
			var call = new CallViewModel();
			var custom = new List<CustomCdrField>();
			for (int i = 0; i < columnNames.Length && i < values.Length; i++)
			{
				string value = HttpUtility.HtmlDecode(values[i]);
				var p = typeof(CallViewModel).GetProperty(columnNames[i].Replace(" ", "_"));
				if (p == null || !p.CanWrite || p.GetSetMethod() == null)
				{
					custom.Add(new CustomCdrField { FieldName = columnNames[i], FieldValue = value });
					continue;
				}
				if (string.IsNullOrEmpty(value))
					continue;
				var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
				object v;
				if (t == typeof(string))
					v = value;
				else if (t == typeof(DateTime))
					v = ParseDateTime(value);
				else if (t == typeof(TimeSpan))
					v = TimeSpan.FromMilliseconds(double.Parse(value, CultureInfo.InvariantCulture));
				else if (t.IsEnum)
					v = Enum.Parse(t, value, true);
				else if (t == typeof(int) || t == typeof(double) || t == typeof(decimal) || t == typeof(float) || t == typeof(long))
					v = Convert.ChangeType(double.Parse(value, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
				else
					continue;
				p.SetValue(call, v);
			}
			if (custom.Count > 0)
				call.CustomCdrFields = custom;
			return call;
		}

		public static CallViewModel QuerySingleCall(string sipCallId, string direction)
		{
			throw new NotImplementedException(CdrReaderPart);
		}

		public static List<CdrColumnFilter> QueryCalls2_GetFilter(List<CdrColumnFilter> filters, string tenantId)
		{
			throw new NotImplementedException(CdrReaderPart);
		}

		public static string[] QueryCalls2_GetColumnNames(string[] columnNames, bool allColumns)
		{
			throw new NotImplementedException(CdrReaderPart);
		}

		public static void QueryCalls3(Func<CallViewModel, string, bool> onReadCall, int? maxRecordsToBeProcessed, DateTime? minDestroyedDateTime,
			DateTime? maxDestroyedDateTime, List<CdrColumnFilter> filters, string[] columnNames, string[] columnsToCheckForEqualityWithPrevRecordColumn,
			Func<string, bool> onStartingFile)
		{
			throw new NotImplementedException(CdrReaderPart);
		}

		public void QueryCalls(Action<CallViewModel> onReadCall, List<CdrColumnFilter> filters, string[] columnNames, DateTime? minCreatedDateTime,
			DateTime? maxCreatedDateTime, string tenantId, int? maxCount, string expression, bool newestFirst)
		{
			throw new NotImplementedException(CdrReaderPart);
		}

		/// <summary>
		/// Whether the call passes the CDR boolean expression (null or empty passes every call).
		/// </summary>
		public static bool FilterCall(CallViewModel call, string expression)
		{
			if (string.IsNullOrWhiteSpace(expression))
				return true;
			throw new NotImplementedException("CDR boolean expressions are not written yet");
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
