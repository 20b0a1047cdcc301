/*
 * Runs the "vccconnecttoagent" CallXML action. It asks an external HTTP API which agent should
 * take the caller's leg, then bridges that leg (A) to the chosen agent (leg B). Each round posts a
 * get_agent request listing the idle registered agents. The reply can reject the call, run
 * CallXML, start ringback, transfer to an agent, or lead to a delayed retry. When leg B ends,
 * another round starts, with the outcome carried in session variables, or leg A is ended. When leg
 * A ends, a call_ended report is sent once the counter of pending requests drops to zero, and
 * SendCallBackToQueue marks the current leg B so that its disposal starts a new round.
 */
using NewtonsoftInternal.Json;
using NewtonsoftInternal.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using SeldaLix.SIP;
using SeldaLix.CallXml;

namespace SeldaLix.CallXml
{
    /// <summary>
    /// One instance serves every get_agent round for a single caller leg, so its fields keep their
    /// values across retries.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    [CallXmlAction("vccconnecttoagent")]
    public class VccConnectToAgentAction : CallXmlAction
    {
        /// <summary>
        /// Stored as the literal text "null" until the agent answers and then as a quoted
        /// timestamp, because the call_ended body inserts it into the JSON without adding quotes.
        /// </summary>
        public const string cdrfieldname_agent_connect_time = "agent_connect_time";
        const string cdrfieldname_agent_sip_call_id = "agent_sip_call_id";
        public const string cdrfieldname_agent_id = "agent_id";
        /// <summary>
        /// These session variables carry the outcome of one round into the next get_agent request,
        /// since each round reads them afresh.
        /// </summary>
        const string callxmlvariablename_is_returning_call = "is_returning_call";
        const string callxmlvariablename_previous_agent_id = "previous_agent_id";
        const string callxmlvariablename_is_agent_rejected = "is_agent_rejected";
        const string callxmlvariablename_is_agent_ended_normally = "is_agent_ended_normally";
        const string callxmlvariablename_back_to_pull = "back_to_pull";
        const string callxmlvariablename_custom_server_rejection_code = "custom_server_rejection_code";

        /// <summary>
        /// Replaced only when a get_agent reply holds a non-empty array, so a later reply without
        /// URLs keeps the ones stored earlier.
        /// </summary>
        string[] _upload_calls_urls;
        string[] _upload_calls_urls_rx;
        string[] _upload_calls_urls_tx;

        /// <summary>
        /// Raised before each HTTP request and lowered in that request's callback; call_ended is
        /// held back until it reads zero.
        /// </summary>
        int _pendingApiRequestsCount = 0;
        /// <summary>
        /// True while ringback or CallXML supplied by the API is playing on leg A; the answered
        /// handler stops playback and clears it.
        /// </summary>
        bool _startedRbt;

        /// <summary>
        /// Per instance, not per round, so recordings and the connect time are set up only for the
        /// first agent answer of the whole call.
        /// </summary>
        bool _done_agent_answered_procedures = false;

        /// <summary>
        /// Stay "" until a reply supplies a non-empty value, and then persist into later rounds.
        /// </summary>
        private string _caller_id_for_agent = "";
        private string _called_id_for_agent = "";

        SipCall _callA;
        SipCall _callB;
        /// <summary>
        /// Remembers the leg B ended by SendCallBackToQueue, so the leg B Disposed handler can tell
        /// a pull back from a rejection or a hang-up.
        /// </summary>
        SipCall _callB_disposedWhenSendingBackToQueue;
        
        /// <summary>
        /// Collects the called user part of every call flagged OutgoingOrIncoming, so agents who
        /// already have such a call can be treated as busy.
        /// </summary>
        HashSet<string> GetCurrentCallsCalledIds(SoftswitchKernel ssk)
        {
            var hs = new HashSet<string>();
            foreach (var c in ssk.SipCalls.Values)
            {
                if (c.OutgoingOrIncoming)
                {
                    var s = c.CalledId.User;
                    if (!hs.Contains(s))
                        hs.Add(s);
                }
            }
            return hs;
        }       


        /// <summary>
        /// Creates the Operation that every retry round shares and returns it as the IAsyncResult
        /// that EndExecute later receives.
        /// </summary>
        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            BeginExecute2(op, session);
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {            
            Operation.End(ar);
        }


        /// <summary>
        /// Runs one get_agent round. It is entered from BeginExecute, from the leg B Disposed
        /// handler, from the delayed retry, and directly again when the chosen agent already has a
        /// call.
        /// </summary>
        private void BeginExecute2(Operation op, CallXmlSession session)
        {
            // When leg A is missing or already disposed, the round ends here without sending any
            // request and without touching op.
            var sipCall = session.SipCallNullable;
            if (sipCall == null || sipCall.IsDisposed)
            {
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "call is destroyed vsfg64");
                return;
            }
            _callA = sipCall;

