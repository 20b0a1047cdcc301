using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SMPP;
using Solsanex.SMPP;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// SMS routing of the softswitch on 127.0.0.1: the program's MainViewModel (softswitch product)
	/// runs its SMPP server for ESMEs and an MC connection to a second SMPP server (the test's);
	/// the ESME and MC scripts and SMS campaigns run the CallXML SMS actions.
	/// </summary>
	[Collection ("StaticObjects")]
	public class SmsRoutingTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-sms-" + Guid.NewGuid ().ToString ("N"));
		readonly int _smppPort = FreeTcpPort ();
		readonly SmppServer _mcServer;
		readonly ConcurrentQueue<SubmitSm> _mcSubmits = new ConcurrentQueue<SubmitSm> ();
		CommandStatus _mcSubmitStatus = CommandStatus.ESME_ROK;
		MainViewModel _mvm;
		SmppClient _esme;
		readonly ConcurrentQueue<DeliverSm> _esmeDelivers = new ConcurrentQueue<DeliverSm> ();

		public SmsRoutingTests ()
		{
			Directory.CreateDirectory (_dir);
			// The library's loggers of an earlier test's program write to its closed log.
			Solsanex.SMPP.Logging.LogManager.SetLoggerFactory (new Solsanex.SMPP.Logging.NullLogFactory ());
			_mcServer = new SmppServer (new IPEndPoint (IPAddress.Loopback, 0));
			_mcServer.evClientBind += (s, c, b) => { };
			_mcServer.evClientSubmitSm += (s, c, sm) => {
				sm.Response.Header.Status = _mcSubmitStatus;
				sm.Response.MessageId = "mc" + _mcSubmits.Count;
				_mcSubmits.Enqueue (sm);
			};
			_mcServer.StartAsync ().Wait ();
		}

		public void Dispose ()
		{
			_esme?.Dispose ();
			_mcServer.StopAsync ().Wait ();
			_mvm?.Dispose (false);
			ProductInfo.ProductIsSeldalixSoftswitch = false;
			Directory.Delete (_dir, true);
		}

		static void WaitUntil (Func<bool> condition)
		{
			TestSupport.WaitUntil (condition, 8000);
		}

		/// <summary>
		/// Starts the softswitch with ESME e1 (system ID sys1, no password) and MC m1 (the test's
		/// server), each with the given script, and the given SMS campaigns.
		/// </summary>
		void Start (string esmeScript, string mcScript, string smsCampaigns = "")
		{
			var settings = Path.Combine (_dir, "s.xml");
			File.WriteAllText (settings, "<settings><LocalSIPPort>" + FreeUdpPort () + "</LocalSIPPort>" +
				"<LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + _smppPort + "</LocalSmppPorts>" +
				"<esmes><esme id='e1' tenantId='' enabled='true' systemId='sys1'>" + esmeScript + "</esme></esmes>" +
				"<mcs><mc id='m1' tenantId='' enabled='true' remoteHost='127.0.0.1' remotePort='" + ((IPEndPoint)_mcServer.ActualEndpoint).Port +
				"' systemId='ss'>" + mcScript + "</mc></mcs>" +
				"<smsCampaigns>" + smsCampaigns + "</smsCampaigns></settings>");
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			_mvm = StartMainViewModel (LauncherType.winService, settings, true);
			WaitUntil (() => _mvm.Mcs.McsForAllTenants.Single ().Available);
		}

		void BindEsme ()
		{
			_esme = new SmppClient ();
			_esme.evDeliverSm += (s, d) => _esmeDelivers.Enqueue (d);
			Assert.True (_esme.ConnectAsync ("127.0.0.1", _smppPort).Result);
			Assert.Equal (CommandStatus.ESME_ROK, _esme.BindAsync ("sys1", "", ConnectionMode.Transceiver).Result.Header.Status);
		}

		[Fact]
		public void EsmeSmsGoesToMc_WithReceipt_AndMcSmsReachesTheEsme ()
		{
			Start ("<callxml><transfersms mcId='m1' /></callxml>", "<callxml><transfersms esmeId='e1' /></callxml>");
			BindEsme ();

			var resp = _esme.SubmitAsync (SMS.ForSubmit ().From ("111").To ("222").Coding (DataCodings.GSM7).Text ("to the MC").DeliveryReceipt ()).Result.Single ();
			Assert.Equal (CommandStatus.ESME_ROK, resp.Header.Status);
			WaitUntil (() => _mcSubmits.Count == 1 && _esmeDelivers.Count == 1);
			var atMc = _mcSubmits.Single ();
			Assert.Equal (new[] { "111", "222", "to the MC" }, new[] { atMc.SourceAddress.Address, atMc.DestinationAddress.Address, atMc.GetMessageText (EncodingMapper.Default) });
			var receipt = _esmeDelivers.Single ().Receipt;
			Assert.Equal (resp.MessageId, receipt.MessageId);
			Assert.Equal (MessageState.Delivered, receipt.State);

			var mcSide = _mcServer.ConnectedClients.Single (c => c.Status == ConnectionStatus.Bound);
			var delivered = mcSide.DeliverAsync (SMS.ForDeliver ().From ("333").To ("444").Coding (DataCodings.GSM7).Text ("to the ESME")).Result.Single ();
			Assert.Equal (CommandStatus.ESME_ROK, delivered.Header.Status);
			WaitUntil (() => _esmeDelivers.Count == 2);
			var atEsme = _esmeDelivers.Last ();
			Assert.Null (atEsme.Receipt);
			Assert.Equal (new[] { "333", "444", "to the ESME" }, new[] { atEsme.SourceAddress.Address, atEsme.DestinationAddress.Address, atEsme.GetMessageText (EncodingMapper.Default) });

			// Received from the ESME, sent to the MC, received from the MC, sent to the ESME.
			var cdr = _mvm.SmsCdr.CdrForWebUi.Reverse ().Select (x => x.DirectionStr + " " + x.EsmeId + " " + x.McId + " " + x.TxSucceeded).ToArray ();
			Assert.Equal (new[] { "in e1  False", "out e1 m1 True", "in  m1 False", "out e1  True" }, cdr);
		}

		[Fact]
		public void RefusedTransfer_IsAFailure_AndTheAskedReceiptSaysUndeliverable ()
		{
			_mcSubmitStatus = CommandStatus.ESME_RTHROTTLED;
			Start ("<callxml><transfersms mcId='m1' /></callxml>", "");
			BindEsme ();

			var resp = _esme.SubmitAsync (SMS.ForSubmit ().From ("111").To ("222").Text ("x").DeliveryReceipt (SMSCDeliveryReceipt.FailureOnly)).Result.Single ();
			WaitUntil (() => _esmeDelivers.Count == 1);
			Assert.Equal (resp.MessageId, _esmeDelivers.Single ().Receipt.MessageId);
			Assert.Equal (MessageState.Undeliverable, _esmeDelivers.Single ().Receipt.State);
			var sent = _mvm.SmsCdr.CdrForWebUi.First ();
			Assert.False (sent.TxSucceeded);
			Assert.Equal (CommandStatus.ESME_RTHROTTLED, sent.TxCommandStatus);
		}

		[Fact]
		public void SendSmsDlr_AnswersTheSubmittingEsmeWithTheScriptsState ()
		{
			Start ("<callxml><sendsmsdlr messageState='5' /></callxml>", "");
			BindEsme ();

			var resp = _esme.SubmitAsync (SMS.ForSubmit ().From ("111").To ("222").Text ("x")).Result.Single ();
			WaitUntil (() => _esmeDelivers.Count == 1);
			Assert.Equal (resp.MessageId, _esmeDelivers.Single ().Receipt.MessageId);
			Assert.Equal (MessageState.Undeliverable, _esmeDelivers.Single ().Receipt.State);
			Assert.Empty (_mcSubmits);
		}

		[Fact]
		public void SmsCampaign_SendsToEachNumberOfItsList_AndStopsAtItsTotal ()
		{
			var listId = "smslist" + Guid.NewGuid ().ToString ("N");
			var listFile = Path.Combine (StaticObjects.BaseDirectory, "NumberLists", listId + ".txt");
			Directory.CreateDirectory (Path.GetDirectoryName (listFile));
			File.WriteAllText (listFile, "1001\n1002\n1003\n");
			try {
				Start ("", "", "<smsCampaign id='c1' tenantId='' enabled='true' maxMps='20' maxTotalSmsCountToAttempt='3'><callxml>" +
					"<sendsms mcId='m1' src='S1' dstNumberListId='" + listId + "' text='offer $apiSequenceNumber;' /></callxml></smsCampaign>");
				var campaign = _mvm.SmsCampaigns.SmsCampaignsList.Single ();
				WaitUntil (() => !campaign.Enabled && _mcSubmits.Count == 3);
				Thread.Sleep (300);
				Assert.Equal (new[] { "1001 offer 0", "1002 offer 1", "1003 offer 2" },
					_mcSubmits.Select (x => x.DestinationAddress.Address + " " + x.GetMessageText (EncodingMapper.Default)).OrderBy (x => x));
				Assert.Equal (3, campaign.TotalAttemptedSmsCount);
				Assert.All (_mvm.SmsCdr.CdrForWebUi, x => Assert.Equal ("c1", x.SmsCampaignId));
			} finally {
				File.Delete (listFile);
			}
		}
	}
}
