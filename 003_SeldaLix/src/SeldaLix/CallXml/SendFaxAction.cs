/*
 * Sends the file named by the value attribute as a fax over the session's call. A relative name is
 * resolved against the base directory. The operation completes when the fax operation finishes.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [CallXmlAction("sendfax")]
    public class SendFaxAction : CallXmlAction
    {
        const string attr_value = "value";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);

            // Path.Combine returns the attribute unchanged when it is an absolute path.
            var file = Path.Combine(StaticObjects.BaseDirectory, session.GetAttribute(e, attr_value));

            session.SipCall.BeginFaxOperation(file, true, ar =>
                {
                    try
                    {
                        session.SipCall.EndFaxOperation(ar);
                    }
                    catch (Exception exc)
                    {
                        // An error from ending the fax is recorded on the operation, and
                        // completion still fires afterwards.
                        op.OnException(exc);
                    }
                    op.DoCallback();
                });
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
