using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Solsanex.SMPP;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.PDU;
using Xunit;

namespace SeldaLix.Tests.Solsanex
{
	/// <summary>
	/// The whole SMPP job on 127.0.0.1: an ESME (SmppClient) and an SMSC (SmppServer) of the library talk to each other.
	/// </summary>
	public class SmppLoopbackTests
	{
		static async Task<T> Within<T>(Task<T> task, int seconds = 10)
		{
			Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
			return await task;
		}

		[Fact]
		public async Task EsmeBindsSubmitsGetsReceiptQueriesAndUnbinds()
		{
			var submits = new ConcurrentQueue<(string Text, Concatenation Concat)>();
			string replacedText = null, cancelledId = null;
			var enquireLink = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			var unbound = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			int messageNumber = 0;

			var server = new SmppServer(new IPEndPoint(IPAddress.Loopback, 0));
			server.evClientBind += (s, c, bind) =>
			{
				if (bind.SystemId != "esme" || bind.Password != "secret")
					bind.Response.Header.Status = CommandStatus.ESME_RINVPASWD;
			};
			server.evClientSubmitSm += (s, c, sm) =>
			{
				sm.Response.MessageId = "M" + System.Threading.Interlocked.Increment(ref messageNumber);
				submits.Enqueue((sm.GetMessageText(c.EncodingMapper), sm.Concatenation));
			};
			server.evClientQuerySm += (s, c, q) =>
			{
				q.Response.MessageId = q.MessageId;
				q.Response.MessageState = MessageState.Delivered;
			};
			server.evClientCancelSm += (s, c, cancel) => cancelledId = cancel.MessageId;
			server.evClientReplaceSm += (s, c, r) => replacedText = r.GetMessageText(c.EncodingMapper);
			server.evClientEnquireLink += (s, c, e) => enquireLink.TrySetResult(true);
			server.evClientUnBind += (s, c, u) => unbound.TrySetResult(true);
			server.evClientDisconnected += (s, c) => { if (c.SystemID == "esme") disconnected.TrySetResult(true); };
			await server.StartAsync();
			int port = ((IPEndPoint)server.ActualEndpoint).Port;
			try
			{
				using (var intruder = new SmppClient())
				{
					Assert.True(await intruder.ConnectAsync("127.0.0.1", port));
					var refused = await intruder.BindAsync("esme", "wrong");
					Assert.Equal(CommandStatus.ESME_RINVPASWD, refused.Header.Status);
					Assert.NotEqual(ConnectionStatus.Bound, intruder.Status);
				}

				var client = new SmppClient { EnquireInterval = TimeSpan.FromMilliseconds(300) };
				var receipt = new TaskCompletionSource<DeliverSm>(TaskCreationOptions.RunContinuationsAsynchronously);
				client.evDeliverSm += (s, d) => receipt.TrySetResult(d);
				Assert.True(await client.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port)));
				var bindResp = await client.BindAsync("esme", "secret", ConnectionMode.Transceiver);
				Assert.Equal(CommandStatus.ESME_ROK, bindResp.Header.Status);
				Assert.Equal(ConnectionStatus.Bound, client.Status);

				const string gsmText = "Price: {5} €, [ok]";
				var gsm = await client.SubmitAsync(SMS.ForSubmit().From("1111").To("79001234567").Coding(DataCodings.GSM7).Text(gsmText).DeliveryReceipt());
				var longText = string.Concat(Enumerable.Repeat("Привет, мир! ", 12));
				var ucs2 = await client.SubmitAsync(SMS.ForSubmit().From("1111").To("79001234567").Coding(DataCodings.UCS2).Text(longText));
				Assert.Single(gsm);
				Assert.Equal(3, ucs2.Length);
				Assert.All(gsm.Concat(ucs2), r => Assert.Equal(CommandStatus.ESME_ROK, r.Header.Status));
				var seen = submits.ToArray();
				Assert.Equal(gsmText, seen[0].Text);
				Assert.Null(seen[0].Concat);
				var parts = seen.Skip(1).OrderBy(p => p.Concat.SequenceNumber).ToArray();
				Assert.All(parts, p => Assert.Equal(3, p.Concat.Total));
				Assert.Single(parts.Select(p => p.Concat.ReferenceNumber).Distinct());
				Assert.Equal(longText, string.Concat(parts.Select(p => p.Text)));

				var serverClient = server.ConnectedClients.Single(c => c.Status == ConnectionStatus.Bound);
				var delivered = await serverClient.DeliverAsync(SMS.ForDeliver().From("79001234567").To("1111").Coding(DataCodings.GSM7)
					.Receipt(new Receipt { MessageId = gsm[0].MessageId, State = MessageState.Delivered, Submitted = 1, Delivered = 1, SubmitDate = DateTime.Now, DoneDate = DateTime.Now, ErrorCode = "0", Text = gsmText }));
				Assert.Equal(CommandStatus.ESME_ROK, delivered.Single().Header.Status);
				var dlr = await Within(receipt.Task);
				Assert.NotNull(dlr.Receipt);
				Assert.Equal(gsm[0].MessageId, dlr.Receipt.MessageId);
				Assert.Equal(MessageState.Delivered, dlr.Receipt.State);

				var query = await client.QueryAsync(gsm[0].MessageId, new SmeAddress("1111"));
				Assert.Equal(CommandStatus.ESME_ROK, query.Header.Status);
				Assert.Equal(MessageState.Delivered, query.MessageState);
				Assert.Equal(CommandStatus.ESME_ROK, (await client.CancelAsync(ucs2[0].MessageId)).Header.Status);
				Assert.Equal(ucs2[0].MessageId, cancelledId);
				var replace = new ReplaceSm { MessageId = gsm[0].MessageId, SourceAddress = new SmeAddress("1111") };
				replace.UserData.ShortMessage = new GSMEncoding().GetBytes("New text");
				Assert.Equal(CommandStatus.ESME_ROK, (await client.ReplaceAsync(replace)).Header.Status);
				Assert.Equal("New text", replacedText);

				Assert.True(await Within(enquireLink.Task));
				Assert.Equal(CommandStatus.ESME_ROK, (await client.UnbindAsync()).Header.Status);
				Assert.True(await Within(unbound.Task));
				Assert.NotEqual(ConnectionStatus.Bound, client.Status);
				await client.DisconnectAsync();
				Assert.Equal(ConnectionStatus.Closed, client.Status);
				Assert.True(await Within(disconnected.Task));
				client.Dispose();
			}
			finally
			{
				await server.StopAsync();
			}
		}
	}
}
