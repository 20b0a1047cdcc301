/*
 * Handles "waitforsignal" and "detecthuman". It creates a level signal detector on leg A or B. It
 * finishes when the signal stays above the threshold, when maxtime passes, or on any DTMF digit if
 * interruptableByDtmf is "true". All three routes call EndIfNotAlreadyEnded. Its _ended flag lets
 * only the first route store the delay variable, save the measured signal and complete the
 * operation.
 */
using System;
using System.Runtime.InteropServices;
using SeldaLix.Softswitch;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Waits for a signal.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("waitforsignal", "detecthuman")]
	public class WaitForSignal : CallXmlAction
	{
        private const string attr_level = "level";
        private const string attr_l = "l";
        private const string attr_minTimeAboveLevel = "minTimeAboveLevel";
        private const string attr_callLeg = "callLeg";
        private const string attr_interruptableByDtmf = "interruptableByDtmf";


		/// <summary>
		/// Shared by the detector, timer and DTMF callbacks. The first route to end wins.
		/// </summary>
		bool _ended = false;
	    public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
            var op = new Operation(userCallback);

            string strCallLeg = session.GetOptionalAttribute(e, attr_callLeg) ?? "a";
	        SipCall call;
            if (strCallLeg.ToLower() == "b")
                call = session.SipCall_LegB;
            else
                call = session.SipCall;

            // On this path no detector, timer or DTMF handler is created, and the operation is
            // returned as is.
            if (call == null || call.IsDisposed)
            {
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call is disposed in 'waitforsignal'");
                return op;
            }

            string signaldelayvarStr = session.GetOptionalAttribute(e, "signaldelayvar");

            // "level" takes precedence over "l". Without either, the threshold comes from
            // settings, defaulting to -24. A value such as "-30dB" is lower-cased, loses its "db"
            // suffix and parses to -30.
            string levelStr = session.GetOptionalAttribute(e, attr_level) ?? session.GetOptionalAttribute(e, attr_l);
            double level = StaticObjects.GetSettingsIntValue(SettingsNames.DefaultSignalDetectorThresholdDb, -24);
            if (!string.IsNullOrEmpty(levelStr))
            {
                levelStr = levelStr.ToLower();
                if (levelStr.EndsWith("db"))
                    levelStr = levelStr.Substring(0, levelStr.Length - 2);

                level = Double.Parse(levelStr);
            }

            // Left at 0 when minTimeAboveLevel is absent. Otherwise it is the duration in
            // milliseconds, so 2 seconds gives 2000.
            double timeAboveLevelMs = 0;
            string minTimeAboveLevelStr = session.GetOptionalAttribute(e, attr_minTimeAboveLevel);
            if (!string.IsNullOrEmpty(minTimeAboveLevelStr))
            {
                TimeSpan timeAboveLevel = TimeSpanConvertor.TimeSpanFromStr(minTimeAboveLevelStr);
                timeAboveLevelMs = timeAboveLevel.TotalMilliseconds;
            }

            // The detector callback stores the configured threshold level into maxlevelvar. It
            // then ends the action, passing the measured signal duration in whole milliseconds as
            // the signal delay.
            ISignalDetector sd = call.CreateCallXmlLevelSignalDetector(
                new SignalDetectorParameters {ExpectedSignalEventType = SignalEventType.Signal, LevelThresholdDb = level, TimeThresholdMs = timeAboveLevelMs}, 
                (signalEventDt, sdMeasuredSignalDuration) => 
                {
                    if (!_ended)
                    {
                        string maxlevelvarStr = session.GetOptionalAttribute(e, "maxlevelvar");
                        if (!string.IsNullOrEmpty(maxlevelvarStr))
                            session.SetVariable(maxlevelvarStr, level.ToString());
                    }

                    EndIfNotAlreadyEnded(e, session, op, signaldelayvarStr, ((int) sdMeasuredSignalDuration.TotalMilliseconds).ToString(), null);
                });
            
            // On timeout the signal delay becomes the full maxtime in milliseconds, so 5 seconds
            // gives "5000". The detector is passed along so its measurement is saved.
            string timeout = session.GetOptionalAttribute(e, "maxtime");
            if (!string.IsNullOrEmpty(timeout))
            {
                TimeSpan to = TimeSpanConvertor.TimeSpanFromStr(timeout);
                {
                    session.CallXmlEngine.SSK.DelayedEvents.Add(to, () =>
                    {
                        // stop watching for the signal when this call is destroyed
                        if (call.IsDisposed)
                            return;

                        EndIfNotAlreadyEnded(e, session, op, signaldelayvarStr, to.TotalMilliseconds.ToString(), sd);
                    });
                }
            }

            if (session.GetOptionalAttribute(e, attr_interruptableByDtmf) == "true")
            {
                call.DtmfEventHandlers.Add((string digit) =>
                                                {
                                                    // A digit ends the action. Later detector or timeout
                                                    // events then do nothing.
                                                    EndIfNotAlreadyEnded(e, session, op, null, null, sd);
                                                    return false;
                                                } );
            }

		    return op;
		}

        /// <summary>
        /// Runs the ending steps once; any later call returns at once. The DTMF route passes no
        /// variable name, so no delay is stored on that route.
        /// </summary>
        private void EndIfNotAlreadyEnded(XElement e, CallXmlSession session, Operation op, string signaldelayvarStr, string signaldelayStr, ISignalDetector sd)
        {
            if (_ended)
                return;

            _ended = true;


            if (! string.IsNullOrEmpty(signaldelayvarStr))
                session.SetVariable(signaldelayvarStr, signaldelayStr);

            // Runs on every ending route. The detector route passes a null detector.
            MeasureSignal.SaveMeasuredSignal(session, e, sd);

            op.DoCallback();
        }

        public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
