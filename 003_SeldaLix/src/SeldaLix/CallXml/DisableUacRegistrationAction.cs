/*
 * Handles the CallXML element registered as "disableuacregistration". It reads the "value" and
 * "maxtime" attributes and tells the SIP module's client registrations to disable registration for
 * that source for the parsed duration.
 */
using SeldaLix;
using System;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("disableuacregistration")]
	public class DisableUacRegistrationAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var sourceId = session.GetAttribute(e, "value");
			var maxTime = TimeSpanConvertor.TimeSpanFromStr(session.GetAttribute(e, "maxtime"), false);
			session.CallXmlEngine.SSK.SipModule.RegisterClients.DisableRegistration(sourceId, maxTime);
			// The work finishes inside BeginExecute, so the operation is signalled before it is
			// returned and EndExecute only collects it.
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
