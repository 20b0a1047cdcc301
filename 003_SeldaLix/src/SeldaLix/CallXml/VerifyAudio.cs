/*
 * Handles the "verifyaudio" element. It checks audio received on one leg of a SIP call against one
 * or more reference files, and completes the returned operation once a result is ready or maxtime
 * passes. BeginExecute picks the leg, reads the result variable names and the semicolon-separated
 * reference list, then takes one of three paths. The first skips at random and only waits maxtime.
 * The second records offline for maxtime and evaluates afterwards through
 * DestroyOfflineAudioVerifierAndSaveResults. The third uses realtime verifiers that report through
 * a callback. Results are stored in the session variables named by the optional attributes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
    /// Verifies that the audio stream contains any of the specified reference file(s),
    /// proceeds when an expected reference file is found or when the specified time elapses.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("verifyaudio")]
	public class VerifyAudio : CallXmlAction
	{
        /// <summary>
        /// The call leg under test. It is set in BeginExecute and read again by the delayed events
        /// and the recording writer after BeginExecute has returned, so this instance carries
        /// per-execution state.
        /// </summary>
        private SipCall _sipCall;

        /// <summary>
        /// Set by the maxtime events on the skip and offline paths. A later run of either event
        /// sees it and does nothing.
        /// </summary>
        private bool _exited;
	    /// <summary>
	    /// Attribute names read from the element. The attributes ending in "var" name session
	    /// variables that receive results; they are not results themselves.
	    /// </summary>
	    private const string attr_reference = "reference";
	    private const string attr_referencePercentages = "referencePercentages";
        private const string attr_confidencevar = "confidencevar";
        private const string attr_mosvar = "mosvar";
	    private const string attr_recognizedreferencevar = "recognizedreferencevar";
        private const string attr_recognizeddelayvar = "recognizeddelayvar";
        private const string attr_waitConfidenceThreshold = "waitConfidenceThreshold";
        private const string attr_debugRecordingThreshold = "debugRecordingThreshold";
        private const string attr_ravParameters = "ravParameters";

        private const string attr_callLeg = "callLeg";

        /// <summary>
        /// Session variable names taken from the element. A null or empty name means that result is
        /// not stored.
        /// </summary>
        private string _confidenceVar;
        private string _recognizedReferenceVar;
        private string _recognizedDelayVar;
        private string _mosVar;

        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
            var op = new Operation(userCallback);

            // Verification needs the normal media path. If either setting is nonzero the element
            // throws before any call state is read.
            if (StaticObjects.GetSettingsIntValue(SettingsNames.EnableLightweightMediaProcessing, 0) != 0 || StaticObjects.GetSettingsIntValue(SettingsNames.EnableWinpcapRtpSender, 0) != 0)
                throw new Exception("VerifyAudio is able to work only in 'normal' operation mode, set settings EnableLightweightMediaProcessing, EnableWinpcapRtpSender to 0");

            // A missing attribute defaults to "a". Any value other than "b" (case-insensitive)
            // selects leg A.
            string callLeg = session.GetOptionalAttribute(e, attr_callLeg) ?? "a";
            _sipCall = callLeg.ToLower() == "b" ? session.SipCall_LegB : session.SipCallNullable;

            if (_sipCall == null || _sipCall.IsDisposed)
            {
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "cannot verify audio: SIP call is not alive");

                // No callback is scheduled on this path, so the operation is completed here.
                op.DoCallback();
                return op;
            }

            _confidenceVar = session.GetOptionalAttribute(e, attr_confidencevar);
            _recognizedReferenceVar = session.GetOptionalAttribute(e, attr_recognizedreferencevar);
            _recognizedDelayVar = session.GetOptionalAttribute(e, attr_recognizeddelayvar);
            _mosVar = session.GetOptionalAttribute(e, attr_mosvar);

            // maxtime is required. It both sizes the offline recording and schedules the
            // completing event.
            TimeSpan maxTime = TimeSpanConvertor.TimeSpanFromStr(session.GetAttribute(e, "maxtime"));
            string referenceFileNamesString = session.GetAttribute(e, attr_reference);

            // For a reference of "hello.wav;bye.wav" both arrays get two entries. The resolved
            // paths keep the same order, so index i in either array refers to the same reference.
            string[] shortReferenceFileNames = referenceFileNamesString.Split(';');
            string[] referenceFileNames = shortReferenceFileNames.Select(x =>
            {
                return PlayAudioAction.GetFileName(x, session);
            }).ToArray();

            var debugRecordingThreshold = session.GetOptionalDoubleAttribute(e, attr_debugRecordingThreshold);

            // When probability is given, a random draw greater than it skips measurement. With
            // probability 0.3, a draw of 0.8 only waits maxtime, while a draw of 0.2 goes on to
            // verify.
            var probability = CallXmlParameterConvertor.ToDouble( session.GetOptionalAttribute(e, "probability") );
            if (probability != null && CallXmlSession.GetRandomDouble() > probability)
            {
                // completes on maxtime without measurements
                _sipCall.SSK.DelayedEvents.Add(maxTime, () =>
                {
                    // this object could already have exited when specified audio verification success callback
                    if (!_exited)
                    {
                        _exited = true;
                        op.DoCallback();
                    }
                });

                return op;
            }

            // Without waitConfidenceThreshold, audio is captured for the whole of maxtime and only
            // compared afterwards. With it, realtime verifiers can finish the action earlier.
            var waitConfidenceThreshold = session.GetOptionalDoubleAttribute(e, attr_waitConfidenceThreshold);
            if (waitConfidenceThreshold == null)
            {
                string referencePercentagesStr = session.GetOptionalAttribute(e, attr_referencePercentages);
                // The verifier is sized in milliseconds, so a maxtime of 10 seconds gives 10000.
                _sipCall.CreateOfflineAudioVerifier((int)maxTime.TotalMilliseconds);

                _sipCall.SSK.DelayedEvents.Add(maxTime, () =>
                {
                    if (_exited)
                    {
                        if (Logs.LogLevel_flag_debug)
                            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "don't verify audio on maxtime event: it is exited");

                        return;
                    }

                    // A disposed call leaves nothing to evaluate. The operation completes without
                    // setting any result variable.
                    if (_sipCall.IsDisposed)
                    {
                        if (Logs.LogLevel_flag_debug)
                            Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "don't verify audio on maxtime event: call is disposed");

                        _exited = true;
                        op.DoCallback();
                        return;
                    }

                    // Marked before evaluation starts, so another run of this check returns at
                    // once. From here, completion depends on the verification callback.
                    _exited = true;

                    DestroyOfflineAudioVerifierAndSaveResults(op, referenceFileNames, shortReferenceFileNames, session, referencePercentagesStr, debugRecordingThreshold);
                });
            }
            else
            {
                // Popup mode is requested whenever debugRecordingThreshold is set. The end
                // callback stores delay, confidence and the recognized reference, then completes
                // the operation.
                _sipCall.CreateRealtimeAudioVerifiers(
                    referenceFileNames,
                    (float)waitConfidenceThreshold.Value,
                    (int)maxTime.TotalMilliseconds,
                    forPopupMode: debugRecordingThreshold != null,
                    ravParameters: session.GetOptionalAttribute(e, attr_ravParameters),
                    verificationEndCallback: (float delay, float confidence, IRecordedAudioInMemory recordedAudio, string recognizedReferenceShortFileName) =>
                    {
                        if (!string.IsNullOrEmpty(_confidenceVar))
                            session.SetVariable(_confidenceVar, confidence.ToString());

                        if (!string.IsNullOrEmpty(_recognizedDelayVar))
                            session.SetVariable(_recognizedDelayVar, delay.ToString());

                        if (!string.IsNullOrEmpty(_recognizedReferenceVar))
                            session.SetVariable(_recognizedReferenceVar, recognizedReferenceShortFileName);

                        // The operation completes before any debug recording is queued, so the
                        // script continues without waiting for the file write.
                        op.DoCallback();

                        // write only files which have low confidence
                        if (recordedAudio != null && confidence <= (float)(debugRecordingThreshold ?? 1))
                        {
                            // The write runs as a job on the recorded-file queue, not in this
                            // callback. Exceptions are logged inside the job.
                            session.CallXmlEngine.SSK.RecordedFileWritingProcessor.Enqueue(() =>
                            {
                                try
                                {
                                    string waveFileNamePrefix = InprocessPoint.GetDebugMediaFileNamePrefix(_sipCall.CallerId.User, _sipCall.CalledId.User, _sipCall.SipCallId, _sipCall.SSK);
                                    // The name is the call's debug prefix, then the recording
                                    // source id, then the confidence, for example a suffix like
                                    // "_conf0.65.wav".
                                    string waveFileName = waveFileNamePrefix + "_" + recordedAudio.SourceId + "_conf" + confidence.ToString() + ".wav";
                                    recordedAudio.WriteToWavFile(waveFileName);
		                        }
                                catch (Exception ex)
                                {
                                    Logs.OnException(ex, session, "saving recorded audio to file", true);
		                        }
		                    }, false);
		                }
		            }
                    );
            }

            return op;
		}

        /// <summary>
        /// Ends the offline recording and starts comparison against all references. MOS is
        /// requested only when a MOS variable is named. The callback fills the variables, then
        /// completes the operation.
        /// </summary>
        private void DestroyOfflineAudioVerifierAndSaveResults(Operation op, string[] referenceFileNames, string[] shortReferenceFileNames, CallXmlSession session, string referencePercentagesString, double? debugRecordingThresholdMOS)
        {
            _sipCall.DestroyOfflineAudioVerifierAndBeginVerification(referenceFileNames, shortReferenceFileNames, !string.IsNullOrEmpty(_mosVar), referencePercentagesString, debugRecordingThresholdMOS, (audioVerificationResult) =>
            {
                if (session != null)
                {
                    if (!string.IsNullOrEmpty(_confidenceVar))
                        session.SetVariable(_confidenceVar, audioVerificationResult.Confidence.ToString());

                    if (!string.IsNullOrEmpty(_recognizedReferenceVar))
                        session.SetVariable(_recognizedReferenceVar, audioVerificationResult.RecognizedReferenceShortFileName);

                    // The delay is truncated to whole milliseconds, so 1234.9 is stored as "1234".
                    if (!string.IsNullOrEmpty(_recognizedDelayVar))
                        session.SetVariable(_recognizedDelayVar, ((int)audioVerificationResult.DelayMs).ToString());

                    // A MOS of 0.01 or less is not written, so the variable keeps whatever value
                    // it had.
                    if (!string.IsNullOrEmpty(_mosVar) && audioVerificationResult.MOS > 0.01)
                        session.SetVariable(_mosVar, audioVerificationResult.MOS.ToString());
                }

                if (op != null)
                    op.DoCallback();
            });
        }

        public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