            session.VccConnectToAgentAction = this;

            //agent id 
            var previous_agent_id = session.GetVariable(callxmlvariablename_previous_agent_id);
            var custom_server_rejection_code = session.GetVariable(callxmlvariablename_custom_server_rejection_code);
            var is_returning_call = session.GetVariable(callxmlvariablename_is_returning_call) == "true";
            var is_agent_rejected = session.GetVariable(callxmlvariablename_is_agent_rejected) == "true";
            var is_agent_ended_normally = session.GetVariable(callxmlvariablename_is_agent_ended_normally) == "true";
            var back_to_pull = session.GetVariable(callxmlvariablename_back_to_pull) == "true";
            // Only the first round takes this branch, because is_returning_call is set to "true"
            // just below; later rounds therefore never add the Disposed and DTMF handlers a second
            // time.
            if (!is_returning_call)
            {
                // The CDR fields start empty so that a call that never reaches an agent still
                // reports agent_connect_time as null and an empty agent id.
                session.SetCustomCdrField(new CustomCdrField() { FieldName = cdrfieldname_agent_connect_time, FieldValue = "null" });
                session.SetCustomCdrField(new CustomCdrField() { FieldName = cdrfieldname_agent_id, FieldValue = "" });
                session.SetCustomCdrField(new CustomCdrField() { FieldName = cdrfieldname_agent_sip_call_id, FieldValue = "" });

                // The end of leg A triggers the call_ended report.
                sipCall.Disposed += () => OnCallADisposed(session, sipCall);

                //add callA DTMF handler
                sipCall.DtmfEventHandlers.Add((dtmf) =>
                {
                    // Every DTMF digit on leg A is forwarded as a dtmf_received POST;
                    // NullableStringToJson turns a null or empty digit into JSON null.
                    if (Logs.LogLevel_flag_debug)
                        Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "@VccConnectToAgentAction DTMF handler: {0}", dtmf);
                    var apiRequestBody = "{\r\n" +
                    $"\"api_request_id\": {VccClientProcedures.GetApiRequestId()},\r\n" +
                    "\"api_request_time\": " + VccClientProcedures.GetApiRequestTime() + ",\r\n" +
                    "\"sip_call_id\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(sipCall.SipCallId) + "\",\r\n" +
                    "\"dtmf\": " + NullableStringToJson(dtmf) + "\r\n" +
                    "}";
                    // Counted so that call_ended waits for this request to finish.
                    _pendingApiRequestsCount++;
                    VccClientProcedures.SendHttpPost(session, "dtmf_received", apiRequestBody, (result) =>
                    {
                        _pendingApiRequestsCount--;
                        if (result == null)
                        {
                            // A failed DTMF request is only logged; the call and the current round
                            // continue.
                            Logs.OnException(new CallXmlException("DTMF API request failed"), null, null);
                            return;
                        }
                    });
                    return false;
                });
            }
            
            //set returning call flag
            session.SetVariable(callxmlvariablename_is_returning_call, "true");

            //get idle agent ids
            var registeredIdleAgentIdsSb = new StringBuilder();
            // An agent counts as idle when its registered userName is not the called id of any
            // current call. For example, with 101, 102 and 103 registered and a call to 102 in
            // progress, the list becomes "101","103".
            var currentCallsCalledIds = GetCurrentCallsCalledIds(sipCall.SSK);
            foreach(var contact in sipCall.SSK.SipModule.RegisterServer.RegisteredContacts.Values)
            {
                if(!currentCallsCalledIds.Contains(contact.userName))
                {
                    // A comma goes before every element except the first, giving a valid JSON
                    // array body.
                    if (registeredIdleAgentIdsSb.Length != 0)
                        registeredIdleAgentIdsSb.Append(",");
                    registeredIdleAgentIdsSb.Append("\"");
                    // StringToJson escapes the name but adds no quotes, so the quotes are appended
                    // around it.
                    registeredIdleAgentIdsSb.Append(StringToJson(contact.userName));
                    registeredIdleAgentIdsSb.Append("\"");
                }
            }

            sipCall.AssertIsNotDisposed();

