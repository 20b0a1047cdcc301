using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using SeldaLix.SMPP;
using Solsanex.SMPP;
using Solsanex.SMPP.Common;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Sends a delivery receipt for the SMS that started the session back to the ESME that
	/// submitted it, with the message state given by messageState (a number, e.g. 2 = delivered,
	/// or a name).
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("sendsmsdlr")]
	public class SendSmsDlrAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var sms = session.Sms;
			if (sms?.EsmeClient == null)
				throw new CallXmlException("'sendsmsdlr' needs a session started by an SMS submitted by an ESME");

			MessageState state;
			if (!Enum.TryParse(session.GetAttribute(e, "messageState"), true, out state))
				throw new CallXmlException("invalid messageState in 'sendsmsdlr'");

			SendReceipt(session, sms, state);
			var op = new Operation(userCallback) { completedSynchronously = true };
			op.DoCallback();
			return op;
		}

		/// <summary>
		/// A receipt goes from the SMS's destination to its source; its failure is logged.
		/// </summary>
		internal static void SendReceipt(CallXmlSession session, Sms sms, MessageState state)
		{
			var text = sms.Text ?? "";
			var data = sms.SubmitSmData;
			sms.EsmeClient.DeliverAsync(SMS.ForDeliver()
				.From(data.DestinationAddress)
				.To(data.SourceAddress)
				.Coding(data.DataCoding)
				.Receipt(new Receipt
				{
					DoneDate = DateTime.Now,
					State = state,
					MessageId = sms.MessageId,
					ErrorCode = "0",
					SubmitDate = sms.Time,
					Text = text.Substring(0, Math.Min(20, text.Length))
				})).ContinueWith(t => Logs.OnException(t.Exception, session, "sending delivery receipt"), TaskContinuationOptions.OnlyOnFaulted);
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
