/*
 * Handles the "wait" element by completing the operation after the duration in the value
 * attribute. It records whether the session had a call at entry. When the delay fires and such a
 * call existed, there are two exceptions to completing. If the session's current call is disposed
 * by then, the whole session is disposed instead. If a different transferred call has since been
 * recorded, the event returns without completing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.Softswitch;
using System.IO.Compression;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Waits for the specified time.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("wait")]
	public class Wait : CallXmlAction
	{
		private const string attr_value = "value";

	    public override IAsyncResult BeginExecute(CallXmlSession session, XElement element, AsyncCallback userCallback)
		{
            var op = new Operation(userCallback);

            // Kept for comparison with LastAnotherCallForTransfer when the delay fires.
            var thisCall = session.SipCallNullable;
            bool thisCallIsNotNullWhenEnteredWait = (thisCall != null);

            // Lightweight mode only produces a log entry, a warning or a debug line depending on
            // the product. The wait itself still proceeds.
            if (thisCall != null && thisCall.SSK.LightweightMediaProcessing)
            {
                Logs.WriteToLog(LogModule.callxml, session, ProductInfo.ProductIsSeldalixSipTester ? LogLevel.Warning : LogLevel.Debug, "'wait' CallXML element does not send RTP stream in lightweight media procesing mode");
            }

            TimeSpan? timeout = TimeSpanConvertor.TimeSpanFromStrNullable(session.GetOptionalAttribute(element, attr_value));
            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "waiting for {0}. thisCallIsNotNullWhenEnteredWait={1}", timeout, thisCallIsNotNullWhenEnteredWait);

            // With no value attribute, no event is added here and the operation is returned
            // uncompleted.
            if (timeout != null)
            {
                session.CallXmlEngine.SSK.DelayedEvents.Add(timeout.Value, () =>
                {
                    if (thisCallIsNotNullWhenEnteredWait)
                    {
                        // if current call is destroyed during waiting the other one should break callxml execution

                        if (session.SipCallNullable != null && session.SipCallNullable.IsDisposed)
                        {
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "waiting is complete: call {0} is destroyed, breaking callxml script", session.SipCallNullable);

                            session.Dispose();
                            return;
                        }

                        // if we have a new call and a destruction of the old one should be ignored
                        if (session.LastAnotherCallForTransfer != null && !object.ReferenceEquals(session.LastAnotherCallForTransfer, thisCall))
                        {
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "ignore destroying of old call because now we have a new (transferred) call");

                            // don't finish the previous script
                            return;
                        }
                    }


                    // Reached when there was no call at entry, or when the current call is alive
                    // and has not been replaced by a transfer.
                    op.DoCallback();
                });
            }

		    return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
