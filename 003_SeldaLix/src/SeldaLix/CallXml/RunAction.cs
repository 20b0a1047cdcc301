/*
 * Handles the run element. It asks the engine to create a new CallXml session from this element at
 * the current root location, and can store that session's Id in a variable. It then signals
 * completion right after the session has been created.
 */
using System;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    [CallXmlAction("run")]
    public class RunAction : CallXmlAction
    {
        const string attr_var = "var";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);

            var newSession = session.CallXmlEngine.CreateSession(session, e, session.CurrentRootNodeCallXmlLocationLocalPath, true, null);

            var varName = session.GetOptionalAttribute(e, attr_var);
            if (varName != null)
            {
                // The Id is stored as decimal text, for example 42 becomes "42". A later sendevent
                // session attribute can read it back with int.Parse.
                session.SetVariable(varName, newSession.Id.ToString());
            }

            op.DoCallback();

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
