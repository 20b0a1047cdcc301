using System;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// &lt;if test="..."&gt; runs its children when the test passes; else the children of the first
	/// following sibling &lt;elseif test="..."&gt; whose test passes, or of a following &lt;else&gt;.
	/// The session skips elseif/else when it reaches them in turn.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("if")]
	public class IfAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);

			XElement branch = null;
			if (session.Test(e))
			{
				branch = e;
			}
			else
			{
				for (XElement next = NextElement(e); next != null && (next.Name == "elseif" || next.Name == "else"); next = NextElement(next))
				{
					if ((string)next.Attribute("enabled") == "false")
					{
						continue;
					}
					if (next.Name == "else" || session.Test(next))
					{
						branch = next;
						break;
					}
				}
			}

			return ExecuteChildren(session, branch, op);
		}

		/// <summary>
		/// Runs the children of branch (none when it is null) and completes op when they have run.
		/// </summary>
		internal static IAsyncResult ExecuteChildren(CallXmlSession session, XElement branch, Operation op)
		{
			if (branch == null || !branch.HasElements)
			{
				op.completedSynchronously = true;
				op.DoCallback();
				return op;
			}

			session.ExecuteNodes(branch, session.CurrentRootNodeCallXmlLocationLocalPath, ar =>
			{
				try
				{
					session.EndExecuteNodes(ar);
				}
				catch (Exception exc)
				{
					op.DoCallbackWithException(exc);
					return;
				}
				if (((Operation)ar).completedSynchronously)
				{
					op.completedSynchronously = true;
				}
				op.DoCallback();
			});

			return op;
		}

		private static XElement NextElement(XElement e)
		{
			for (XNode node = e.NextNode; node != null; node = node.NextNode)
			{
				if (node is XElement element)
				{
					return element;
				}
			}
			return null;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
