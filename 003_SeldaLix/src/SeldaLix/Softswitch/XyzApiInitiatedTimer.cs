using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SeldaLix.CallXml;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A script that a remote API asked to run repeatedly: MainViewModel starts a CallXML session of Script every
    /// IntervalMsL..IntervalMsH milliseconds (CallsPerTick at a time) while fewer than MaxConcurrentCalls of its
    /// calls are running, until MaxCallsToAttempt sessions are created.
    /// </summary>
    public class XyzApiInitiatedTimer
    {
        public readonly string Id;
        public int MaxConcurrentCalls;
        public int IntervalMsL;
        public int IntervalMsH;
        public int CallsPerTick = 1;
        public int? MaxCallsToAttempt;
        public XElement Script;
        public Dictionary<string, string> CallxmlVariables;
        public readonly Random Rnd = new Random();
        public DateTime? NextScheduledTimeForCallUtc;
        public int CallsCreated;
        public int CurrentlyExecutedSessionsCount;
        /// <summary>
        /// Called when MaxCallsToAttempt sessions are created and all of them have ended.
        /// </summary>
        public Action AllScriptsExecuted;

        public XyzApiInitiatedTimer(string id)
        {
            Id = id;
        }

        /// <summary>
        /// True while fewer than MaxConcurrentCalls of the current calls belong to sessions of this timer.
        /// </summary>
        public bool MaxConcurrentCallsLimitIsNotExceeded(IEnumerable<SipCall> calls)
        {
            int n = calls.Count(x => x.CallXmlSession != null && x.CallXmlSession.WebApiInitiatedTimer == this);
            return n < MaxConcurrentCalls;
        }

        public override string ToString() => "timer " + Id;
    }
}
