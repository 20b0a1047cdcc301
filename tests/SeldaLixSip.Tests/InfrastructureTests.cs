using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SeldaLix.CRM.Client;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	public class InfrastructureTests
	{
		[Fact]
		public void Log_WritesHourlyFileAndErrorSideLog ()
		{
			string dir = Path.Combine (Path.GetTempPath (), "sip-log-" + Guid.NewGuid ().ToString ("N"));
			var log = new Log (dir, "t", LogLevel.Info, true, false);
			try {
				log.Write ("web", "obj", "dropped by level", LogLevel.Debug);
				log.WriteError ("web", "obj", "failed {0}", 42);
				var now = Log.DateTimeNowNonInterrupted;
				string day = Path.Combine (dir, string.Format ("{0}_{1:d2}_{2:d2}", now.Year, now.Month, now.Day));
				string file = Path.Combine (day, string.Format ("{0:d2}_t.log", now.Hour));
				string errFile = Path.Combine (day, string.Format ("{0:d2}_t_err.log", now.Hour));
				string text = "";
				for (int i = 0; i < 500 && !(text.Contains ("failed 42") && File.Exists (errFile) && new FileInfo (errFile).Length > 0); i++) {
					Thread.Sleep (10);
					if (File.Exists (file))
						using (var r = new StreamReader (new FileStream (file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
							text = r.ReadToEnd ();
				}
				Assert.Contains ("~err~ [web]\t[obj]\tfailed 42", text);
				Assert.DoesNotContain ("dropped", text);
				Assert.True (new FileInfo (errFile).Length > 0);
			} finally {
				log.Dispose ();
				Directory.Delete (dir, true);
			}
		}

		class Collector : TraceListener
		{
			public string Text = "";
			public override void Write (string message) { Text += message; }
			public override void WriteLine (string message) { Text += message + "\n"; }
		}

		[Fact]
		public void DelaysTracker_End_ReportsAboveThresholds ()
		{
			var collector = new Collector ();
			Trace.Listeners.Add (collector);
			try {
				new DelaysTracker ("quiet").End (60000, 60000);
				var slow = new DelaysTracker ("slow");
				Thread.Sleep (20);
				slow.End (10, 60000);
				new DelaysTracker ("late").End (0, 0);
			} finally {
				Trace.Listeners.Remove (collector);
			}
			Assert.DoesNotContain ("quiet", collector.Text);
			Assert.Contains ("Warning: 0 : delay 'slow'", collector.Text);
			Assert.Contains ("Error: 0 : delay 'late'", collector.Text);
			Assert.Equal (1, TrackedDelays.MeasurementsCount ("slow"));
		}

		[Fact]
		public void Operation_EndReturnsTheResultOrRethrows ()
		{
			IAsyncResult completed = null;
			var op = new Operation (ar => completed = ar, "op_{0}", 1);
			op.DoCallback ("point");
			Assert.Same (op, completed);
			Assert.Equal ("point", Operation.End (op));
			Assert.Equal ("op_1", op.ToString ());

			var failed = new Operation (ar => { });
			failed.DoCallbackWithException (new InvalidOperationException ("x"));
			Assert.True (failed.IsCompleted);
			Assert.Throws<InvalidOperationException> (() => Operation.End (failed));

			// A recorded fault (OnException, then DoCallback) completes once and is rethrown by End.
			int callbacks = 0;
			var recorded = new Operation (ar => callbacks++);
			recorded.OnException (new InvalidOperationException ("y"));
			Assert.False (recorded.IsCompleted);
			recorded.DoCallback ();
			Assert.Equal (1, callbacks);
			Assert.True (recorded.HasException);
			Assert.Throws<InvalidOperationException> (() => Operation.End (recorded));
		}

		[Fact]
		public void TimeSpanConvertor_ReadsUnitsAndWritesClockText ()
		{
			Assert.Equal (TimeSpan.FromMilliseconds (500), TimeSpanConvertor.TimeSpanFromStr ("500ms"));
			Assert.Equal (TimeSpan.FromSeconds (30), TimeSpanConvertor.TimeSpanFromStr ("30"));
			Assert.Equal (TimeSpan.FromHours (1), TimeSpanConvertor.TimeSpanFromStr ("1h"));
			Assert.Equal (TimeSpan.FromSeconds (90), TimeSpanConvertor.TimeSpanFromStr ("00:01:30"));
			Assert.Null (TimeSpanConvertor.TimeSpanFromStrNullable (""));
			Assert.Throws<FormatException> (() => TimeSpanConvertor.TimeSpanFromStr ("soon"));
			Assert.Equal (TimeSpan.Zero, TimeSpanConvertor.TimeSpanFromStr ("soon", false));
			Assert.Equal ("01:02:03", TimeSpanConvertor.StrFromTimeSpan (new TimeSpan (1, 2, 3), true, true));
			Assert.Equal ("2d 01:02", TimeSpanConvertor.StrFromTimeSpan (new TimeSpan (2, 1, 2, 3), false, true));
		}
	}
}
