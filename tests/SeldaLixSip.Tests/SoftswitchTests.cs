using System;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	public class SoftswitchTests
	{
		[Fact]
		public void CdrStatisticsForStatus_AsrAcdOfRecentCalls_FilterBlockedCallsApart_StateRoundTrip()
		{
			var s = new CdrStatisticsForStatus();
			float? reportedAsr = null, reportedAcd = null;
			s.AsrAcdUpdated_10sec_delegate = (asr, acd) => { reportedAsr = asr; reportedAcd = acd; };

			s.OnCallEnded(StatusCode.OK, TimeSpan.FromSeconds(60), false, false, null);
			Assert.Equal(100f, reportedAsr);
			Assert.Equal(60f, reportedAcd);
			s.OnCallEnded(StatusCode.OK, TimeSpan.FromSeconds(120), false, false, null);
			s.OnCallEnded(StatusCode.ServiceUnavailable, null, true, false, null);
			s.OnCallEnded(StatusCode.ServiceUnavailable, null, false, true, null);

			Assert.Equal(3, s.TotalRecentCallsCount);
			Assert.Equal(200f / 3, s.Asr.Value, 3);
			Assert.Equal(90f, s.Acd.Value, 3);
			Assert.Contains("66.7%", s.AsrReportHtml);

			var restored = CdrStatisticsForStatus.LoadState(s.SaveState());
			Assert.Equal(3, restored.TotalRecentCallsCount);
			Assert.Equal(s.Asr, restored.Asr);
			Assert.Equal(s.Acd, restored.Acd);

			for (int i = 0; i < CdrStatisticsForStatus.MaxRecentCallsCount; i++)
				s.OnCallEnded(StatusCode.RequestTerminated, null, false, false, null);
			Assert.Equal(CdrStatisticsForStatus.MaxRecentCallsCount, s.TotalRecentCallsCount);
			Assert.Equal(0f, s.Asr);
			Assert.Null(s.Acd);
		}

		[Fact]
		public void DataDistributionCalculator_ReportsNearestRankPercentiles()
		{
			var ddc = new DataDistributionCalculator(false, "response delay", null);
			Assert.Null(ddc.GetPercentile(90));
			for (int i = 1; i <= 100; i++)
				ddc.MeasureIndicatorOfCall("", i, DateTime.Now);
			Assert.Equal(90f, ddc.GetPercentile(90));
			Assert.Equal(99f, ddc.GetPercentile(99));
			Assert.Equal(100f, ddc.GetPercentile(99.99));
			Assert.StartsWith("<tr><td>response delay</td><td>100</td><td>1</td><td>50.5</td><td>100</td><td>90</td>", ddc.GetReportAsHtmlTableRow(true, false));
		}

		[Fact]
		public void StepwiseTestingPercentile_IsTheNearestRank()
		{
			var values = new float?[] { 10, 1, 9, 2, 8, 3, 7, 4, 6, 5 };
			Assert.Equal(9f, StepwiseTesting.Percentile(values, x => x, 0.9));
			Assert.Equal(10f, StepwiseTesting.Percentile(values, x => x, 0.95));
		}

		[Fact]
		public void Pricelist_RatesTheLongestPrefix_BillsByPeriods_HonoursEffectiveDate()
		{
			var p = new PricelistViewModel(null) { PricelistId = "ds1" };
			p.RatesByPrefix.Add("", new PricelistRateViewModel(p) { _prefix = "", _ratePerMinute = 1m });
			p.RatesByPrefix.Add("385", new PricelistRateViewModel(p) { _prefix = "385", _ratePerMinute = 0.10m, _period1S = 30, _periodNS = 6 });
			p.RatesByPrefix.Add("38591", new PricelistRateViewModel(p) { _prefix = "38591", _ratePerMinute = 0.20m, _effectiveFrom = DateTime.Now.AddDays(1) });

			Assert.Equal("385", p.GetRate("38598123", false).Prefix);
			Assert.Equal("38591", p.GetRate("385911", false).Prefix);
			Assert.Equal("", p.GetRate("1212", false).Prefix);
			Assert.Null(p.GetRate("385911", false).RatePerMinuteNow);
			Assert.False(p.GetRate("385911", false).EnabledNow);
			p.RatesByPrefix.Remove("");
			Assert.Null(p.GetRate("1212", true));
			Assert.Throws<InvalidOperationException>(() => p.GetRate("1212", false));

			var rate = p.GetRate("38598", false);
			Assert.Equal(0, PricelistRateViewModel.GetBilledDurationS(TimeSpan.Zero, rate));
			Assert.Equal(30, PricelistRateViewModel.GetBilledDurationS(TimeSpan.FromSeconds(5), rate));
			Assert.Equal(36, PricelistRateViewModel.GetBilledDurationS(TimeSpan.FromSeconds(31), rate));
			Assert.Equal(61, PricelistRateViewModel.GetBilledDurationS(TimeSpan.FromSeconds(60.2), null));

			Assert.Equal(new[] { "a", "b;c", "d\"e", "" }, PricelistViewModel.ParseCsvLine("a;\"b;c\";\"d\"\"e\";", ';'));
		}

		[Fact]
		public void NumberList_MatchesExactPrefixSuffixAndPairs_ReadsInTurn()
		{
			var manager = new NumberListsManager();
			var list = new NumberList(manager, "test-" + Guid.NewGuid().ToString("N"), "l1");
			try
			{
				list.AppendFile("l1.txt", System.Text.Encoding.UTF8.GetBytes("385\r\n1234\n38591;100\n385\n"));
				Assert.Equal(3, list.ItemsCount);
				Assert.True(list.ItemExists("385123", true, out string matched));
				Assert.Equal("385", matched);
				Assert.False(list.ItemExists("385123", false, out matched));
				Assert.True(list.SuffixExists("991234", out matched));
				Assert.Equal("1234", matched);
				Assert.True(manager.CliAndCldExist(null, list.TenantId, "l1", "38591", "100"));
				Assert.Equal("385", manager.ReadLine(list.TenantId, "l1", null));
				Assert.Equal("1234", manager.ReadLine(list.TenantId, "l1", null));
				Assert.Equal("385", manager.ReadLine(list.TenantId, "l1", "other reader"));
				Assert.Equal("38591;100", manager.ReadLine(list.TenantId, "l1", null));
				Assert.Equal("385", manager.ReadLine(list.TenantId, "l1", null));
				Assert.Null(manager.ReadLine(list.TenantId, "missing", null));
			}
			finally
			{
				list.Remove.Execute(null);
			}
		}
	}
}
