/*
 * Keeps running call statistics for a SIP test session and shows them through property bindings.
 * The event methods bump private counters and min/sum/max timing aggregates without raising change
 * notifications. UpdateGui then raises notifications for those values in one batch, recounts the
 * active and incomplete calls from the list it is given, and copies in the two counter reports.
 * The reset commands are the exception: they zero a counter and notify at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;

namespace SeldaLix.SIPTester
{
    public class GlobalReportViewModel : BaseNotify
    {
        public string SipTesterMemory
        {
            get
            {
                // PagedMemorySize64 is in bytes, and the two integer divisions truncate, so
                // 157,286,400 bytes shows as "150MB". The value is recomputed on every read, which
                // follows each UpdateGui notification.
                return string.Format("{0}MB", Process.GetCurrentProcess().PagedMemorySize64 / 1024 / 1024);
            }
        }

        private int _receivedCallsCount;
        public int ReceivedCallsCount { get { return _receivedCallsCount; } }
        /// <summary>
        /// Each read of this property builds a new DelegateCommand. Resetting notifies immediately,
        /// whereas increments wait for UpdateGui.
        /// </summary>
        public ICommand ResetReceivedCallsCount
        {
            get
            {
                return new DelegateCommand(() =>
                                               {
                                                   _receivedCallsCount = 0;
                                                   RaisePropertyChanged(() => ReceivedCallsCount);
                                               });
            }
        }
        /// <summary>
        /// Only increments the field. Bound views see the new count after the next UpdateGui call.
        /// </summary>
        public void OnReceivedCall()
        {
            _receivedCallsCount++;
        }

        private int _attemptedCallsCount;

        public ICommand ResetAttemptedCallsCount
        {
            get
            {
                return new DelegateCommand(() =>
                                               {
                                                   _attemptedCallsCount = 0;
                                                   RaisePropertyChanged(() => AttemptedCallsCount);
                                               });
            }
        }

        public void OnAttemptedCall()
        {
            _attemptedCallsCount++;
        }
        public int AttemptedCallsCount { get { return _attemptedCallsCount; } }


        private int _answeredOutgoingCallsCount;
        public int AnsweredOutgoingCallsCount { get { return _answeredOutgoingCallsCount; } }

        /// <summary>
        /// Min and max stay null until the first answered call, so that call sets both. The sum and
        /// count feed the average.
        /// </summary>
        TimeSpan? _minOutgoingCallAnswerDelay = null;
        TimeSpan? _maxOutgoingCallAnswerDelay = null;
        TimeSpan _sumOutgoingCallAnswerDelays = TimeSpan.Zero;
        private int _numberOfCallAnswerDelays = 0;

        /// <summary>
        /// used to calculate the delay it takes for the outgoing call to get to the answered state.
        /// </summary>
        public void OnOutgoingCallAnswered(TimeSpan delay)
        {
            _answeredOutgoingCallsCount++;
            // Delays of 120ms, 80ms and 200ms leave min 80ms, max 200ms, sum 400ms and count 3.
            if (!_maxOutgoingCallAnswerDelay.HasValue || _maxOutgoingCallAnswerDelay.Value < delay)
                _maxOutgoingCallAnswerDelay = delay;

            if (!_minOutgoingCallAnswerDelay.HasValue || _minOutgoingCallAnswerDelay.Value > delay)
                _minOutgoingCallAnswerDelay = delay;

            _sumOutgoingCallAnswerDelays = _sumOutgoingCallAnswerDelays + delay;
            _numberOfCallAnswerDelays++;
        }

        public string OutgoingCallAnswerDelayString
        {
            get
            {
                // Formats the values as min/average/max. Before any sample, all three parts are 0.
                // The example above gives "80.00ms/133.33ms/200.00ms" in an en-US culture, because
                // N defaults to two decimals with culture-dependent separators.
                return string.Format("{0:N}ms/{1:N}ms/{2:N}ms",
                    _minOutgoingCallAnswerDelay.HasValue ? _minOutgoingCallAnswerDelay.Value.TotalMilliseconds : 0,
                    _numberOfCallAnswerDelays != 0 ? _sumOutgoingCallAnswerDelays.TotalMilliseconds / _numberOfCallAnswerDelays : 0,
                     _maxOutgoingCallAnswerDelay.HasValue ? _maxOutgoingCallAnswerDelay.Value.TotalMilliseconds : 0);
            }
        }


        private int _activatedIncomingCallsCount;
        public int ActivatedIncomingCallsCount { get { return _activatedIncomingCallsCount; } }

        public void OnIncomingCallActivated()
        {
            _activatedIncomingCallsCount++;
        }

        private int _completedCallsCount;
        public int CompletedCallsCount { get { return _completedCallsCount; } }
        TimeSpan? _maxDeltaPerCall = null;
        TimeSpan? _minDeltaPerCall = null;
        TimeSpan _sumDeltasPerCall = TimeSpan.Zero;
        private int _countDeltasPerCall = 0;

        /// <summary>
        /// Uses the same min/average/max layout as the answer-delay string, built from the per-call
        /// deltas passed to OnCallCompleted.
        /// </summary>
        public string MaxDeltaString
        {
            get
            {
                return string.Format("{0:N}ms/{1:N}ms/{2:N}ms",
                    _minDeltaPerCall.HasValue ? _minDeltaPerCall.Value.TotalMilliseconds : 0,
                    _countDeltasPerCall != 0 ? _sumDeltasPerCall.TotalMilliseconds / _countDeltasPerCall : 0,
                    _maxDeltaPerCall.HasValue ? _maxDeltaPerCall.Value.TotalMilliseconds : 0);
            }
        }
        /// <summary>
        /// A completion is always counted, but a null delta leaves the aggregates untouched. So
        /// _countDeltasPerCall can be lower than _completedCallsCount, and the average covers only
        /// calls that reported a delta.
        /// </summary>
        public void OnCallCompleted(TimeSpan? maxDeltaPerThisCall)
        {
            _completedCallsCount++;
            if (maxDeltaPerThisCall.HasValue)
            {
                _countDeltasPerCall++;
                _sumDeltasPerCall = _sumDeltasPerCall + maxDeltaPerThisCall.Value;

                // The stored max is the largest of each call's own maximum delta, and the min is
                // the smallest of them.
                if (!_maxDeltaPerCall.HasValue || _maxDeltaPerCall.Value < maxDeltaPerThisCall.Value)
                    _maxDeltaPerCall = maxDeltaPerThisCall;

                if (!_minDeltaPerCall.HasValue || _minDeltaPerCall.Value > maxDeltaPerThisCall.Value)
                    _minDeltaPerCall = maxDeltaPerThisCall;
            }
        }

        private int _rejectedCallsCount;
        public int RejectedCallsCount { get { return _rejectedCallsCount; } }

        public void OnCallRejected()
        {
            _rejectedCallsCount++;
        }

        /// <summary>
        /// Assigned only in UpdateGui, which raises its notification explicitly.
        /// </summary>
        public int ActiveCallsCount { get; private set; }

        private int _incompleteCallsCount;
        public int IncompleteCallsCount
        {
            get { return _incompleteCallsCount; }
            // Unlike the event counters, this setter raises its own notification on every
            // assignment.
            set
            {
                _incompleteCallsCount = value;
                RaisePropertyChanged(() => IncompleteCallsCount);
            }
        }

        private string _incomingCallsCounterReport;
        public string IncomingCallsCounterReport
        {
            get { return _incomingCallsCounterReport; }
            set
            {
                _incomingCallsCounterReport = value;
                RaisePropertyChanged(() => IncomingCallsCounterReport);
            }
        }

        private string _outgoingCallsCounterReport;
        public string OutgoingCallsCounterReport
        {
            get { return _outgoingCallsCounterReport; }
            private set
            {
                _outgoingCallsCounterReport = value;
                RaisePropertyChanged(() => OutgoingCallsCounterReport);
            }
        }

        /// <summary>
        /// Call this periodically to push the accumulated counters to the view. The tuple's
        /// RtpTermInfo is not read here.
        /// </summary>
        public void UpdateGui(List<Tuple<SipCall, RtpTermInfo>> incompleteCalls, EventsCounter incomingCallsCounter, EventsCounter outgoingCallsCounter)
        {
            RaisePropertyChanged(() => AttemptedCallsCount);
            RaisePropertyChanged(() => AnsweredOutgoingCallsCount);
            RaisePropertyChanged(() => ReceivedCallsCount);
            RaisePropertyChanged(() => CompletedCallsCount);
            RaisePropertyChanged(() => RejectedCallsCount);
            RaisePropertyChanged(() => OutgoingCallAnswerDelayString);
            RaisePropertyChanged(() => MaxDeltaString);

            RaisePropertyChanged(() => ActivatedIncomingCallsCount);
            RaisePropertyChanged(() => SipTesterMemory);

            // Counts only calls whose INVITE session is in the INCALL state. For example, 5
            // incomplete calls with 2 in INCALL give 2 active and 5 incomplete.
            ActiveCallsCount = incompleteCalls.Count(x => x.Item1.InviteSessionState == SessionState.INCALL);
            RaisePropertyChanged(() => ActiveCallsCount);
            IncompleteCallsCount = incompleteCalls.Count;
            // These setters raise their own notifications, so no separate RaisePropertyChanged is
            // needed.
            IncomingCallsCounterReport = incomingCallsCounter.Report;
            OutgoingCallsCounterReport = outgoingCallsCounter.Report;
        }
    }
}
