using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using SeldaLix.SMPP;
using Solsanex.SMPP.Common;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The SMPP module over the library, on 127.0.0.1: an MC pool of this module binds to this
	/// module's own SMPP server as an ESME.
	/// </summary>
	[Collection ("StaticObjects")]
	public class SmppTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-smpp-" + Guid.NewGuid ().ToString ("N"));
		SmppModule _module;

		public SmppTests ()
		{
			Directory.CreateDirectory (_dir);
		}

		public void Dispose ()
		{
			_module?.Dispose ();
			StaticObjects.Dispose ();
			Directory.Delete (_dir, true);
		}

		/// <summary>
		/// Runs the module's timers as the kernel's thread does (the 1 s tick retries a failed
		/// connect, e.g. one made before the listener was up).
		/// </summary>
		void PumpSskThreadUntil (Func<bool> done)
		{
			for (int i = 0; i < 1000 && !done (); i++) {
				if (i % 100 == 99)
					_module.OnTimer1s_sskThread ();
				_module.OnTimer10ms_sskThread ();
				Thread.Sleep (10);
			}
			Assert.True (done ());
		}

		[Fact]
		public void McPoolBindsToEsmeServer_AndSubmittedSmsArrivesAsReceivedSms ()
		{
			int port = FreeTcpPort ();
			File.WriteAllText (Path.Combine (_dir, "s.xml"), "<settings><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + port + "</LocalSmppPorts>" +
				"<esmes><esme id='e1' tenantId='' enabled='true' systemId='sys1' maxConnections='2' /></esmes></settings>");
			StaticObjects.Initialize (new[] { Path.Combine (_dir, "s.xml") }, "test");
			_module = new SmppModule ();
			_module.Esmes.EsmesForAllTenants.Single ()._password = "pw";

			Sms received = null;
			_module.ReceivedSms += sms => received = sms;
			var mc = new Mc (_module.Mcs) { _mcId = "m1", TenantId = "", _remoteHost = "127.0.0.1", _remotePort = port, _systemId = "sys1", _password = "pw", _enabled = true };
			_module.Mcs.McsForAllTenants.Add (mc);
			_module.OnTimer1s_sskThread ();
			PumpSskThreadUntil (() => mc.Available);

			bool sent = false;
			var outgoing = new Sms { Source = "111", Destination = "222", Text = "hello" };
			mc.SendSms (outgoing, () => sent = true);
			PumpSskThreadUntil (() => sent && received != null);

			Assert.Null (outgoing.TxError);
			Assert.True (outgoing.TxSucceeded);
			Assert.Equal (CommandStatus.ESME_ROK, outgoing.TxCommandStatus);
			Assert.NotNull (outgoing.ResponseDelayMs);
			Assert.Equal ("hello", received.Text);
			Assert.Equal ("222", received.Destination);
			Assert.Equal ("e1", received.EsmeId);
			// The server's message id reaches the MC side through submit_sm_resp.
			Assert.Equal (received.MessageId, outgoing.MessageId);
			Assert.Equal (2, _module.Cdr.CdrCountForDemoReport);

			// Disabling the MC closes its pool and opens nothing new.
			mc.Enabled = false;
			Assert.Empty (mc.ConnectionsForWebUI);
		}

		[Fact]
		public void WrongPasswordFailsTheBind_AndTheConnectionLeavesThePool ()
		{
			int port = FreeTcpPort ();
			File.WriteAllText (Path.Combine (_dir, "s.xml"), "<settings><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + port + "</LocalSmppPorts>" +
				"<esmes><esme id='e1' tenantId='' enabled='true' systemId='sys1' /></esmes></settings>");
			StaticObjects.Initialize (new[] { Path.Combine (_dir, "s.xml") }, "test");
			_module = new SmppModule ();
			_module.Esmes.EsmesForAllTenants.Single ()._password = "pw";

			var mc = new Mc (_module.Mcs) { _mcId = "m1", TenantId = "", _remoteHost = "127.0.0.1", _remotePort = port, _systemId = "sys1", _password = "bad", _enabled = true };
			mc.OnTimer1s_sskThread ();
			Assert.Single (mc.ConnectionsForWebUI);
			PumpSskThreadUntil (() => mc.ConnectionsForWebUI.Count == 0);
			Assert.False (mc.Available);
			Assert.True (mc.NeedsNewConnection);
		}

		[Fact]
		public void DataCodingIsNamedOrNumbered_EmptyIsDefaultAlphabet ()
		{
			Assert.Equal (DataCodings.GSM7, SmppConnectionS3.GetDataCoding (null));
			Assert.Equal (DataCodings.UCS2, SmppConnectionS3.GetDataCoding ("ucs2"));
			Assert.Equal (DataCodings.Latin1, SmppConnectionS3.GetDataCoding ("3"));
			Assert.Throws<CallXml.CallXmlException> (() => SmppConnectionS3.GetDataCoding ("klingon"));
		}

		[Fact]
		public void SmsCampaign_SendFieldsLiveInTheScript_AndSurviveSaveAndLoad ()
		{
			var form = new SmsCampaign (true) { SmsCampaignId = "c1", McId = "m1", Pattern_src = "S", MessageText = "T" };
			var c = new SmsCampaign { _smsCampaignId = form.SmsCampaignId, TenantId = "t", _callxmlScript = XElement.Parse (form.CallxmlScript.ToString ()), _maxMps = 4 };
			var loaded = SmsCampaign.FromXml (XElement.Parse (c.ToXml ().ToString ()));

			Assert.Equal (new[] { "c1", "t", "m1", "S", "T" }, new[] { loaded.SmsCampaignId, loaded.TenantId, loaded.McId, loaded.Pattern_src, loaded.MessageText });
			Assert.Equal (250, loaded.IntervalMs);
			Assert.False (loaded.Enabled);
			Assert.Throws<InvalidOperationException> (() => loaded.SmsCampaignId = "other");

			form.CallxmlScriptType = "custom";
			Assert.Equal ("m1", form.McId);
			Assert.Equal ("", form.Pattern_src);
		}
	}
}
