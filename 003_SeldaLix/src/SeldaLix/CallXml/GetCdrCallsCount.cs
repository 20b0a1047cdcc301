/*
 * Counts call detail records and stores the count as a session variable. BeginExecute reads the
 * attributes on the caller's thread and posts the counting work to the GUI thread. When an
 * expression or a period is given, it walks the in-memory call list from newest to oldest,
 * applying the tenant and expression filters. Otherwise it asks the Cdr object to query calls
 * filtered only by tenant, with no start time. The result, or any exception, is handed to
 * StaticObjects.Processor, which sets the variable and completes the Operation that EndExecute
 * waits on.
 */
using System;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.CallXml
{
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction(new string[] { "getcdrcallscount" })]
	public class GetCdrCallsCount: CallXmlAction
	{
		const string attr_period = "period";
		const string attr_expression = "expression";
		const string attr_varname = "var";
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);

			// period is a nullable TimeSpan, read through GetOptionalAttribute; a null period
			// means no lower time bound.
			var period = TimeSpanConvertor.TimeSpanFromStrNullable( session.GetOptionalAttribute(e, attr_period) );
			string expression = session.GetAttribute(e, attr_expression);
			string varName = session.GetAttribute(e, attr_varname);

			Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "enqueued cdr query in gui thread: {0}", expression);

			// Started before the work is queued, so the elapsed time covers both the wait for the
			// GUI thread and the query itself.
			var sw = System.Diagnostics.Stopwatch.StartNew();

			session.CallXmlEngine.MainViewModel.TryBeginInvokeInGuiThread(() =>
			{
				try
				{
					Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "executing cdr query in gui thread: {0}", expression);

					// A null tenantId means calls are not filtered by tenant.
					string tenantId = null;
					if( session.SipCallNullable != null && session.SipCallNullable.Originator != null )
					{
						tenantId = session.SipCallNullable.Originator.TenantId;
					}

					int count = 0;

					if( expression != null || period != null )
					{
						// For example, a period of one hour with a CDR clock of 12:00 gives 11:00.
						// With no period, MinValue is used, so no call counts as too old.
						var fromDateTime = period != null ? MainViewModel.Instance.DateTimeNowForCdr - period.Value : DateTime.MinValue;
						// Walks from newest to oldest. The early break relies on the list being in
						// creation order, with the oldest call first.
						var node = MainViewModel.Instance.Cdr.MemoryCalls.Last;
						while( node != null )
						{
							var call = node.Value;

							if( call.DateCreated < fromDateTime )
							{
								// too old
								break;
							}

							// Calls of other tenants are skipped without ending the walk.
							if( tenantId != null && call.TenantId != tenantId )
							{
								// call is not accessible
							}
							else if( CdrViewModel.FilterCall(call, expression) )
							{
								count++;
							}

							node = node.Previous;
						}
					}
					else
					{
						if( WebThreadContext.EnableMultitenancy )
						{
							// Thrown inside the GUI work, so it reaches the script through the
							// catch below and the exception callback.
							throw new NotImplementedException("getcdrcallscount is not valid in multitenant mode");
						}

						var cdr = session.CallXmlEngine.MainViewModel.Cdr;
						cdr.QueryCalls(
							call =>
							{
								count++;
							},
							null,
							null,
							period != null ? (DateTime?)session.CallXmlEngine.SSK.DateTimeNow - period : null,
							null,
							tenantId,
							null,
							null,
							false
						);
					}

					var elapsed = sw.Elapsed.TotalMilliseconds;

					// For example, 1500 ms is logged as a Warning and 200 ms as Info.
					LogLevel ll = elapsed > 1000 ? LogLevel.Warning : LogLevel.Info;

					Logs.WriteToLog(LogModule.callxml, session, ll, "executed query in gui thread: {0} calls. {1}ms elapsed", count, elapsed);

					// The variable is set and the operation completed on the processor queue, not
					// on the GUI thread.
					StaticObjects.Processor.Enqueue(() =>
					{
						session.SetVariable(varName, count.ToString());
						op.DoCallback();
					}, false);
				}
				catch( Exception exc )
				{
					Logs.OnException(exc, session, "querying cdr 4825", true);
					StaticObjects.Processor.Enqueue(() => op.DoCallbackWithException(exc), false);
				}
			}, true);

			// Returned at once; the count is not known until the queued GUI work has run.
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
