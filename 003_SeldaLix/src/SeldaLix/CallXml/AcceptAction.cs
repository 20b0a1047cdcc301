using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Answers the session's incoming call (200 OK with the SDP answer); completes when it is answered.
	/// An already answered call completes at once.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("accept", "answer")]
	public class AcceptAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var call = session.SipCall;
			if (call.CallIsAnswered)
			{
				op.DoCallback();
				return op;
			}

			call.BeginAnswer(null, null, null, PayloadType.Unknown, 0, null, session.GetOptionalAttribute(element, "disableRtp") == "true", 0, 0, null, ar =>
			{
				try
				{
					call.EndAnswer(ar);
					op.DoCallback();
				}
				catch (Exception exc)
				{
					op.DoCallbackWithException(exc);
				}
			});
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
