using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.SMPP;
using Solsanex.SMPP.Common;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Sends the SMS that started the session on: to the MC named by mcId, or to the bound ESME
	/// named by esmeId or systemId. When the ESME that submitted it asked for a delivery receipt,
	/// the receipt goes back to it once the next hop answered: delivered, or undeliverable.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("transfersms")]
	public class TransferSmsAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var received = session.Sms;
			if (received == null)
				throw new CallXmlException("'transfersms' needs a session started by a received SMS");

			var sms = new Sms
			{
				TenantId = received.TenantId,
				Esme = received.Esme,
				Source = received.Source,
				SourceNPI = received.SourceNPI,
				SourceTON = received.SourceTON,
				Destination = received.Destination,
				DestinationNPI = received.DestinationNPI,
				DestinationTON = received.DestinationTON,
				Text = received.Text,
				CodingStr = received.CodingStr
			};
			return SendSmsAction.Send(session, e, sms, () =>
			{
				var asked = received.SubmitSmData?.SMSCReceipt ?? SMSCDeliveryReceipt.None;
				if (asked == SMSCDeliveryReceipt.SuccessOrFailure || (asked == SMSCDeliveryReceipt.FailureOnly && !sms.TxSucceeded))
					SendSmsDlrAction.SendReceipt(session, received, sms.TxSucceeded ? MessageState.Delivered : MessageState.Undeliverable);
			}, userCallback);
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
