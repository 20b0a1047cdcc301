/*
 * Sends an email described by a URI in the value attribute by starting a MailSender delegate
 * asynchronously. The operation completes at once without waiting for the send. Send failures are
 * reported later through the session's OnException, not through this operation.
 */
using System;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [CallXmlAction("sendemail")]
    public class SendEmailAction : CallXmlAction
    {
        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);

            var uriStr = session.GetAttribute(e, "value");
            // The Uri constructor throws on a malformed value, before anything is started.
            var uri = new Uri(uriStr);
            MailSender.SendDelegate sendDelegate = MailSender.GetSendDelegate();
            sendDelegate.BeginInvoke(
                null, false,
                new MailSender.Parameters(uri, (exc) =>
                {
                    if (exc != null)
                    {
                        session.OnException(exc, "sending email to " + uri.ToString(), false);
                    }
                }),
                ar => sendDelegate.EndInvoke(ar),
                null);
            op.DoCallback();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