            // A verbatim string, so doubled quotes produce single quotes in the JSON; the flags
            // report how the previous round ended.
            var apiRequestBody =  "{\r\n" + 
$@"""api_request_id"": {VccClientProcedures.GetApiRequestId()},
""api_request_time"": {VccClientProcedures.GetApiRequestTime()},
""a"": ""{System.Web.HttpUtility.JavaScriptStringEncode(sipCall.CallerId.User)}"",
""b"": ""{System.Web.HttpUtility.JavaScriptStringEncode(sipCall.CalledId.User)}"",
""sip_call_id"": ""{System.Web.HttpUtility.JavaScriptStringEncode(sipCall.SipCallId)}"",
""registered_idle_agent_ids"": [{registeredIdleAgentIdsSb}],
""is_agent_rejected"": {(is_agent_rejected ? "true" : "false")},
""is_agent_ended_normally"": {(is_agent_ended_normally ? "true" : "false")},
""custom_server_rejection_code"": {NullableStringToJson(custom_server_rejection_code)},
""previous_agent_id"": {NullableStringToJson(previous_agent_id)},
""is_returning_call"": {(is_returning_call ? "true" : "false")},
""back_to_pull"": {(back_to_pull ? "true" : "false")}
" + "}";
            _pendingApiRequestsCount++;
            // Every branch of the reply handling below either ends the round, starts another one,
            // or arranges for leg B's disposal to start it.
            VccClientProcedures.SendHttpPost(session, "get_agent", apiRequestBody, (result) =>
            {
                _pendingApiRequestsCount--;
                // With a null result or an is_ok that is not JSON true, the error is recorded on
                // op and op is completed; no further round is started.
                if (result == null)
                {
                    op.OnException(new CallXmlException("API request failed"));
                    op.DoCallback();
                    return;
                }
                // A missing is_ok gives null, which also fails the != true test.
                if (result.Property("is_ok")?.Value?.ToObject<bool>() != true)
                {
                    op.OnException(new CallXmlException("API request failed. is_ok is not true: " + result));
                    op.DoCallback();
                    return;
                }
                // Any missing property reads as null through the ?. chain.
                var rejection_code = result.Property("rejection_code")?.Value?.ToObject<int?>();
                var call_xml = result.Property("call_xml")?.Value?.ToObject<string>();
                var agentId = result.Property(cdrfieldname_agent_id)?.Value?.ToObject<string>();

                string agentHost = result.Property("agent_custom_host")?.Value?.ToObject<string>();
                // The port defaults to 5060 when the reply leaves it out.
                int agentPort = result.Property("agent_custom_port")?.Value?.ToObject<int?>() ?? 5060;
                string agentTransport = result.Property("agent_custom_port_transport")?.Value?.ToObject<string>();

                // In custom host mode the agent is dialed at agentHost:agentPort directly, instead
                // of being looked up among registered contacts.
                bool custom_agent_host_mode = !string.IsNullOrEmpty(agentHost);

                // Defaults to 100 ms. It serves both as the retry delay further down and, divided
                // by 1000, as the transfer timeout in seconds.
                int timeoutMs = result.Property("timeout_ms")?.Value?.ToObject<int>() ?? 100;

                string ringbacktone = result.Property("ringbacktone")?.Value?.ToObject<string>();

                // The agent_id CDR field changes only when a non-empty id arrives, so a reply
                // without an agent keeps the earlier value.
                if (!string.IsNullOrEmpty(agentId))
                {
                    session.SetCustomCdrField(new CustomCdrField() { FieldName = cdrfieldname_agent_id, FieldValue = agentId });
                }

                //upload calls url
                var upload_urls = result.Property("upload_calls_urls")?.Value?.ToObject<string[]>();
                if (upload_urls != null && upload_urls.Length != 0)
                    _upload_calls_urls = upload_urls;
                //upload calls url rx
                var upload_urls_rx = result.Property("upload_calls_urls_rx")?.Value?.ToObject<string[]>();
                if (upload_urls_rx != null && upload_urls_rx.Length != 0)
                    _upload_calls_urls_rx = upload_urls_rx;
                //upload calls url tx
                var upload_urls_tx = result.Property("upload_calls_urls_tx")?.Value?.ToObject<string[]>();
                if (upload_urls_tx != null && upload_urls_tx.Length != 0)
                    _upload_calls_urls_tx = upload_urls_tx;
                //caller id for agent
                var caller_id_for_agent = result.Property("caller_id_for_agent")?.Value?.ToObject<string>();
                if (!string.IsNullOrEmpty(caller_id_for_agent))
                    this._caller_id_for_agent = caller_id_for_agent;

                var called_id_for_agent = result.Property("called_id_for_agent")?.Value?.ToObject<string>();
                if (!string.IsNullOrEmpty(called_id_for_agent))
                    this._called_id_for_agent = called_id_for_agent;

                // Null when the reply leaves it out; the leg B handler treats that the same as
                // false.
                bool? leg_b_disconnect_return_pool = result.Property("leg_b_disconnect_return_pool")?.Value?.ToObject<bool>();

                // A non-zero rejection code ends leg A with that code as its status, for example
                // 486 becomes (StatusCode)486. No retry follows, and leg A's disposal then sends
                // call_ended.
                if (rejection_code != null && rejection_code != 0)
                {
                    if (!sipCall.IsDisposed)
                        sipCall.DisposeOnInternalCause((StatusCode)rejection_code.Value);
                    return;
                }

                // Script text from the API runs against the current root script's directory. A
                // parse error or a synchronous exception is recorded on op and completes it.
                if (!string.IsNullOrEmpty(call_xml))
                {
                    try
                    {
                        if (Logs.LogLevel_flag_debug)
                            Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "executing CallXML script sent via VCC API... {0}", call_xml);
                        // Set before the script runs so that the ringback step below is skipped
                        // while the script plays on leg A.
                        _startedRbt = true;
                        session.ExecuteNodes(XDocument.Parse(call_xml).Root, session.CurrentRootNodeCallXmlLocationLocalPath, (ar) => 
                        {
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "executed CallXML script sent via VCC API");
                            session.EndExecuteNodes(ar);
                        },true);
                    }
                    catch (Exception exc)
                    {
                        op.OnException(new CallXmlException("Failed to execute CallXML script sent via VCC API: " + call_xml + "\r\n" + 
                            "error details: " + exc.ToString()));
                        op.DoCallback();
                        return;
                    }
                }

                // Ringback starts only when leg A is alive and nothing is already playing. The
                // file path is resolved relative to the root script directory, and a RepeatCount
                // of 1000 keeps it looping while the agent rings.
                if(!string.IsNullOrEmpty(ringbacktone) && !sipCall.IsDisposed && !_startedRbt)
                {
                    var playerDesc = new PlayerDescription()
                    {
                        FileNamesOrTtsText = Path.Combine(session.CurrentRootNodeCallXmlLocationLocalPath , ringbacktone),
                        RepeatCount = 1000,
                    };
                    sipCall.BeginPlayAnnouncement(playerDesc, (exc) =>
                    {
                        if (exc != null)
                            session.OnException(exc, "playing ringback tone");
                    });
                    _startedRbt = true;
                }

                // An empty id or "0" means no agent is available, so control falls through to the
                // delayed retry at the end.
                if (!string.IsNullOrEmpty(agentId) && agentId != "0")
                {
                    // Saved for the next round's previous_agent_id; back_to_pull is cleared
                    // because this round picked an agent.
                    session.SetVariable(callxmlvariablename_previous_agent_id, agentId);
                    session.SetVariable(callxmlvariablename_back_to_pull, "false");
                    RegisterAuthServer.RegisteredContact agentContact = null;
                    // In custom mode the || short-circuits, so TryGetValue is not called and
                    // agentContact stays null. An unregistered agent outside custom mode falls
                    // through to the delayed retry.
                    if (custom_agent_host_mode || sipCall.SSK.SipModule.RegisterServer.RegisteredContacts.TryGetValue(agentId, out agentContact))
                    {
                        // this should never happen - if call with the same dst number is in the calling state, we should not send api call
                        // UPDATE: found possible case when it happens: VCC sends call order to existing agent 
                        // while the agent is in the "Idle" state, but has the dialog that is in the "Initial" state
                        // and was neither ended (for example, because the agent is not reachable at the moment)
                        // or responded with busy here
                        if (!custom_agent_host_mode && GetCurrentCallsCalledIds(sipCall.SSK).Contains(agentId))
                        {
                            // An agent that already has a call in progress is not dialed again. A
                            // new round starts immediately, with no delay and with the same flags.
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Info,
                                    "there is already an outgoing call to agent_id={0}. making API call again...", agentId);
                            BeginExecute2(op, session);
                            return;                            
                        }

                        // A separate Operation with an empty callback, so that the transfer's
                        // completion never completes the action's own op.
                        var op2 = new Operation((a1) => { });
                        // The transfer callerId is "" unless a reply supplied caller_id_for_agent.
                        var sippbxSt = new XElement("transfer", new XAttribute("callerId", _caller_id_for_agent), new XAttribute("simulateFasAfterConnection", "true"));        
                        if(sipCall.IsDisposed)
                        {
                            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Info, "call A is destroyed, can not transfer the call fsdfasdg5");
                            return;
                        }


                        SipCallUri agentSipUri;
                        // The user part comes from called_id_for_agent when one was given,
                        // otherwise from leg A's called user; the transport is set only when the
                        // reply names one.
                        if (custom_agent_host_mode)
                        {
                            var calledNumber = (!string.IsNullOrEmpty(this._called_id_for_agent) ?
                              this._called_id_for_agent :
                              sipCall.CalledId.User);
                            agentSipUri = new SipCallUri(calledNumber, agentHost, agentPort);
                            if (!string.IsNullOrEmpty(agentTransport))
                                agentSipUri.Transport = agentTransport;
                        }
                        else
                        {
                            agentSipUri = agentContact.contact;
                        }
                        if (Logs.LogLevel_flag_debug)
                            Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "VSS connect to agent: transferring to agentSipUri={0}", agentSipUri);

                        // Starts the bridged transfer and returns the agent leg. The timeout uses
                        // integer division, so 25000 ms gives 25 seconds and 100 ms gives 0.
                        this._callB = TransferAction.BeginBridgedTransferToSingleTarget(op2, "bridged", false, false, null, session, sippbxSt, agentSipUri, null, false, null, null, null, false, 0, null, null, timeoutMs / 1000, null, null, null);

                        // Links the agent leg's call id to the CDR and clears the custom rejection
                        // code that the previous round reported.
                        session.SetCustomCdrField(new CustomCdrField() { FieldName = cdrfieldname_agent_sip_call_id, FieldValue = this._callB.SipCallId });
                        session.SetVariable(callxmlvariablename_custom_server_rejection_code, "");

                        // Runs when the agent answers. It stops any ringback, does the once-only
                        // recording and connect-time steps, and then notifies the API on every
                        // answer.
                        LocalEventHandler agentAnsweredHandler = () =>
                        {
                            if (_startedRbt)
                            {
                                sipCall.BeginStopAnnouncement();
                                _startedRbt = false;
                            }

                            if (!_done_agent_answered_procedures)
                            {
                                _done_agent_answered_procedures = true;

                                // Each non-empty URL list starts its own RecordCallAction with the
                                // URLs joined by ";". The rx and tx recorders get separate
                                // recorderId values so that they can run alongside the mixed one.
                                if (_upload_calls_urls != null && _upload_calls_urls.Length != 0)
                                {
                                    var recordCallSt = new XElement("recordcall", new XAttribute("value", "100"));
                                    recordCallSt.Add(new XAttribute("uploadToUrls", string.Join(";", _upload_calls_urls)));
                                    new RecordCallAction().BeginExecute(session, recordCallSt, (ar) => { });
                                }

                                if (_upload_calls_urls_rx != null && _upload_calls_urls_rx.Length != 0)
                                {
                                    var recordCallSt = new XElement("recordcall", new XAttribute("value", "100"), new XAttribute("recorderId", "rx"), new XAttribute("mode", "rx"));
                                    recordCallSt.Add(new XAttribute("uploadToUrls", string.Join(";", _upload_calls_urls_rx)));
                                    new RecordCallAction().BeginExecute(session, recordCallSt, (ar) => { });
                                }

                                if (_upload_calls_urls_tx != null && _upload_calls_urls_tx.Length != 0)
                                {
                                    var recordCallSt = new XElement("recordcall", new XAttribute("value", "100"), new XAttribute("recorderId", "tx"), new XAttribute("mode", "tx"));
                                    recordCallSt.Add(new XAttribute("uploadToUrls", string.Join(";", _upload_calls_urls_tx)));
                                    new RecordCallAction().BeginExecute(session, recordCallSt, (ar) => { });
                                }

                                // The connect time is stored as a quoted UTC timestamp, ready to
                                // be inserted raw into the call_ended JSON.
                                session.SetCustomCdrField(new CustomCdrField() { FieldName = cdrfieldname_agent_connect_time, FieldValue = LocalDateTime2JSON(session.CallXmlEngine.SSK.MainViewModel.DateTimeNowForCdr) });
                            }

                            //send api request immediately
                            _pendingApiRequestsCount++;
                            // agent_answered is a GET whose query values are URL-encoded; its
                            // reply is ignored, but the request is still counted as pending.
                            VccClientProcedures.SendHttpGet(session,
                                "agent_answered?sip_call_id=" + System.Web.HttpUtility.UrlEncode(sipCall.SipCallId) +
                                "&agent_id=" + System.Web.HttpUtility.UrlEncode(agentId) + "&" +
                                $"api_request_id={VccClientProcedures.GetApiRequestId()}&" +
                                "api_request_time=" + System.Web.HttpUtility.UrlEncode(VccClientProcedures.GetApiRequestTime()),
                                () =>
                                {
                                    _pendingApiRequestsCount--;
                                    //do nothing
                                });
                        };
                        
                        _callB.OutgoingCallAnswered += agentAnsweredHandler;

                        //set call_b disposed handler
                        _callB.Disposed += () =>
                        {
                            // Leg B's end decides the next step. If leg A is already gone, nothing
                            // more happens because call_ended covers the call.
                            if (sipCall.IsDisposed)
                                return;
                            
                            // The leg was ended by SendCallBackToQueue, so the next round reports
                            // back_to_pull as true instead of a rejection.
                            if (_callB == _callB_disposedWhenSendingBackToQueue)
                            {
                                if (Logs.LogLevel_flag_debug)
                                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call to agent_id={0} was ended by API call 'pull back to queue. making API call again...", agentId);
                                session.SetVariable(callxmlvariablename_back_to_pull, "true");
                                BeginExecute2(op, session);
                                return;
                            }

                            if (_callB.CallIsAnswered)
                            {
                                // An answered agent call that ends with
                                // leg_b_disconnect_return_pool true sends the caller back for
                                // another agent. Without that flag, leg A is ended as well.
                                if (leg_b_disconnect_return_pool == true)
                                {
                                    if (Logs.LogLevel_flag_debug)
                                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call to agent_id={0} ended successfully with status={1}. leg_b_disconnect_return_pool={2}. making API call again...",
                                            agentId, _callB.SipReleaseCause, leg_b_disconnect_return_pool);
                                    if (custom_agent_host_mode && _callB.IsDisposedByRemoteSide)
                                        session.SetVariable(callxmlvariablename_custom_server_rejection_code, ((int)_callB.SipReleaseCause).ToString());
                                    // Tells the next get_agent request that the previous agent
                                    // finished normally and did not reject the call.
                                    session.SetVariable(callxmlvariablename_is_agent_rejected, "false");
                                    session.SetVariable(callxmlvariablename_is_agent_ended_normally, "true");
                                    session.SetVariable(callxmlvariablename_custom_server_rejection_code, "");
                                    BeginExecute2(op, session);
                                    return;
                                }
                                else
                                {
                                    if (Logs.LogLevel_flag_debug)
                                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call to agent_id={0} ended successfully with status={1}. leg_b_disconnect_return_pool={2}. ending call leg A",
                                            agentId, _callB.SipReleaseCause, leg_b_disconnect_return_pool);
                                    // Disposing leg A ends the call, and its Disposed handler then
                                    // sends call_ended.
                                    _callA.Dispose();
                                    return;
                                }
                            }
                            else if ((int)_callB.SipReleaseCause / 100 >= 3)
                            {
                                // An unanswered leg whose release cause is 300 or higher leads to
                                // another round, since for example 486 / 100 = 4.
                                // is_agent_rejected is "true" only when the remote side ended the
                                // leg. Causes below 300 start no new round here.
                                if (Logs.LogLevel_flag_debug)
                                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call to agent_id={0} failed with status={1}. making API call again...", agentId, _callB.SipReleaseCause);
                                if (custom_agent_host_mode && _callB.IsDisposedByRemoteSide)
                                    session.SetVariable(callxmlvariablename_custom_server_rejection_code, ((int)_callB.SipReleaseCause).ToString());
                                session.SetVariable(callxmlvariablename_is_agent_rejected, _callB.IsDisposedByRemoteSide ? "true" : "false");
                                session.SetVariable(callxmlvariablename_is_agent_ended_normally, "false");
                                BeginExecute2(op, session);
                                return;
                            }
                        };
                        // The leg B Disposed handler drives the next round, so the delayed retry
                        // below must not run as well.
                        return;
                    }                    
                }

                // No usable agent, so the next round is scheduled after timeoutMs. With timeout_ms
                // set to 0, no further round is scheduled here.
                if (timeoutMs != 0)
                {
                    if (Logs.LogLevel_flag_debug)
                        Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "waiting for {0}ms until making another request...", timeoutMs);
                    session.CallXmlEngine.SSK.DelayedEvents.Add(TimeSpan.FromMilliseconds(timeoutMs), () =>
                    {
                        // Leg A may have ended during the delay, so it is checked again before the
                        // round starts.
                        if(!sipCall.IsDisposed)
                            BeginExecute2(op, session);
                    });
                }
            });
        }


        /// <summary>
        /// Null becomes JSON null. The en-US culture keeps "." as the decimal separator, so 12.5
        /// always gives "12.5" and not "12,5".
        /// </summary>
        private static string Double2JSON(double? d)
        {
            if (d == null)
                return "null";
            return d.Value.ToString(StaticObjects.CultureInfoEnUs);
        }

        /// <summary>
        /// Converts to UTC first, then returns a quoted yyyy-MM-dd HH:mm:ss.fff string; null gives
        /// the unquoted literal null.
        /// </summary>
        public static string LocalDateTime2JSON(DateTime? dt)
        {
            if (dt == null)
                return "null";
            return "\"" + dt.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + "\"";
        }

        /// <summary>
        /// Escapes the text without adding quotes, so callers place it between their own quotes;
        /// null gives an empty string.
        /// </summary>
        private static string StringToJson(string str)
        {
            if (str == null)
                return "";
            return System.Web.HttpUtility.JavaScriptStringEncode(str);
        }

        /// <summary>
        /// Both null and "" give JSON null, so an agent_id CDR field left at "" is reported as
        /// null.
        /// </summary>
        private static string NullableStringToJson(string str)
        {
            if (string.IsNullOrEmpty(str))
                return "null";

            return "\"" + System.Web.HttpUtility.JavaScriptStringEncode(str) + "\"";
        }




        /// <summary>
        /// Moves to the GUI thread and then onto the StaticObjects.Processor queue before reading
        /// leg A's CallViewModel, and throws if that model is null. It builds the call_ended body
        /// from timing, signal, RTCP and RTP figures together with the agent CDR fields.
        /// </summary>
        private void OnCallADisposed(CallXmlSession session, SipCall callA)
        {
            MainViewModel.Instance.TryBeginInvokeInGuiThread(() =>
            {
                StaticObjects.Processor.Enqueue(() =>
                {
                    var rec = callA.CallViewModel;
                    if (rec == null)
                        throw new InvalidOperationException("CallA.CallViewModel is null");

                    // agent_connect_time is inserted without quotes because it already holds
                    // either null or a quoted timestamp, while agent_id passes through
                    // NullableStringToJson.
                    var apiRequestBody = "{" +
                    $"\"api_request_id\": {VccClientProcedures.GetApiRequestId()},\r\n" +
                    "\"api_request_time\": " + VccClientProcedures.GetApiRequestTime() + ",\r\n" +
                    "\"created\": " + LocalDateTime2JSON(rec.DateCreated) + ",\r\n" +
                    "\"answered\": " + LocalDateTime2JSON(rec.DateAnswered) + ",\r\n" +
                    "\"destroyed\": " + LocalDateTime2JSON(rec.DateDestroyed) + ",\r\n" +
                    "\"direction\": \"" + rec.Direction + "\",\r\n" +
                    "\"caller_id\": \"" + StringToJson(rec.CallerId) + "\",\r\n" +
                    "\"caller_display_name\": \"" + StringToJson(rec.CallerDisplayName) + "\",\r\n" +
                    "\"called_id\": \"" + StringToJson(rec.CalledId) + "\",\r\n" +
                    "\"called_display_name\": \"" + StringToJson(rec.CalledDisplayName) + "\",\r\n" +
                    "\"sip_call_id\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(rec.CallId) + "\",\r\n" +
                    "\"caller_ip\": \"" + rec.CallerIpAddress + "\",\r\n" +
                    "\"called_ip\": \"" + rec.CalledIpAddress + "\",\r\n" +
                    $"\"disconnection_code\": {(int)rec.SipCallReleaseCause},\r\n" +
                    $"\"disconnection_status\": \"{rec.SipCallReleaseCause}\",\r\n" +
                    "\"released_by\": \"" + rec.ReleasedBy + "\",\r\n" +
                    "\"answer_delay\": " + Double2JSON(rec.CallAnswerDelay?.TotalMilliseconds) + ",\r\n" +
                    "\"_180_delay\": " + Double2JSON(rec.CallRingingDelay?.TotalMilliseconds) + ",\r\n" +
                    "\"_180_183_delay\": " + Double2JSON(rec.CallRingingOrSessionProgressDelay?.TotalMilliseconds) + ",\r\n" +
                    "\"audio_signal_delay\": " + Double2JSON(rec.Signal24dBDelay?.TotalMilliseconds) + ",\r\n" +
                    "\"active_media_peak_signal_level\": " + Double2JSON(rec.ActiveMediaPeakSignalLevelDb) + ",\r\n" +
                    "\"recorded_rx_filename\": \"" + StringToJson(rec.RxDebugRecorderFileName) + "\",\r\n" +
                    "\"recorded_tx_filename\": \"" + StringToJson(rec.TxDebugRecorderFileName) + "\",\r\n" +
                    "\"recorded_mix_filename\": \"" + StringToJson(rec.MixedRecorderFileName) + "\",\r\n" +
                    "\"answered_duration\": " + Double2JSON(rec.AnsweredDuration?.TotalMilliseconds) + ",\r\n" +
                    "\"current_calls_count\": " + Double2JSON(rec.AverageCurrentCalls) + ",\r\n" +
                    "\"calls_per_second\": " + Double2JSON(rec.AverageCPS) + ",\r\n" +
                    "" +
                    $"\"rtp_codec\": \"{rec.PayloadType}\",\r\n" +
                    "\"rtcp_rtt_max\": " + Double2JSON(rec.RtcpMaxRtt) + ",\r\n" +
                    "\"rtcp_rtt_mean\": " + Double2JSON(rec.RtcpMeanRtt) + ",\r\n" +
                    "\"rtcp_caller_jitter_max\": " + Double2JSON(rec.RtcpCallerJitter) + ",\r\n" +
                    "\"rtcp_caller_jitter_mean\": " + Double2JSON(rec.RtcpCallerJitterMean) + ",\r\n" +
                    "\"rtcp_caller_lost_packets\": " + Double2JSON(rec.RtcpCallerPacketLoss) + ",\r\n" +
                    "\"rtcp_called_jitter_max\": " + Double2JSON(rec.RtcpCalledJitter) + ",\r\n" +
                    "\"rtcp_called_jitter_mean\": " + Double2JSON(rec.RtcpCalledJitterMean) + ",\r\n" +
                    "\"rtcp_called_lost_packets\": " + Double2JSON(rec.RtcpCalledPacketLoss) + ",\r\n" +
                    "" +
                    "\"rtp_rx_packets_total\": " + Double2JSON(rec.CallerRtcpInfo?.PacketsTotal) + ",\r\n" +
                    "\"rtp_rx_packets_discarded\": " + Double2JSON(rec.LocalRxRtpInfo?.PacketsDiscarded) + ",\r\n" +
                    "\"rtp_rx_packets_discarded_duplicated\": " + Double2JSON(rec.LocalRxRtpInfo?.PacketsDiscarded_Duplicated) + ",\r\n" +
                    "\"rtp_rx_packets_discarded_early\": " + Double2JSON(rec.LocalRxRtpInfo?.PacketsDiscarded_Early) + ",\r\n" +
                    "\"rtp_rx_packets_discarded_late\": " + Double2JSON(rec.LocalRxRtpInfo?.PacketsDiscarded_Late) + ",\r\n" +
                    "\"rtp_rx_packets_discarded_error\": " + Double2JSON(rec.LocalRxRtpInfo?.PacketsDiscarded_Error) + ",\r\n" +
                    "" +
                    $"\"agent_connect_time\": {session.GetCustomCdrField(cdrfieldname_agent_connect_time)},\r\n" +
                    $"\"agent_sip_call_id\": \"{session.GetCustomCdrField(cdrfieldname_agent_sip_call_id)}\",\r\n" +
                    $"\"agent_id\": {NullableStringToJson(session.GetCustomCdrField(cdrfieldname_agent_id))}\r\n" +
                    "}";
                    SendCallEndedApiRequest_ormakedelay(session, apiRequestBody);
                });
            });
        }

        /// <summary>
        /// call_ended is sent only when no dtmf_received, get_agent or agent_answered request is
        /// still pending. Otherwise the check repeats on the GUI thread every 300 ms; for example,
        /// a count of 1 delays the report until that request's callback brings it to 0.
        /// </summary>
        private void SendCallEndedApiRequest_ormakedelay(CallXmlSession session, string postBody)
        {
            if (_pendingApiRequestsCount != 0)
            {
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "making delay before making call_ended API request: _pendingApiRequestsCount={0} dfas5...", _pendingApiRequestsCount);
                MainViewModel.Instance.BeginInvokeInGuiThreadWithDelay(300, () => SendCallEndedApiRequest_ormakedelay(session, postBody));
                return;
            }

            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "not making delay before making call_ended API request q2345fd");
            // The reply to call_ended is ignored.
            VccClientProcedures.SendHttpPost(session, "call_ended", postBody, result =>
            {
                //do nothing
            });
        }

        /// <summary>
        /// Ends the current live agent leg so that the caller returns to the queue; it does nothing
        /// when there is no leg B or it is already disposed.
        /// </summary>
        public void SendCallBackToQueue()
        {
            if(_callB != null && !_callB.IsDisposed)
            {
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.callxml, _callB, LogLevel.Debug, "ending call to agent when sending call A back to queue");
                // Recorded before termination, so the leg B Disposed handler finds the match
                // whenever it runs and starts a round with back_to_pull set to "true".
                _callB_disposedWhenSendingBackToQueue = _callB;
                _callB_disposedWhenSendingBackToQueue.TerminateSipSessionAndDispose();
            }
        }
    }
}
