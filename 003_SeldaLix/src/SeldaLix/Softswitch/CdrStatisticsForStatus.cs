using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// ASR/ACD of the recent calls of one originator, terminator or dialer campaign, for the status tables.
    /// Keeps the latest MaxRecentCallsCount ended calls; every 10 seconds (checked when a call ends) it
    /// passes the current ASR and ACD to AsrAcdUpdated_10sec_delegate.
    /// </summary>
    public class CdrStatisticsForStatus
    {
        public const int MaxRecentCallsCount = 100;
        static readonly TimeSpan AsrAcdUpdatePeriod = TimeSpan.FromSeconds(10);

        struct RecentCall
        {
            public bool Answered;
            public double AnsweredDurationS;
            public bool LoopedFas;
        }

        readonly LinkedList<RecentCall> _recentCalls = new LinkedList<RecentCall>();
        DateTime _lastAsrAcdUpdateTime = DateTime.MinValue;

        /// <summary>
        /// Gets ASR (percent) and ACD (seconds); null when there is no value (no calls, no answered calls).
        /// </summary>
        public Action<float?, float?> AsrAcdUpdated_10sec_delegate;

        public int TotalRecentCallsCount { get { lock (_recentCalls) return _recentCalls.Count; } }
        public int Service503CallsCount { get; private set; }
        public int BlockedByFilterCallsCount { get; private set; }

        /// <summary>
        /// Percent of answered calls among the recent calls; null when there are no calls.
        /// </summary>
        public float? Asr
        {
            get
            {
                lock (_recentCalls)
                {
                    if (_recentCalls.Count == 0) return null;
                    return 100.0f * _recentCalls.Count(x => x.Answered) / _recentCalls.Count;
                }
            }
        }

        /// <summary>
        /// Average answered duration (seconds) of the recent answered calls; null when none is answered.
        /// </summary>
        public float? Acd
        {
            get
            {
                lock (_recentCalls)
                {
                    var answered = _recentCalls.Where(x => x.Answered).ToList();
                    if (answered.Count == 0) return null;
                    return (float)answered.Average(x => x.AnsweredDurationS);
                }
            }
        }

        /// <summary>
        /// Percent of the recent calls with detected looped FAS; null when there are no calls.
        /// </summary>
        public float? LoopedFasRate { get { lock (_recentCalls) return _recentCalls.Count == 0 ? null : (float?)(100.0f * _recentCalls.Count(x => x.LoopedFas) / _recentCalls.Count); } }

        public void OnCallEnded(StatusCode releaseCause, TimeSpan? answeredDuration, bool serviceUnavailable, bool blockedByFilter, bool? loopedFas)
        {
            lock (_recentCalls)
            {
                // Calls rejected by a filter are counted apart and do not lower the ASR.
                if (blockedByFilter)
                {
                    BlockedByFilterCallsCount++;
                }
                else
                {
                    if (serviceUnavailable) Service503CallsCount++;
                    _recentCalls.AddLast(new RecentCall
                    {
                        Answered = answeredDuration != null,
                        AnsweredDurationS = answeredDuration?.TotalSeconds ?? 0,
                        LoopedFas = loopedFas == true
                    });
                    while (_recentCalls.Count > MaxRecentCallsCount) _recentCalls.RemoveFirst();
                }
            }

            var now = DateTime.UtcNow;
            if (now - _lastAsrAcdUpdateTime >= AsrAcdUpdatePeriod)
            {
                _lastAsrAcdUpdateTime = now;
                AsrAcdUpdated_10sec_delegate?.Invoke(Asr, Acd);
            }
        }

        public void Reset()
        {
            lock (_recentCalls)
            {
                _recentCalls.Clear();
                Service503CallsCount = 0;
                BlockedByFilterCallsCount = 0;
            }
        }

        public string AsrReportHtml
        {
            get
            {
                var asr = Asr;
                if (asr == null) return "<span style='color: #777'>ASR: n/a</span>";
                return string.Format(StaticObjects.CultureInfoEnUs, "<span title='answer-seizure ratio of {1} recent calls'>ASR: {0:0.0}%</span>", asr.Value, TotalRecentCallsCount);
            }
        }

        public string AcdReportHtml
        {
            get
            {
                var acd = Acd;
                if (acd == null) return "<span style='color: #777'>ACD: n/a</span>";
                return string.Format(StaticObjects.CultureInfoEnUs, "<span title='average call duration of recent answered calls'>ACD: {0:0.0}s</span>", acd.Value);
            }
        }

        public string LoopedFasReportHtml
        {
            get
            {
                lock (_recentCalls)
                {
                    int n = _recentCalls.Count(x => x.LoopedFas);
                    return string.Format("<span title='recent calls with detected looped FAS'>looped FAS: {0}</span>", n);
                }
            }
        }

        public XElement SaveState()
        {
            var e = new XElement("cdrStatisticsState",
                new XAttribute("s503", Service503CallsCount),
                new XAttribute("blocked", BlockedByFilterCallsCount));
            lock (_recentCalls)
            {
                foreach (var c in _recentCalls)
                    e.Add(new XElement("c", new XAttribute("a", c.Answered), new XAttribute("d", c.AnsweredDurationS), c.LoopedFas ? new XAttribute("fas", true) : null));
            }
            return e;
        }

        public static CdrStatisticsForStatus LoadState(XElement e)
        {
            var r = new CdrStatisticsForStatus
            {
                Service503CallsCount = (int?)e.Attribute("s503") ?? 0,
                BlockedByFilterCallsCount = (int?)e.Attribute("blocked") ?? 0
            };
            foreach (var c in e.Elements("c"))
                r._recentCalls.AddLast(new RecentCall { Answered = (bool?)c.Attribute("a") ?? false, AnsweredDurationS = (double?)c.Attribute("d") ?? 0, LoopedFas = (bool?)c.Attribute("fas") ?? false });
            return r;
        }
    }
}
