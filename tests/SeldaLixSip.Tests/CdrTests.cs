using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SeldaLix.SIP.MvvmLevel;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The CSV CDR: the row the writer makes of a call and the call loaded back from it, and the CDR reader
	/// (stubs/CdrReader) over CSV files: filters, Created bounds, stop and timeout errors, statistics, CDR2NL groups and
	/// the rates analysis.
	/// </summary>
	[Collection ("StaticObjects")]
	public class CdrTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-cdr-" + Guid.NewGuid ().ToString ("N"));
		static readonly string [] Header = { "Created", "Answered", "Destroyed", "Direction", "CallerId", "CalledId", "SipCallId", "DisconnectionCode",
			"ReleasedBy", "Answered_Duration", "TenantId", "Billed_Duration", "Billed_Terminator_Duration", "Billed_Rate", "Terminator_Rate" };

		public CdrTests ()
		{
			Directory.CreateDirectory (_dir);
		}

		public void Dispose ()
		{
			Directory.Delete (_dir, true);
		}

		string File (string name, params string [] rows)
		{
			var path = Path.Combine (_dir, name);
			System.IO.File.WriteAllLines (path, new [] { string.Join (",", Header) }.Concat (rows));
			return path;
		}

		// created minute, answered seconds (0: not answered), id, CLI, CLD, code, released by, tenant, billed minutes, rate, terminator rate
		static string Row (int minute, int answeredS, string id, string cli, string cld, int code, string releasedBy = "local", string tenant = "",
			double billed = 0, double rate = 0, double terminatorRate = 0)
		{
			var created = new DateTime (2026, 1, 2, 10, minute, 0);
			var answered = created.AddSeconds (2);
			return string.Join (",", CdrViewModel.CdrFieldToCsvString (created), answeredS > 0 ? CdrViewModel.CdrFieldToCsvString (answered) : "",
				CdrViewModel.CdrFieldToCsvString (answered.AddSeconds (answeredS)), "in", cli, cld, id, code, releasedBy, answeredS > 0 ? (answeredS * 1000).ToString () : "",
				tenant, billed, billed, rate, terminatorRate);
		}

		static List<string> ReadIds (string file, CdrColumnFilter filter, DateTime? min = null, DateTime? max = null)
		{
			var ids = new List<string> ();
			CdrReaderDLL.InstantiateCdrReader ().Read (StaticObjects.DefaultSettings,
				new CdrReaderDLL.CdrReaderCaller (filter == null ? null : new [] { filter }, v => { ids.Add (v [0]); return true; }),
				new CdrReaderParameters { CsvFileName = file, SelectedColumnNames = new [] { "SipCallId" }, ReadCalls = true, ReadTimeoutMs = 10000,
					MinCreatedTime = min == null ? null : CdrViewModel.CdrFieldToCsvString (min.Value), MaxCreatedTime = max == null ? null : CdrViewModel.CdrFieldToCsvString (max.Value) });
			return ids;
		}

		static CdrColumnFilter Filter (string column, CdrColumnFilterOperator op, string value)
		{
			return new CdrColumnFilter { ColumnName = column, Operator = op, ColumnValue = value };
		}

		[Fact]
		public void Reader_FiltersRowsByOperatorAndCreatedBounds_SkipsRepeatedHeaders_StopsWithTheCallersErrorCodes ()
		{
			var file = File ("a.csv", Row (0, 60, "a", "100", "+4420001", 200, tenant: "t1", billed: 1), string.Join (",", Header),
				Row (1, 0, "b", "101", "4930001", 486, tenant: "t2"), Row (2, 30, "c", "200", "4420002", 503, tenant: "t1", billed: 0.5), "");
			Assert.Equal (new [] { "a", "b", "c" }, ReadIds (file, null));
			Assert.Equal (new [] { "b" }, ReadIds (file, Filter ("DisconnectionCode", CdrColumnFilterOperator.equals, "486")));
			Assert.Equal (new [] { "a", "b" }, ReadIds (file, Filter ("DisconnectionCode", CdrColumnFilterOperator.equals_orSyntax, "200|486")));
			Assert.Equal (new [] { "b" }, ReadIds (file, Filter ("TenantId", CdrColumnFilterOperator.notEqualsToAnyInList, "t1|t3")));
			Assert.Equal (new [] { "a", "c" }, ReadIds (file, Filter ("CalledId", CdrColumnFilterOperator.contains, "4420")));
			Assert.Equal (new [] { "c" }, ReadIds (file, Filter ("DisconnectionCode", CdrColumnFilterOperator.startsWith, "5")));
			Assert.Equal (new [] { "a", "c" }, ReadIds (file, Filter ("CalledId", CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax, "441|442")));
			Assert.Equal (new [] { "b", "c" }, ReadIds (file, Filter ("Billed_Duration", CdrColumnFilterOperator.lessThan_decimal, "0.75")));
			Assert.Equal (new [] { "a", "c" }, ReadIds (file, Filter ("Billed_Duration", CdrColumnFilterOperator.greaterThan_decimal, "0.25")));
			Assert.Equal (new [] { "b" }, ReadIds (file, null, new DateTime (2026, 1, 2, 10, 1, 0), new DateTime (2026, 1, 2, 10, 2, 0)));

			var reader = CdrReaderDLL.InstantiateCdrReader ();
			var stop = Assert.Throws<COMException> (() => reader.Read (StaticObjects.DefaultSettings, new CdrReaderDLL.CdrReaderCaller (null, v => false),
				new CdrReaderParameters { CsvFileName = file, ReadCalls = true, ReadTimeoutMs = 10000 }));
			Assert.Equal (-16012039, stop.ErrorCode);
			var timeout = Assert.Throws<COMException> (() => reader.Read (StaticObjects.DefaultSettings, new CdrReaderDLL.CdrReaderCaller (null),
				new CdrReaderParameters { CsvFileName = file, CalculateStatistics = true, ReadTimeoutMs = -1 }));
			Assert.Equal (-16012038, timeout.ErrorCode);
		}

		[Fact]
		public void Reader_StatisticsAccumulateOverFiles ()
		{
			var day1 = File ("1.csv", Row (0, 60, "a", "100", "4420001", 200, "remote", billed: 1, rate: 0.02, terminatorRate: 0.01),
				Row (1, 120, "b", "101", "4420002", 200, billed: 2, rate: 0.02, terminatorRate: 0.01));
			var day2 = File ("2.csv", Row (5, 0, "c", "102", "4930001", 486, "remote"), Row (6, 30, "d", "103", "4930002", 200, billed: 0.5, rate: 0.05, terminatorRate: 0.03));
			var reader = CdrReaderDLL.InstantiateCdrReader ();
			var caller = new CdrReaderDLL.CdrReaderCaller (new [] { Filter ("Direction", CdrColumnFilterOperator.equals, "in") });
			foreach (var f in new [] { day1, day2 })
				reader.Read (StaticObjects.DefaultSettings, caller, new CdrReaderParameters { CsvFileName = f, CalculateStatistics = true, ReadTimeoutMs = 10000 });
			var s = caller.Statistics.Value;
			Assert.Equal (4, s.TotalNumberOfCalls);
			Assert.Equal (3, s.NumberOfCompletedCalls);
			Assert.Equal (0.75, s.ASR, 6);
			Assert.Equal (210000, s.AnsweredDurationMs, 6);
			Assert.Equal (70.0 / 60, s.ACD, 6);
			Assert.Equal (210, s.BilledDurationS, 6);
			Assert.Equal (0.085, s.Sales, 6);
			Assert.Equal (0.045, s.Cost, 6);
			Assert.Equal (0.04, s.Profit, 6);
			Assert.Equal (0.25, s.CancelRate, 6);
			Assert.Equal (1.0 / 3, s.CallerDisconnectionRate, 6);
			Assert.Equal (2, s.MaxChannelsCount);
		}

		class Aggregation : IAggregationParameters
		{
			public CDRA2Parameters Thresholds;
			public readonly List<IAggregatedGroupedElement> Groups = new List<IAggregatedGroupedElement> ();
			public int GB_ECV_GetColumnsCount () { return 0; }
			public string GB_ECV_GetColumnName (int columnIndex) { return null; }
			public bool R_NeedOriginatorTotalBilledSeconds () { return false; }
			public bool GB_CDR2NL (out Cdr2nlGroupingParameters p) { p = new Cdr2nlGroupingParameters { CliSuffixLength = -1, CldSuffixLength = -1, CliPrefixLength = -1, CldPrefixLength = 3, Mode = Cdr2nlGroupingMode.Prefix }; return true; }
			public bool R_NeedCDRA2 (out CDRA2Parameters p) { p = Thresholds; return true; }
			public void Report (IAggregatedGroupedElement element) { Groups.Add (element); }
		}

		class Rates : IRatesCdrAnalyserCaller
		{
			public readonly string [] [] Prefixes = { new [] { "44", "4420" }, new [] { "49" } };
			public readonly double [] [] PerMinute = { new [] { 0.6, 1.2 }, new [] { 3.0 } };
			public readonly double [] Totals = new double [2];
			public int GetPricelistsCount () { return 2; }
			public int GetPricelistRatesCount (int i) { return Prefixes [i].Length; }
			public void GetPricelistRate (int i, int j, out string prefix, out double ratePerSecond) { prefix = Prefixes [i] [j]; ratePerSecond = PerMinute [i] [j] / 60; }
			public void Report (int i, double totalCost) { Totals [i] = totalCost; }
		}

		[Fact]
		public void Reader_GroupsCallsForCdr2nlWithThresholds_AndRatesCallsByLongestPrefix ()
		{
			var file = File ("a.csv", Row (0, 60, "a", "100", "4420001", 200), Row (1, 0, "b", "101", "4420002", 486), Row (2, 120, "c", "102", "4410001", 200),
				Row (3, 10, "d", "103", "4930001", 200));
			var reader = CdrReaderDLL.InstantiateCdrReader ();
			var aggregation = new Aggregation { Thresholds = new CDRA2Parameters { R_NumberOfCallsLowerThreshold = 1, R_AcdLowerThreshold = 30, R_AsrLowerThreshold = 0.3 } };
			var rates = new Rates ();
			reader.Read (StaticObjects.DefaultSettings, new CdrReaderDLL.CdrReaderCaller (null),
				new CdrReaderParameters { CsvFileName = file, ReadTimeoutMs = 10000, AggregationParameters = aggregation, RatesCdrAnalyserCaller = rates });
			int count;
			reader.ReportAggregatedData (aggregation, out count);
			Assert.Equal (4, count);
			var groups = aggregation.Groups.ToDictionary (x => x.R_GetCDR2NL ().CldXfix, x => x.R_GetCDRA2 ());
			Assert.Equal (new [] { "441", "442" }, groups.Keys.OrderBy (x => x));
			Assert.Equal (2, groups ["442"].NumberOfCalls);
			Assert.Equal (1, groups ["442"].NumberOfConnectedCalls);
			Assert.Equal (60, groups ["442"].TotalAnsweredDurationS, 6);

			reader.ReportToRatesCdrAnalyser ();
			Assert.Equal (1.2 + 120 * 0.01 + 0, rates.Totals [0], 6);
			Assert.Equal (0.5, rates.Totals [1], 6);
		}

		[Fact]
		public void SoftswitchCall_WrittenAsCsvRow_LoadsBackWithTheSameMembers_AndPassesCdrExpressions ()
		{
			bool softswitch = ProductInfo.ProductIsSeldalixSoftswitch, tester = ProductInfo.ProductIsSeldalixSipTester;
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			ProductInfo.ProductIsSeldalixSipTester = false;
			CdrViewModel.InitializeColumns ();
			try {
				var call = new CallViewModel {
					DateCreated = new DateTime (2026, 1, 2, 10, 0, 0, 123), DateAnswered = new DateTime (2026, 1, 2, 10, 0, 2), DateDestroyed = new DateTime (2026, 1, 2, 10, 1, 2),
					Direction = "in", CallerId = "100", CalledId = "4420001", CallId = "abc@h", SipCallReleaseCause = StatusCode.OK, ReleasedBy = "remote",
					CallAnswerDelay = TimeSpan.FromMilliseconds (1500), AnsweredDuration = TimeSpan.FromSeconds (60), TenantId = "t1", OriginatorId = "o1", TerminatorId = "t2",
					BilledDurationInMinutes = 1.5m, BilledTerminatorDurationInMinutes2 = 1.25m, BilledRatePerMinute = 0.02m, TerminatorRatePerMinute = 0.01m,
					CalledIdDescription = "UK & more", RxDebugRecorderFileName = "rx.wav",
					CallerToCalledRtpStream = new PacketAnalyserRtpStreamStatistics { SetByCS_SourceAddress = "127.0.0.1", SetByCS_SourcePort = 4000, SsrcString = "1a2b", MaxRfc3550JitterMs = 1.25f },
					CalledToCallerRtpStream = new PacketAnalyserRtpStreamStatistics { SetByCS_DestinationAddress = "127.0.0.1", SetByCS_DestinationPort = 4000,  G107MOS = 4.25f, LostPacketsPercentage = 1.5f, DetectedPacketsCount = 300, NonSilentRatio = 0.5f },
					CallerRtcpInfo = new RtcpInfo { RttMaxMs = 40, JitterMaxMs = 3 }, RtcpCallerPacketLoss = 2,
				};
				var columns = CdrViewModel.GetColumnNames ().ToArray ();
				var loaded = CdrViewModel.LoadFromCsvFields (columns, CdrViewModel.GetCsvFields (call, false).ToArray ());
				Assert.Equal (CdrViewModel.GetCsvFields (call, false), CdrViewModel.GetCsvFields (loaded, false));
				Assert.Equal (call.DateCreated, loaded.DateCreated);
				Assert.Equal (call.DateDestroyed, loaded.DateDestroyed);
				Assert.Equal ("abc@h", loaded.CallId);
				Assert.Equal (StatusCode.OK, loaded.SipCallReleaseCause);
				Assert.Equal (call.CallAnswerDelay, loaded.CallAnswerDelay);
				Assert.Equal (1.5m, loaded.BilledDurationInMinutes);
				Assert.Equal (0.02m, loaded.BilledRatePerMinute);
				Assert.Equal (0.01m, loaded.TerminatorRatePerMinute);
				Assert.Equal ("UK & more", loaded.CalledIdDescription);
				Assert.Equal ("rx.wav", loaded.RxDebugRecorderFileName);
				Assert.Equal (4.25f, loaded.CalledToCallerRtpStreamG107MOS);
				Assert.Equal (0.5f, loaded.CalledToCallerRtpStream.Value.NonSilentRatio);
				Assert.Equal (40f, loaded.RtcpMaxRtt);
				Assert.Null (loaded.CustomCdrFields);

				Assert.Equal ("2026-01-02 10:00:00.123", loaded.GetPropertyValueByColumnName ("Created"));
				Assert.True (CdrViewModel.FilterCall (loaded, "Direction == in && DisconnectionCode == 200 && Answered_Duration >= 60000 && OriginatorId == 'o1'"));
				Assert.False (CdrViewModel.FilterCall (loaded, "CalledId == '4420001' and (TerminatorId == t3 or SimIccid != '')"));
			}
			finally {
				ProductInfo.ProductIsSeldalixSoftswitch = softswitch;
				ProductInfo.ProductIsSeldalixSipTester = tester;
				CdrViewModel.InitializeColumns ();
			}
		}

		// The engine gives an RTT that no RTCP report measured as -1: the CDR row leaves it empty, the call loaded back
		// from the row (as /ContinuousTestResult.html loads it) has none, and the RTCP MOS takes no round trip.
		[Fact]
		public void RttThatNoReportMeasured_IsEmptyInTheRow_NoneWhenLoadedBack_AndNoDelayInTheMos ()
		{
			var call = new CallViewModel {
				CallerRtcpInfo = new RtcpInfo { RttMaxMs = -1, RttMeanMs = -1, JitterMaxMs = 2, JitterMeanMs = 1 }, RtcpCallerPacketLoss = 0,
				CalledRtcpInfo = new RtcpInfo { RttMaxMs = -1, RttMeanMs = -1, JitterMaxMs = 3, JitterMeanMs = 1 },
			};
			Assert.Null (call.RtcpMaxRtt);
			Assert.Null (call.RtcpMeanRtt);
			string max = null, mean = null;
			Assert.True (CdrViewModel.TryGetCsvField (call, "rtcp rtt max", out max) && CdrViewModel.TryGetCsvField (call, "rtcp rtt mean", out mean));
			Assert.Equal (new[] { "", "" }, new[] { max, mean });
			var loaded = CdrViewModel.LoadFromCsvFields (CdrViewModel.GetColumnNames ().ToArray (), CdrViewModel.GetCsvFields (call, false).ToArray ());
			Assert.Equal (3f, loaded.RtcpCalledJitter);
			Assert.Null (loaded.RtcpMaxRtt);
			var noDelay = new CallViewModel { CallerRtcpInfo = new RtcpInfo { RttMeanMs = 0 }, RtcpCallerPacketLoss = 0 };
			Assert.Equal (noDelay.RtcpCallerMOS, call.RtcpCallerMOS);
		}
	}
}
