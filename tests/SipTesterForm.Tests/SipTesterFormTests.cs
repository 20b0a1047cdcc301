using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CYNOVIA.SIPTester;
using SeldaLix.SIP.MvvmLevel;
using Xunit;

namespace SeldaLix.Tests.SipTesterForm
{
	// The tester window runs in this process on its own STA thread, started as Program.Main starts it (its
	// settings file, Logs and CDR go beside the test dll as beside the exe), and is driven through its own
	// controls; the SIP tester CLI on the other side runs under mono from a copy of the build output.
	public class SipTesterFormTests : IDisposable
	{
		static readonly string BinDir = Path.GetDirectoryName (typeof (SipTesterFormTests).Assembly.Location);
		readonly string _dir = Path.Combine (Path.GetTempPath (), "siptesterform-" + Guid.NewGuid ().ToString ("N"));
		readonly List<Process> _processes = new List<Process> ();
		TesterForm _form;
		Thread _formThread;

		public SipTesterFormTests ()
		{
			Directory.CreateDirectory (_dir);
		}

		public void Dispose ()
		{
			if (_form != null && _form.IsHandleCreated) {
				_form.Invoke ((Action) _form.Close);
				_formThread.Join (15000);
			}
			foreach (var p in _processes)
				try {
					if (!p.HasExited)
						p.Kill ();
				} catch (InvalidOperationException) {
				}
			try {
				Directory.Delete (_dir, true);
			} catch (IOException) {
			}
		}

		static int FreeUdpPort ()
		{
			using (var u = new UdpClient (new IPEndPoint (IPAddress.Loopback, 0)))
				return ((IPEndPoint) u.Client.LocalEndPoint).Port;
		}

