using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Sends the digits in "value" as DTMF (RFC 2833 events on the call's RTP stream).
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("senddtmf")]
	public class SendDtmfAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			session.SipCall.EnqueueSendDtmf(session.GetAttribute(element, "value"));
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
