using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Solsanex.SMPP;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;
using SeldaLix.CallXml;
using SeldaLix.WebServer;

namespace SeldaLix.SMPP
{
	/// <summary>
	/// One SMPP client session (transceiver bind) of an MC's pool. A session that fails to connect
	/// or bind, or that drops later, leaves the pool, so the MC's 1 s tick opens a new one. At most
	/// MaxPendingSubmitsCount submits wait for their responses at once; more wait for a free slot.
	/// </summary>
	public class SmppConnectionS3: IDataElementForHtmlTable, IDisposable
	{
		readonly Mc _mc;
		readonly SmppClient _client=new SmppClient();
		readonly SemaphoreSlim _pendingSubmitsSlots;
		long _pendingSubmitsCount;
		int _disposed;

		public SmppConnectionS3(Mc mc)
		{
			_mc=mc;
			_pendingSubmitsSlots=new SemaphoreSlim(mc.MaxPendingSubmitsCount);
			if(mc.UseSSL)
				_client.EnabledSslProtocols=SslProtocols.Tls12;
			_client.evDeliverSm+=client_evDeliverSm;
			_client.evDisconnected+=client_evDisconnected;
		}

		public ConnectionStatus Status => _client.Status;

		public double AvgRequestsPerSecond => _client.Metrics?.Sent.Requests.AvgPerSecond ?? 0;

		/// <summary>
		/// Submits sent and not yet answered, plus those waiting for a free slot.
		/// </summary>
		public long PendingSubmitsCount => Interlocked.Read(ref _pendingSubmitsCount);

		public async Task ConnectAsync()
		{
			try
			{
				if(!await _client.ConnectAsync(_mc.RemoteHost, _mc.RemotePort))
					throw new SmppConnectionException($"can not connect to {_mc.RemoteHost}:{_mc.RemotePort}");

				var resp=await _client.BindAsync(_mc.SystemId, _mc.Password, ConnectionMode.Transceiver);
				if(resp.Header.Status!=CommandStatus.ESME_ROK)
					throw new SmppException($"bind to {_mc.RemoteHost}:{_mc.RemotePort} failed: {resp.Header.Status}");

				Logs.WriteToLog(LogModule.smpp, _mc.McId, LogLevel.Info, "SMPP connection to {0}:{1} is bound", _mc.RemoteHost, _mc.RemotePort);
			}
			catch(Exception exc)
			{
				Logs.WriteToLog(LogModule.smpp, _mc.McId, LogLevel.Info, "SMPP connection to {0}:{1} failed: {2}", _mc.RemoteHost, _mc.RemotePort, exc.Message);
				LeavePool();
			}
		}

		private void client_evDisconnected(object sender)
		{
			if(_disposed!=0) return;
			Logs.WriteToLog(LogModule.smpp, _mc.McId, LogLevel.Info, "SMPP connection to {0}:{1} is disconnected", _mc.RemoteHost, _mc.RemotePort);
			LeavePool();
		}

		private void LeavePool()
		{
			_mc.ConnectionsLock.AcquireWriterLock(10000);
			try
			{
				_mc.Connections.Remove(this);
			}
			finally
			{
				_mc.ConnectionsLock.ReleaseWriterLock();
			}
			Dispose();
		}

		/// <summary>
		/// A deliver_sm from the MC becomes an incoming Sms of this MC. Delivery receipts are only
		/// logged.
		/// </summary>
		private void client_evDeliverSm(object sender, DeliverSm data)
		{
			if(data.Receipt!=null)
			{
				Logs.WriteToLog(LogModule.smpp, _mc.McId, LogLevel.Debug, "received delivery receipt: messageId={0} state={1}", data.Receipt.MessageId, data.Receipt.State);
				return;
			}

			var sms=new Sms
			{
				InOrOut=true,
				TenantId=_mc.TenantId,
				Mc=_mc,
				Source=data.SourceAddress.Address,
				SourceNPI=(byte)data.SourceAddress.NPI,
				SourceTON=(byte)data.SourceAddress.TON,
				Destination=data.DestinationAddress.Address,
				DestinationNPI=(byte)data.DestinationAddress.NPI,
				DestinationTON=(byte)data.DestinationAddress.TON,
				Text=data.GetMessageText(_client.EncodingMapper)
			};
			SmppModule.Instance.Cdr.OnReceivedSms(sms);
		}

		/// <summary>
		/// Submits the Sms and records status, message id and response delay in it. Failures throw;
		/// the caller (Mc) stores them in sms.TxError and queues cb_sskthread itself.
		/// </summary>
		public async Task SendSmsAsync(Sms sms, Action cb_sskthread)
		{
			sms.Mc=_mc;
			sms.TenantId=_mc.TenantId;
			SmppModule.Instance.Cdr.OnSendingSms(sms);

			var builder=SMS.ForSubmit()
				.From(new SmeAddress(sms.Source, (AddressTON)sms.SourceTON, (AddressNPI)sms.SourceNPI))
				.To(new SmeAddress(sms.Destination, (AddressTON)sms.DestinationTON, (AddressNPI)sms.DestinationNPI))
				.Coding(GetDataCoding(sms.CodingStr))
				.Text(sms.Text);

			Interlocked.Increment(ref _pendingSubmitsCount);
			try
			{
				await _pendingSubmitsSlots.WaitAsync();
				try
				{
					var sw=Stopwatch.StartNew();
					var resp=await _client.SubmitAsync(builder);
					var ms=sw.Elapsed.TotalMilliseconds;

					// A long text goes in several parts; the first failed part, else the last one,
					// gives the result.
					var r=resp.FirstOrDefault(x => x.Header.Status!=CommandStatus.ESME_ROK) ?? resp.Last();
					sms.MessageId=r.MessageId;
					sms.TxCommandStatus=r.Header.Status;
					sms.OnMeasuredResponseDelay(ms);
					sms.TxSucceeded=r.Header.Status==CommandStatus.ESME_ROK;
				}
				finally
				{
					_pendingSubmitsSlots.Release();
				}
			}
			finally
			{
				Interlocked.Decrement(ref _pendingSubmitsCount);
			}
		}

		/// <summary>
		/// Empty gives the MC's default alphabet; otherwise a DataCodings name (any case) or its
		/// number, e.g. "UCS2" or "8".
		/// </summary>
		public static DataCodings GetDataCoding(string codingStr)
		{
			if(string.IsNullOrEmpty(codingStr))
				return DataCodings.GSM7;
			DataCodings r;
			if(Enum.TryParse(codingStr, true, out r))
				return r;
			throw new CallXmlException("unknown SMS data coding: " + codingStr);
		}

		public void Dispose()
		{
			if(Interlocked.Exchange(ref _disposed, 1)!=0) return;
			_client.evDeliverSm-=client_evDeliverSm;
			_client.Dispose();
		}

		string IDataElementForHtmlTable.HtmlTableHeader =>
			ClientSideBindingProcedures.RenderHtmlPlaceholders("<tr><th>Remote IP:port</th><th>Status</th><th>Pending submits</th><th>Requests per second (avg)</th></tr>", null, true);

		string IDataElementForHtmlTable.HtmlTableRow =>
			string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3:0.000}</td></tr>",
				HttpUtility.HtmlEncode(_client.RemoteEndPoint?.ToString() ?? ""), Status, PendingSubmitsCount, AvgRequestsPerSecond);

		string IDataElementForHtmlTable.Id => _client.Name;
	}
}
