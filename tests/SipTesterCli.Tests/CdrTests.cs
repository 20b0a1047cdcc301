using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SeldaLix.SIP.MvvmLevel;
using Xunit;

namespace SeldaLix.Tests.SipTesterCli
{
	public partial class SipTesterCliTests
	{
		// Three calls one after the other from one instance to another: the caller's CSV CDR holds every CDR column with the
		// call's values, the CDR reader reads them back (statistics, one call by its Call-ID), and getcdrcallscount counts the
		// earlier calls that match its expression (written by each call into its own row).
		[Fact]
		public void CallsThroughTheCli_WriteCsvCdrRows_ThatTheCdrReaderReadsBack_AndGetCdrCallsCountCounts ()
		{
			int passivePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "3", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "incoming.xml", 0));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "3", "MaxCurrentCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing_cdrcount.xml", passivePort));
			active.WaitForExit (40);
			passive.WaitForExit (30);
			Assert.True (active.ExitCode == 0, active.Text);

			var file = Directory.GetFiles (Path.Combine (activeDir, "Logs", "CDR"), "*.csv").Single ();
			var lines = File.ReadAllLines (file);
			var header = lines [0].Split (',');
			bool tester = ProductInfo.ProductIsSeldalixSipTester;
			ProductInfo.ProductIsSeldalixSipTester = true; // as the CLI sets it
			try {
				Assert.Equal (CdrViewModel.GetColumnNames ().Concat (new [] { "PreviousAnsweredCalls" }), header);
			} finally {
				ProductInfo.ProductIsSeldalixSipTester = tester;
			}
			var rows = lines.Skip (1).Select (l => l.Split (',')).ToList ();
			Assert.Equal (3, rows.Count);
			Func<string [], string, string> v = (row, column) => row [Array.IndexOf (header, column)];
			foreach (var row in rows) {
				foreach (var c in new [] { "Created", "Answered", "Destroyed" })
					DateTime.ParseExact (v (row, c), CdrViewModel.CsvDateTimeFormat, CultureInfo.InvariantCulture);
				Assert.Equal ("out", v (row, "Direction"));
				Assert.Equal ("test", v (row, "CalledId"));
				Assert.NotEmpty (v (row, "SipCallId"));
				Assert.Equal ("200", v (row, "DisconnectionCode"));
				Assert.InRange (double.Parse (v (row, "Answered_Duration"), CultureInfo.InvariantCulture), 500, 3000);
				Assert.True (int.Parse (v (row, "RTP_RX_PacketsTotal")) > 0, string.Join (",", row));
			}
			Assert.Equal (new [] { "0", "1", "2" }, rows.Select (r => v (r, "PreviousAnsweredCalls")));

			var reader = CdrReaderDLL.InstantiateCdrReader ();
			var statistics = new CdrReaderDLL.CdrReaderCaller (null);
			reader.Read (StaticObjects.DefaultSettings, statistics, new CdrReaderParameters { CsvFileName = file, CalculateStatistics = true, ReadTimeoutMs = 10000 });
			Assert.Equal (3, statistics.Statistics.Value.TotalNumberOfCalls);
			Assert.Equal (1, statistics.Statistics.Value.ASR);
			Assert.InRange (statistics.Statistics.Value.ACD * 60, 0.5, 3);

			CallViewModel call = null;
			var columns = new [] { "SipCallId", "Destroyed", "DisconnectionCode", "Answered_Duration", "RTP_RX_PacketsTotal" };
			reader.Read (StaticObjects.DefaultSettings, new CdrReaderDLL.CdrReaderCaller (new [] { new CdrColumnFilter { ColumnName = "SipCallId", ColumnValue = v (rows [1], "SipCallId"),
				Operator = CdrColumnFilterOperator.equals } }, values => { call = CdrViewModel.LoadFromCsvFields (columns, values); return true; }),
				new CdrReaderParameters { CsvFileName = file, SelectedColumnNames = columns, ReadCalls = true, ReadTimeoutMs = 10000 });
			Assert.Equal (v (rows [1], "SipCallId"), call.CallId);
			Assert.Equal (v (rows [1], "Destroyed"), CdrViewModel.CdrFieldToCsvString (call.DateDestroyed.Value));
			Assert.Equal (StatusCode.OK, call.SipCallReleaseCause);
			Assert.InRange (call.AnsweredDuration.Value.TotalSeconds, 0.5, 3);
			Assert.Equal (v (rows [1], "RTP_RX_PacketsTotal"), call.LocalRxRtpInfo.Value.PacketsTotal.ToString ());
		}
	}
}
