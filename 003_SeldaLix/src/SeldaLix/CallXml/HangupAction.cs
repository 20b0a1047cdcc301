using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Releases the session's call: BYE when answered, else the final response in "value" (a SIP status
	/// code, default 603 Decline for an incoming call). The script goes on after it.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("hangup", "reject")]
	public class HangupAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var call = session.SipCallNullable;
			if (call != null && !call.IsDisposed)
			{
				var value = session.GetOptionalAttribute(element, "value");
				call.ReleaseAndDispose(string.IsNullOrEmpty(value) ? (call.CallIsAnswered ? (StatusCode?)null : StatusCode.Declined) : (StatusCode)int.Parse(value));
			}
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