		static void WaitFor (Func<bool> condition, int seconds, string what)
		{
			var sw = Stopwatch.StartNew ();
			while (!condition ()) {
				Assert.True (sw.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
				Thread.Sleep (50);
			}
		}

		string Write (string name, string text)
		{
			var path = Path.Combine (_dir, name);
			File.WriteAllText (path, text);
			return path;
		}

		void StartForm (int port, string incomingCallXml, string outgoingCallXml)
		{
			new XDocument (new XElement ("settings", new XElement ("LocalSIPPort", port),
				new XElement ("incomingCallXMLFileName", Write ("form-in.xml", incomingCallXml)),
				new XElement ("outgoingCallXMLFileName", Write ("form-out.xml", outgoingCallXml))))
				.Save (Path.Combine (BinDir, Program.SettingsFileNames [0]));
			_formThread = new Thread (() => {
				StaticObjects.Initialize (Program.SettingsFileNames, "SipTester");
				var form = new TesterForm ();
				// The test gets the window once it is shown: under Mono it has a handle while it still creates its
				// controls (WM_SHOWWINDOW), and an Invoke until then runs the call on the test's thread.
				form.Shown += (s, e) => _form = form;
				Application.Run (form);
			});
			_formThread.SetApartmentState (ApartmentState.STA);
			_formThread.Start ();
			WaitFor (() => _form != null && MainViewModel.Instance != null && MainViewModel.Instance.InitializingIsCompleted && TextOf ("labelStatus").StartsWith ("current: "), 20, "the window and its engine");
		}

		T OnForm<T> (Func<T> f) => (T) _form.Invoke (f);

		Control Find (string name) => _form.Controls.Find (name, true).Single ();

		string TextOf (string control) => OnForm (() => Find (control).Text);

		string [] LogLines () => OnForm (() => ((ListBox) Find ("listBox1")).Items.Cast<object> ().Select (x => x.ToString ()).ToArray ());

		void ClickCreateSingleCall () => OnForm (() => {
			((TabControl) Find ("tabPageOutgoing").Parent).SelectedTab = (TabPage) Find ("tabPageOutgoing");
			((Button) Find ("buttonCreateCall")).PerformClick ();
			return 0;
		});

		Process StartCli (StringBuilder output, params object [] args)
		{
			var dir = Path.Combine (_dir, "cli");
			Directory.CreateDirectory (dir);
			foreach (var f in Directory.GetFiles (BinDir))
				File.Copy (f, Path.Combine (dir, Path.GetFileName (f)), true);
			var p = new Process { StartInfo = new ProcessStartInfo ("mono", "SeldaLixSIPTesterCLI.exe " + string.Join (" ", args)) {
				WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
			DataReceivedEventHandler h = (s, e) => { lock (output) output.AppendLine (e.Data); };
			p.OutputDataReceived += h;
			p.ErrorDataReceived += h;
			p.Start ();
			_processes.Add (p);
			p.BeginOutputReadLine ();
			p.BeginErrorReadLine ();
			return p;
		}

		static string ReportText (string htmlFile) => Regex.Replace (File.ReadAllText (htmlFile), "<[^>]*>", " ");

		[Fact]
		public void CreateSingleCall_Twice_TheCliReceivingAnswers_AndTheFormShowsTheCalls ()
		{
			int cliPort = FreeUdpPort ();
			var output = new StringBuilder ();
			var cli = StartCli (output, "IncomingCallsOnly true TotalIncomingCalls 2 IncomingCallsExitTimeoutSec 20 LocalSIPPort", cliPort, "WebServerPort 0",
				"IncomingCallXmlFile", Write ("cli-in.xml", "<callxml><accept/><wait value=\"3\"/><hangup/></callxml>"), "HtmlReportFile", Path.Combine (_dir, "cli.htm"));
			WaitFor (() => { lock (output) return output.ToString ().Contains ("receiving SIP calls at port"); }, 20, "the CLI");
			StartForm (FreeUdpPort (), "<callxml/>", "<callxml><call value=\"sip:test@127.0.0.1:" + cliPort + "\" maxringtime=\"5\"/><wait value=\"5\"/></callxml>");

			ClickCreateSingleCall ();
			ClickCreateSingleCall ();

			// Both calls are up (answered, held 3 s by the CLI) in the form's status line.
			WaitFor (() => TextOf ("labelStatus").StartsWith ("current: 2 call(s)"), 10, "2 current calls in the status line");
			Assert.Contains ("total: 0 incoming, 2 outgoing calls", TextOf ("labelStatus"));
			Assert.StartsWith ("total: 2,", TextOf ("outgoingCallsCount"));
			Assert.True (cli.WaitForExit (30000), output.ToString ());
			Assert.True (cli.ExitCode == 0, output.ToString ());
			Assert.Contains ("received: 2/2", output.ToString ());
			Assert.Matches ("Answered calls +2 ", ReportText (Path.Combine (_dir, "cli.htm")));
			WaitFor (() => TextOf ("labelStatus").StartsWith ("current: 0 call(s)"), 10, "the calls to end");
			Assert.Empty (LogLines ());
		}

		[Fact]
		public void IncomingCalls_AreAnsweredWithTheIncomingScriptOfTheForm_AndCounted ()
		{
			int formPort = FreeUdpPort ();
			StartForm (formPort, "<callxml><accept/><wait value=\"1\"/><hangup/></callxml>", "<callxml/>");
			var output = new StringBuilder ();
			var cli = StartCli (output, "TotalCalls 2 MaxCurrentCalls 2 LocalSIPPort", FreeUdpPort (), "WebServerPort 0",
				"OutgoingCallXmlFile", Write ("cli-out.xml", "<callxml><call value=\"sip:test@127.0.0.1:" + formPort + "\" maxringtime=\"5\"/></callxml>"),
				"HtmlReportFile", Path.Combine (_dir, "cli.htm"));

			Assert.True (cli.WaitForExit (40000), output.ToString ());
			Assert.True (cli.ExitCode == 0, output.ToString ());
			Assert.Matches ("Answered calls +2 ", ReportText (Path.Combine (_dir, "cli.htm")));
			WaitFor (() => TextOf ("labelStatus").Contains ("total: 2 incoming, 0 outgoing calls"), 10, "2 incoming calls in the status line");
			Assert.StartsWith ("total: 2,", TextOf ("incomingCallsCount"));
			Assert.Empty (LogLines ());
		}

		Process CallTheForm (StringBuilder output, int formPort, string report) => StartCli (output, "TotalCalls 1 LocalSIPPort", FreeUdpPort (), "WebServerPort 0",
			"OutgoingCallXmlFile", Write ("cli-out.xml", "<callxml><call value=\"sip:test@127.0.0.1:" + formPort + "\" maxringtime=\"5\"/></callxml>"), "HtmlReportFile", report);

		[Fact]
		public void IncomingScriptThatDoesNotParse_RefusesTheCall_AndTheEngineGoesOnAnswering ()
		{
			int formPort = FreeUdpPort ();
			StartForm (formPort, "<callxml>", "<callxml/>");
			var output = new StringBuilder ();
			var cli = CallTheForm (output, formPort, Path.Combine (_dir, "cli1.htm"));
			Assert.True (cli.WaitForExit (30000), output.ToString ());
			Assert.Matches ("Answered calls +0 ", ReportText (Path.Combine (_dir, "cli1.htm")));
			WaitFor (() => LogLines ().Length > 0, 10, "the log line");
			Assert.StartsWith ("exception: ", LogLines () [0]);

			OnForm (() => Find ("incomingCallXml").Text = "<callxml><accept/><wait value=\"1\"/><hangup/></callxml>");
			cli = CallTheForm (output, formPort, Path.Combine (_dir, "cli2.htm"));
			Assert.True (cli.WaitForExit (30000), output.ToString ());
			Assert.Matches ("Answered calls +1 ", ReportText (Path.Combine (_dir, "cli2.htm")));
			WaitFor (() => TextOf ("labelStatus").Contains ("total: 1 incoming, 0 outgoing calls"), 10, "1 incoming call in the status line");
		}

		[Fact]
		public void TimedCreation_WithAnAveragePeriodOf0_StopsAndSaysWhy ()
		{
			StartForm (FreeUdpPort (), "<callxml/>", "<callxml/>");
			OnForm (() => {
				Find ("textBoxOutgoingCallsAveragePeriod").Text = "0";
				((CheckBox) Find ("checkBoxCreateCallsOnTimer")).Checked = true;
				return 0;
			});

			WaitFor (() => LogLines ().Length > 0, 10, "the log line");
			Assert.Equal (new [] { "exception: the average period of outgoing calls must be positive" }, LogLines ());
			Assert.False (OnForm (() => ((CheckBox) Find ("checkBoxCreateCallsOnTimer")).Checked));
		}

		[Fact]
		public void EmptyOutgoingScript_IsReportedInTheLog_AndNoCallIsMade ()
		{
			StartForm (FreeUdpPort (), "<callxml/>", "<callxml/>");
			OnForm (() => Find ("outgoingCallXml").Text = "");

			ClickCreateSingleCall ();

			WaitFor (() => LogLines ().Length > 0, 10, "the log line");
			Assert.Equal (new [] { "exception: Root element is missing." }, LogLines ());
			Assert.Contains ("total: 0 incoming, 0 outgoing calls", TextOf ("labelStatus"));
			Assert.StartsWith ("total: 0,", TextOf ("outgoingCallsCount"));
		}
	}
}
