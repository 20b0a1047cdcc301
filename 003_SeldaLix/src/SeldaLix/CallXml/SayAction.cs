/*
 * Speaks text with text-to-speech, either on the session's call or into a named conference. The
 * operation completes after playback plus an optional maxsilence delay. With nowait set to "true",
 * the operation completes straight after playback starts, and the playback callbacks still run
 * later. After playback, OnTtsCompleted schedules a delayed event that calls DestroySR on the call
 * and fires the callback, guarded by the _exited flag.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
    [CallXmlAction("say")]
    public class SayAction : CallXmlAction
    {
        const string attr_voice = "voice";
        const string attr_nowait = "nowait";
        const string attr_conference = "conference";

        /// <summary>
        /// Kept so that OnTtsCompleted, which is reached from playback callbacks, can use the
        /// session. It holds the most recent session given to this instance.
        /// </summary>
        CallXmlSession _session;

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            _session = session;
            var call = session.SipCall;

            var text = session.GetOptionalAttribute(e, "value");
            if (String.IsNullOrEmpty(text))
            {
                // Without a value attribute, the element's inner XML is spoken with its markup
                // intact. For example, <say>Hi <b>x</b></say> gives "Hi <b>x</b>".
                var reader = e.CreateReader();
                reader.MoveToContent();
                text = reader.ReadInnerXml();
            }

            // Only the exact lowercase string "true" turns nowait on.
            var nowait = session.GetOptionalAttribute(e, attr_nowait) == "true";
            
            // Empty text completes inline without starting any speech.
            if (String.IsNullOrEmpty(text))
            {
                op.completedSynchronously = true;
                op.DoCallback();
                return op;
            }

            var conference = session.GetOptionalAttribute(e, attr_conference);
            if (conference != null)
            {
                var context = session.GetConferenceContext(conference);
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, ">> SayAction.BeginExecute() conference = '{0}', context = {1}, nowait = {2}",
                    conference, context, nowait);

                // The notification handler forwards each TTS notification to every non-null
                // conference member through SendSipInfo, prefixed with "tts_notification:".
                context.BeginTextToSpeech(text, session.GetOptionalAttribute(e, attr_voice), notification =>
                    {
                        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "SayAction received TTS notification from context {0}: {1}",
                            context, notification);

                        foreach (var memberCall in context.Members)
                        {
                            if (memberCall != null)
                            {
                                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "SayAction sending TTS notification {0} to member {1}",
                                    notification, memberCall);

                                memberCall.SendSipInfo("tts_notification:" + notification);
                            }
                        }
                        
                    }, ar =>
                    {
                        try
                        {
                            call.EndTextToSpeech(ar);
                            OnTtsCompleted(e, op);
                        }
                        catch (Exception exc)
                        {
                            // A failure while ending playback or scheduling the delay completes
                            // the operation with that exception.
                            op.DoCallbackWithException(exc);
                        }
                    });
                // With nowait, the script continues while speech is still playing.
                if (nowait)
                {
                    op.completedSynchronously = true;
                    op.DoCallback();
                    return op;
                }
            }
            else
            {
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, ">> SayAction.BeginExecute({0}) nowait = {1}", text, nowait);
                call.BeginTextToSpeech(text, session.GetOptionalAttribute(e, attr_voice), ar =>
                {
                    try
                    {
                        call.EndTextToSpeech(ar);
                        OnTtsCompleted(e, op);
                    }
                    catch (Exception exc)
                    {
                        op.DoCallbackWithException(exc);
                    }
                    
                });
                if (nowait)
                {
                    op.completedSynchronously = true;
                    op.DoCallback();
                    return op;
                }
            }

            return op;
        }
        private void OnTtsCompleted(XElement e, Operation op)
        {
            Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, ">> SayAction.OnTtsCompleted()");

            var maxsilence = _session.GetOptionalAttribute(e, "maxsilence");
            // A missing or empty maxsilence schedules the completion with TimeSpan.Zero.
            var _maxSilence = string.IsNullOrEmpty(maxsilence) ? TimeSpan.Zero : TimeSpanConvertor.TimeSpanFromStr(maxsilence);
            _session.SipCall.SSK.DelayedEvents.Add(_maxSilence, () =>
            {
                // If the call is already disposed, the method returns before _exited is set and
                // before any completion fires.
                if (_exited) return;

                if (_session.SipCall.IsDisposed)
                    return;
                _exited = true;

                _session.SipCall.DestroySR();
                op.DoCallback();
            });
        }

        /// <summary>
        /// Only ever set to true within this class, never cleared.
        /// </summary>
        bool _exited;

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
