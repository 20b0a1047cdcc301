/*
 * Handles the resetstatistics element. It resets statistics on the main view model in a
 * synchronous call, then completes the operation right away with completedSynchronously set before
 * the callback fires.
 */
using System;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [CallXmlAction("resetstatistics")]
    public class ResetStatistics : CallXmlAction
    {
        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);

            session.CallXmlEngine.SSK.MainViewModel.ResetStatistics_sync_sskthread();

            op.completedSynchronously = true;
            op.DoCallback();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
