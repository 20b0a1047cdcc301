using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Sends the audio received on the session's (answered) call back to the caller, for "maxtime" or,
	/// without it, until the call ends; then the script goes on.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("loopbackaudio")]
	public class LoopbackAudioAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			SipCall call = session.SipCall;
			TimeSpan? maxTime = TimeSpanConvertor.TimeSpanFromStrNullable(session.GetOptionalAttribute(element, "maxtime"));
			call.SetAudioLoopback(true);
			bool ended = false;
			Action end = () =>
			{
				if (ended) return;
				ended = true;
				if (!call.IsDisposed)
					call.SetAudioLoopback(false);
				op.DoCallback();
			};
			call.Disposed += () => end();
			if (maxTime != null)
				session.CallXmlEngine.SSK.DelayedEvents.Add(maxTime.Value, end);
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
