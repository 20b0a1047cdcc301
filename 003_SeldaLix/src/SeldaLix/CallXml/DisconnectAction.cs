using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Releases the session's call (BYE when answered, else the final response in "value", default
	/// 603) and detaches it from the session: the script goes on without a call, and the engine does
	/// not dispose the session at the end of its nodes (ExecutedDisconnectAfterHavingCall).
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("disconnect")]
	public class DisconnectAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var call = session.SipCallNullable;
			if (call != null)
			{
				if (!call.IsDisposed)
				{
					var value = session.GetOptionalAttribute(element, "value");
					call.ReleaseAndDispose(string.IsNullOrEmpty(value) ? (call.CallIsAnswered ? (StatusCode?)null : StatusCode.Declined) : (StatusCode)int.Parse(value));
				}
				session.SipCallNullable = null;
				session.ExecutedDisconnectAfterHavingCall = true;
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
