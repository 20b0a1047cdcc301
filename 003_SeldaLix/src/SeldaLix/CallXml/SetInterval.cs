/*
 * Runs the element's child nodes over and over at a fixed period, while the action itself
 * completes at once. BeginExecute schedules the first run on the switch's DelayedEvents. Each run
 * executes the children and schedules the next with the same period, so the chain goes on until
 * one of the checks at the start of a run stops it.
 */
using System;
using System.Xml.Linq;
using SeldaLix.SIP;

namespace SeldaLix.CallXml
{
    [System.Runtime.InteropServices.ComVisible(false)]
    [CallXmlAction("setinterval")]
    public class SetInterval : CallXmlAction
    {
        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);

            var attr = session.GetAttribute(e, "value");
            var timeout = TimeSpanConvertor.TimeSpanFromStr(attr,false);


            // This is captured once. If a live call existed at the start, the repetition stops
            // when that call is gone; if not, only session disposal stops it.
            bool requireLiveCall = true;
            if (session.SipCallNullable == null || session.SipCallNullable.IsDisposed)
            {
                requireLiveCall = false;
            }

            session.CallXmlEngine.SSK.DelayedEvents.Add(timeout, () =>
            {
                ExecuteNodesAndEnqueueIfCallIsAlive(requireLiveCall, session, e, timeout);
            });

            op.completedSynchronously = true;
            op.DoCallback();

            return op;
        }

        void ExecuteNodesAndEnqueueIfCallIsAlive(bool requireLiveCall, CallXmlSession session, XElement e, TimeSpan timeout)
        {
            if (session.IsDisposed)
            {
                return;
            }
            if (requireLiveCall)
            {
                if (session.SipCallNullable == null)
                {
                    return;
                }
                if (session.SipCallNullable.IsDisposed)
                {
                    return;
                }
            } 
           
            var rootLocal = session.CurrentRootNodeCallXmlLocationLocalPath;
            // The next run is scheduled right after the children are started, not after they
            // finish, so slow children may still be running when the next run begins.
            session.ExecuteNodes(e, rootLocal, ar =>
            {
                session.EndExecuteNodes(ar);
            }, true);

            session.CallXmlEngine.SSK.DelayedEvents.Add(timeout, () =>
            {
                ExecuteNodesAndEnqueueIfCallIsAlive(requireLiveCall, session, e, timeout);
            });
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
