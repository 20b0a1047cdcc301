using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Runs its children, with the chance in "probability" (0..1, default 1; drawn from the session's
	/// random numbers), else skips them.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("block")]
	public class BlockAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
			return IfAction.ExecuteChildren(session, element.HasElements && RunsChildren(session, element) ? element : null, new Operation(userCallback));
		}

		protected virtual bool RunsChildren(CallXmlSession session, XElement element)
		{
			return CallXmlSession.GetRandomDouble() < (session.GetOptionalDoubleAttribute(element, "probability") ?? 1);
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}

	/// <summary>
	/// Runs its children when the conference named in "value" exists.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("ifconferenceexists")]
	public class IfConferenceExistsAction : BlockAction
	{
		protected override bool RunsChildren(CallXmlSession session, XElement element)
		{
			return session.ConferenceExists(session.GetAttribute(element, "value"));
		}
	}
}
