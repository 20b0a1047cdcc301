using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Collects DTMF digits of the session's call into the variable "var" until "maxdigits" digits
	/// (default 1), the "terminator" digit or "maxtime" (default 10s) has passed.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("waitfordtmf")]
	public class WaitForDtmfAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var call = session.SipCall;
			var varName = session.GetOptionalAttribute(element, "var");
			var maxDigits = int.Parse(session.GetOptionalAttribute(element, "maxdigits") ?? "1");
			var terminator = session.GetOptionalAttribute(element, "terminator");
			var maxTime = TimeSpanConvertor.TimeSpanFromStrNullable(session.GetOptionalAttribute(element, "maxtime")) ?? TimeSpan.FromSeconds(10);
			string digits = "";
			bool ended = false;
			Func<string, bool> handler = null;
			Action end = () =>
			{
				if (ended)
					return;
				ended = true;
				call.DtmfEventHandlers.Remove(handler);
				if (varName != null)
					session.SetVariable(varName, digits);
				op.DoCallback();
			};
			handler = digit =>
			{
				if (digit != terminator)
					digits += digit;
				if (digit == terminator || digits.Length >= maxDigits)
					end();
				return false;
			};
			call.DtmfEventHandlers.Add(handler);
			session.CallXmlEngine.SSK.DelayedEvents.Add(maxTime, end);
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
