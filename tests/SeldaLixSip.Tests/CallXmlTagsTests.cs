using System;
using System.Diagnostics;
using System.IO;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The CallXML tags that the program's own scripts use (exit, block, loopbackaudio, disconnect) and
	/// dialer campaigns, run by the CallXML engine of the program's MainViewModel on 127.0.0.1; kernel B
	/// (a second kernel beside it) or sipp is the far end.
	/// </summary>
	[Collection ("StaticObjects")]
	public class CallXmlTagsTests : TwoKernelsTests
	{
		public CallXmlTagsTests () : base ("callxml-tags-")
		{
		}

		CallXmlSession Run (string script)
		{
			return OnSskThread (() => _mvm.CallxmlEngine.CreateSession (null, XElement.Parse (script), _dir, false, null));
		}

		[Fact]
		public void Block_RunsItsChildrenOnlyWithItsProbability_AndExitEndsTheScript ()
		{
			// probability 0 skips the exit inside: the session waits
			var skipped = Run ("<callxml><block probability='0'><exit/></block><wait value='5s'/></callxml>");
			// default probability 1: the exit inside ends the session before the wait
			var ran = Run ("<callxml><block><exit/></block><wait value='5s'/></callxml>");
			Assert.True (ran.IsDisposed);
			Assert.False (skipped.IsDisposed);
			OnSskThread (() => { skipped.Dispose (); return 0; });
		}

		/// <summary>
		/// B calls A, whose incoming CallXML runs the script; B plays a tone and records what it hears for 1 s.
		/// Returns the number of loud samples B heard.
		/// </summary>
		int ToneHeardBackByB (string incomingCallXml)
		{
			_mvm.IncomingCallXml = incomingCallXml;
			string tone = Tone ();
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null);
			OnSskThread (() => { outgoing.BeginPlayAnnouncement (new PlayerDescription { FileNamesOrTtsText = tone, RepeatCount = 3 }, null); return 0; });
			return LoudSamplesHeardOn (outgoing);
		}

		[Fact]
		public void SetInterval_RepeatsItsChildrenUntilTheSessionEnds ()
		{
			var ticks = Path.Combine (_dir, "ticks.txt");
			var session = Run ("<callxml><setinterval value='100ms'><writefile fileName='ticks.txt' value='x' newLine='true'/></setinterval><wait value='500ms'/></callxml>");
			WaitUntil (() => session.IsDisposed);
			var count = File.ReadAllLines (ticks).Length;
			Assert.True (count >= 2);
			Thread.Sleep (500);
			Assert.Equal (count, File.ReadAllLines (ticks).Length);
		}

		[Fact]
		public void RequestDbAndReadDb_PassTheScriptsVariablesAsParameters ()
		{
			// an ODBC data source (SQLite's ODBC driver) with a name that holds a quote
			var connection = "Driver=SQLite3;Database=" + Path.Combine (_dir, "names.db");
			using (var c = new OdbcConnection (connection)) {
				c.Open ();
				new OdbcCommand ("create table names (name text, num text)", c).ExecuteNonQuery ();
				new OdbcCommand ("insert into names values ('O''Brien', '100')", c).ExecuteNonQuery ();
			}
			Environment.SetEnvironmentVariable ("SELDALIX_TEST_NAME", "O'Brien");
			var query = "\"select num from names where name = '$env.SELDALIX_TEST_NAME;'\"";
			var session = Run ("<callxml><readdb odbcConnection='" + connection + "' value=" + query + " var0='read'/>"
				+ "<requestdb odbcConnection='" + connection + "' command=" + query + " var0='requested'/><wait value='5s'/></callxml>");
			WaitUntil (() => OnSskThread (() => session.GetVariable ("requested")) == "100");
			Assert.Equal ("100", OnSskThread (() => session.GetVariable ("read")));
			OnSskThread (() => { session.Dispose (); return 0; });
		}

		[Fact]
		public void LoopbackAudio_SendsTheCallersAudioBack ()
		{
			Assert.True (ToneHeardBackByB ("<callxml><accept/><loopbackaudio maxtime='5s'/><exit/></callxml>") > 1000);
			// without it the answered call sends silence
			Assert.Equal (0, ToneHeardBackByB ("<callxml><accept/><wait value='5s'/><exit/></callxml>"));
		}

		[Fact]
		public void Disconnect_ReleasesTheCall_AndTheScriptGoesOnWithoutIt ()
		{
			_mvm.IncomingCallXml = "<callxml><accept/><wait value='300ms'/><disconnect/><wait value='5s'/></callxml>";
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null);
			var session = OnSskThread (() => _a.Calls.Select (c => c.CallXmlSession).Single (x => x != null));
			WaitUntil (() => outgoing.IsDisposed);
			Assert.True (outgoing.IsDisposedByRemoteSide);
			OnSskThread (() => {
				Assert.Null (session.SipCallNullable);
				Assert.True (session.ExecutedDisconnectAfterHavingCall);
				Assert.False (session.IsDisposed);
				session.Dispose ();
				return 0;
			});
		}

		[Fact]
		public void RunTenantScript_RunsTheScriptOfTheCallersTenant_ThenTheScriptGoesOn ()
		{
			_mvm.Tenants.NewTenant.TenantId = "ten1";
			_mvm.Tenants.AddNewTenant.Execute (null);
			_mvm.Tenants.GetTenantById ("ten1").Script = XElement.Parse ("<callxml><wait value='100ms'/></callxml>");
			// the caller's originator is set while the script waits, as performaaa sets it
			_mvm.IncomingCallXml = "<callxml><wait value='500ms'/><runtenantscript/><accept/><wait value='5s'/></callxml>";
			_a.SipModule.IncomingCallCreated += call => call.Originator = new OriginatorViewModel ((SoftswitchKernel)null, (OriginatorsViewModel)null, false) { TenantId = "ten1" };
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null, 3000);
			OnSskThread (() => { outgoing.ReleaseAndDispose (); return 0; });
		}

		[Fact]
		public void IfConferenceExists_RunsItsChildrenOnlyWhenTheConferenceExists ()
		{
			_mvm.IncomingCallXml = "<callxml><accept/><wait value='5s'/></callxml>";
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null);
			var session = OnSskThread (() => _a.Calls.Select (c => c.CallXmlSession).Single (x => x != null));
			string conference = "conf-" + Guid.NewGuid ().ToString ("N");
			OnSskThread (() => { session.JoinConference (conference, MediaDirection.Both, false, null, null, null); return 0; });
			var other = Run ("<callxml><ifconferenceexists value='other'><exit/></ifconferenceexists><wait value='5s'/></callxml>");
			var existing = Run ("<callxml><ifconferenceexists value='" + conference + "'><exit/></ifconferenceexists><wait value='5s'/></callxml>");
			Assert.True (existing.IsDisposed);
			Assert.False (other.IsDisposed);
			OnSskThread (() => { other.Dispose (); outgoing.ReleaseAndDispose (); return 0; });
		}

		[Fact]
		public void CallMaxAnsweredTime_ReleasesTheAnsweredCallWhenItEnds ()
		{
			SipCall incoming = null;
			_b.SipModule.IncomingCallCreated += call => call.BeginAnswer (null, null, null, PayloadType.Unknown, -1, null, false, 0, 0, null, ar => {
				call.EndAnswer (ar);
				incoming = call;
			});
			Run ("<callxml><call value='sip:200@127.0.0.1:" + _portB + "' maxansweredtime='500ms'/></callxml>");
			WaitUntil (() => incoming != null);
			var answered = Stopwatch.StartNew ();
			WaitUntil (() => incoming.IsDisposed, 3000);
			Assert.True (incoming.IsDisposedByRemoteSide);
			Assert.InRange (answered.ElapsedMilliseconds, 300, 1500);
		}

		DialerCampaignViewModel Campaign (string id, XElement script, int total)
		{
			var dc = new DialerCampaignViewModel { TenantId = "", _dialerCampaignId = id, _callxmlScript = script, _maxCallsToAttempt = total, _maxCallsPerSecond = 5 };
			lock (_mvm.DialerCampaigns.DialerCampaignsForAllTenants)
				_mvm.DialerCampaigns.DialerCampaignsForAllTenants.Add (dc);
			return dc;
		}

		[Fact]
		public void DialerCampaign_WithTheDefaultScript_CallsItsNumberListThroughItsTerminator_AndStopsAtItsTotal ()
		{
			int port = FreeUdpPort ();
			var terminators = _a.Terminators;
			lock (terminators.TerminatorsForAllTenants)
				terminators.TerminatorsForAllTenants.Add (new TerminatorViewModel (_a, terminators) { TerminatorId = "t1", _ipAddress = "127.0.0.1", _port = port, _enabled = true, TenantId = "" });
			var list = new NumberList (_mvm.NumberListsManager, "", "nl-" + Guid.NewGuid ().ToString ("N"));
			list.ReplaceFile2 (new MemoryStream (System.Text.Encoding.ASCII.GetBytes ("1001\n1002\n1003\n")));
			// the form's default script, with its terminator; the answered call waits 1 s instead of 30 s
			var form = new DialerCampaignViewModel (true);
			form.GetCallElement (false).SetAttributeValue (CallAction.attr_terminatorId, "t1");
			form.CallxmlScript.Descendants ("wait").Single ().SetAttributeValue ("value", "1s");
			var dc = Campaign ("dc1", form.CallxmlScript, 3);
			dc._numberListId_cld = list.Id;
			var p = Process.Start (new ProcessStartInfo ("sipp", "-sn uas -i 127.0.0.1 -p " + port + " -m 3 -timeout 20s -nostdin -trace_msg -message_file " + Path.Combine (_dir, "msg.log")) {
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			});
			try {
				p.BeginOutputReadLine ();
				p.BeginErrorReadLine ();
				Thread.Sleep (300);
				dc._enabled = true;
				Assert.True (p.WaitForExit (20000));
				Assert.Equal (0, p.ExitCode);
			} finally {
				if (!p.HasExited)
					p.Kill ();
			}
			var messages = File.ReadAllLines (Path.Combine (_dir, "msg.log"));
			var invites = messages.Where (l => l.StartsWith ("INVITE ")).ToList ();
			Assert.Equal (new[] { "1001", "1002", "1003" }, invites.Select (l => l.Split (' ') [1].Split ('@') [0].Substring (4)).OrderBy (x => x));
			// each To header is one name-addr
			Assert.All (messages.Where (l => l.StartsWith ("To:")), l => Assert.Matches ("^To: <sip:[^<>]+>(;tag=[^<>]+)?$", l));
			Assert.Equal (3, dc.CallsCreated);
			Assert.False (dc.Enabled);
			// the calls are filed under the campaign's id (Test_ID, the CDR page's campaign filter)
			WaitUntil (() => { lock (_mvm.Cdr.MemoryCalls) return _mvm.Cdr.MemoryCalls.Count (c => c.Direction == "out") == 3; });
			lock (_mvm.Cdr.MemoryCalls)
				Assert.All (_mvm.Cdr.MemoryCalls.Where (c => c.Direction == "out"), c => Assert.Equal ("dc1", c.TestId));
		}

		[Fact]
		public void DialerCampaign_WhoseScriptMakesNoCall_StopsAtItsTotal ()
		{
			var dc = Campaign ("dc2", XElement.Parse ("<callxml><wait value='10ms'/></callxml>"), 2);
			dc._enabled = true;
			WaitUntil (() => !dc.Enabled);
			Thread.Sleep (500);
			Assert.Equal (2, dc.CallsCreated);
		}
	}
}
