/*
 * Delivers an external event to other CallXml sessions, first copying the element's attributes
 * into each target's variables. A session attribute selects one target by numeric Id. Otherwise,
 * each call in the engine's call list is checked: its session is chosen when the optional callerId
 * and calledId filters match, and the sender's own session is skipped. The operation completes
 * after the events are raised.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SeldaLix;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
    [CallXmlAction("sendevent")]
    public class SendEventAction : CallXmlAction
    {
        const string attr_session = "session";
        const string attr_callerId = "callerId";
        const string attr_calledId = "calledId";

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);

            // The event text defaults to the empty string when value is absent.
            var text = session.GetOptionalAttribute(e, "value") ?? "";
            var sessionIdStr = session.GetOptionalAttribute(e, attr_session);

            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, ">> SendEventAction.BeginExecute({0}, {1})", sessionIdStr, text);

            if (!String.IsNullOrEmpty(sessionIdStr))
            {
                // int.Parse throws on non-numeric text such as "abc". A valid Id with no matching
                // session is only logged.
                var sessionId = int.Parse(sessionIdStr);
                var destSession = session.FindSessionById(sessionId);
                if (destSession != null)
                {
                    // Set before the attribute copy, so an attribute literally named eventsenderId
                    // would overwrite it.
                    destSession.SetVariable("eventsenderId", session.Id.ToString());
                    foreach (var attr in e.Attributes())
                    {
                        var name = attr.Name.LocalName;
                        // This branch copies value as a variable as well, unlike the broadcast
                        // branch. Every copied value goes through GetAttribute rather than the raw
                        // attribute text.
                        if (name != attr_session)
                        {
                            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, 
                                "@SendEventAction.BeginExecute() sending variable '{0}'", name);

                            destSession.SetVariable(name, session.GetAttribute(e, name));
                        }
                    }
                    destSession.RaiseExternalEvent(text);
                }
                else
                {
                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, 
                        "@SendEventAction.BeginExecute() session is not found by ID = {0}", sessionId);
                }
            }
            else
            {
                string callerId = session.GetOptionalAttribute(e, attr_callerId);
                string calledId = session.GetOptionalAttribute(e, attr_calledId);
                // Iterates over a ToList copy of the call list.
                var calls = session.CallXmlEngine.SSK.Calls.ToList();
                foreach (SipCall call in calls)
                {
                    // A null filter matches every call. Otherwise the match is exact on the user
                    // part, so callerId "100" matches only callers whose user is "100".
                    if (callerId != null)
                    {
                        if (call.CallerId.User != callerId)
                            continue;
                    }

                    if (calledId != null)
                    {
                        if (call.CalledId.User != calledId)
                            continue;
                    }

                    var destSession = call.CallXmlSession;
                    // Calls without a CallXml session, and the sender's own session, are skipped.
                    if (destSession != null && destSession.Id != session.Id)
                    {
                        destSession.SetVariable("eventsenderId", session.Id.ToString());
                        foreach (XAttribute attr in e.Attributes())
                        {
                            var name = attr.Name.LocalName;
                            if (name != attr_session && name != "value")
                            {
                                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, 
                                    "@SendEventAction.BeginExecute() sending variable '{0}'", name);

                                destSession.SetVariable(name, session.GetAttribute(e, name));
                            }
                        }
                        destSession.RaiseExternalEvent(text);
                    }
                }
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
