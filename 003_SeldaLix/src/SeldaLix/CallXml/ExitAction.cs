using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Ends the script: disposes the session, which releases its call (BYE when answered).
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("exit")]
	public class ExitAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			session.Dispose();
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
