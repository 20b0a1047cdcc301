/*
 * Runs the script of the tenant that the current call's originator belongs to, then lets the
 * CallXml flow continue. A missing originator throws straight to the caller. An empty tenant id,
 * or a tenant with no script, completes the operation synchronously. Otherwise, the tenant
 * script's nodes are executed asynchronously, and the operation completes when they finish.
 */
using System;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction(new string[] { "runtenantscript" })]
	public class RunTenantScriptAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var originator = session.SipCall.Originator;
			if( originator == null )
			{
				// Thrown synchronously, before any callback can run.
				throw new CallXmlException("current call is not authorized, originator is NULL");
			}

			if( string.IsNullOrEmpty( originator.TenantId ) )
			{
				// Set before DoCallback, so the caller sees the operation as finished
				// synchronously.
				op.completedSynchronously = true;
				op.DoCallback();
				return op;
			}

			var tenant = session.CallXmlEngine.SSK.Tenants.GetTenantById(originator.TenantId, false);
			if( tenant.Script != null )
			{
				if( Logs.LogLevel_flag_debug ) Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "RunTenantScript: executing script of tenant {0}", tenant.TenantId);
				// The nested callback first ends the node execution with EndExecuteNodes, then
				// completes this action's operation.
				session.ExecuteNodes(tenant.Script, session.CurrentRootNodeCallXmlLocationLocalPath, ar =>
				{
					if( Logs.LogLevel_flag_debug ) Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "RunTenantScript: executed script of tenant {0}", tenant.TenantId);
					session.EndExecuteNodes(ar);
					op.DoCallback();
				}, true);
			}
			else
			{
				if( Logs.LogLevel_flag_debug ) Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "RunTenantScript: no script for tenant {0}, going next", tenant.TenantId);

				// A tenant without a script finishes the same way as a call without a tenant.
				op.completedSynchronously = true;
				op.DoCallback();
			}

			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
