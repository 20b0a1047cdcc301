using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Writes "value" (variables expanded) to the CallXML log at Info level.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("log")]
	public class LogAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			Logs.WriteToLog(LogModule.callxml, session, LogLevel.Info, "{0}", session.GetAttribute(element, "value"));
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
