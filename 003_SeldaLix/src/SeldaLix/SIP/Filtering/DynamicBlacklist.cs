/*
 * Keeps a sliding time window of call attempts per number and uses it to decide whether a new call
 * on that number is blocked. Attempts are stored in two structures under a lock on the blacklist:
 * a linked list in arrival order, used for expiry, and per-value groups that hold running counts
 * and answered-duration totals. Calls follow a fixed order. ProcessCall checks the limits first.
 * OnProcessedCall then stores a record, and OnCallEnded adds the answered duration to that
 * record's group. OnNewTimeNow drops records older than DurationM minutes, and SaveState/LoadState
 * write the window to XML and replay it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using System.Web;
using System.Windows.Input;
using SeldaLix.WebServer;
using SeldaLix.Softswitch;
using static SeldaLix.CallXml.CallXmlEngine;

namespace SeldaLix.SIP.Filtering
{
    public class DynamicBlacklist : IDataElementForHtmlTable
    {
        public readonly string BlacklistId;

        public readonly OriginatorViewModel Originator;
        public readonly TerminatorViewModel Terminator;

        public int? MaxAttempts;
        
        public int? MaxDistinctPairedValuesCount;
        
        public int? MaxTotalMinutes;

        /// <summary>
        /// Integer view of DurationM. The getter truncates, so 2.5 minutes reads as 2, and the
        /// setter widens the int back to a double.
        /// </summary>
        public int? DurationM_int32
        {
            get
            {
                if (DurationM == null)
                {
                    return null;
                }

                return (int)(DurationM.Value);
            }
            set
            {
                if (value == null)
                {
                    DurationM = null;
                    return;
                }

                DurationM = value;
            }
        }

        public double? DurationM;

        /// <summary>
        /// A null DurationM is shown as a zero time span rather than as an empty string.
        /// </summary>
        public string MaxTimeString => TimeSpanConvertor.StrFromTimeSpan(TimeSpan.FromMinutes(DurationM ?? 0), asLongStringOfSeconds: true, dontShowZeroDays: true);

        public int? GoodCallDurationThresholdS;

        /// <summary>
        /// Oldest record at the front. OnNewTimeNow only trims from the front, so this order holds
        /// only if records are appended with non-decreasing times.
        /// </summary>
        readonly LinkedList<DynamicBlacklistRecord> _recordsOrderedByTime = new LinkedList<DynamicBlacklistRecord>();
        /// <summary>
        /// One group per checked value. A group is removed when expiry empties it or when
        /// RemoveGroup is called.
        /// </summary>
        readonly Dictionary<string, DynamicBlacklistRecordsGroup> _recordGroupsByValue = new Dictionary<string, DynamicBlacklistRecordsGroup>();

        public readonly string ThisValueName;
        public readonly string PairedValueName;

        /// <summary>
        /// A window length alone does nothing. At least one limit must also be set, otherwise
        /// OnProcessedCall stores nothing and OnNewTimeNow does no work.
        /// </summary>
        public bool Enabled => (MaxTotalMinutes != null || MaxAttempts != null || MaxDistinctPairedValuesCount != null) && DurationM != null;

        public DynamicBlacklist(OriginatorViewModel originator, TerminatorViewModel terminator, string blacklistId, string thisValueName, string pairedValueName)
        {
            BlacklistId = blacklistId;
            Terminator = terminator;
            Originator = originator;
            ThisValueName = thisValueName;
            PairedValueName = pairedValueName;
        }

        /// <summary>
        /// Returns a snapshot copy taken under the lock, largest groups first, so callers can
        /// enumerate it while calls keep updating the live groups.
        /// </summary>
        public List<DynamicBlacklistRecordsGroup> Groups
        {
            get
            {
                lock (this)
                {
                    return _recordGroupsByValue.Values.OrderByDescending(x => x.Count).ToList();
                }
            }
        }

        public int GroupsCount => _recordGroupsByValue.Count;

        public void Clear()
        {
            lock (this)
            {
                _recordsOrderedByTime.Clear();
                _recordGroupsByValue.Clear();
            }
        }

        public ICommand ClearForWebUI => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            Clear();
        });

        public DynamicBlacklistRecordsGroup GetGroup(string value)
        {
            lock (this)
            {
                DynamicBlacklistRecordsGroup group;
                _recordGroupsByValue.TryGetValue(value, out group);
                return group;
            }
        }

        /// <summary>
        /// Prefers the terminator when both are set. It throws if neither is set, so the logging
        /// calls in ProcessCall and OnCallEnded need at least one of them.
        /// </summary>
        string OrigTermIdForRoutingLog
        {
            get
            {
                if (Terminator != null)
                {
                    return $"terminator '{Terminator.TerminatorId}'";
                }

                if (Originator != null)
                {
                    return $"originator '{Originator.OriginatorId}'";
                }

                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Only reads the window and never records the attempt; the caller must pass the outcome to
        /// OnProcessedCall. The checks run in order (attempts, distinct paired values, connected
        /// minutes), and the first limit hit sets blocked and returns. With no group yet, each
        /// lifted comparison against null is false, so an unseen number always passes.
        /// </summary>
        public void ProcessCall(SipCall callA, string value, out bool blocked)
        {
            blocked = false;
            var group = GetGroup(value);

            // Blocks when the count reaches the limit. With MaxAttempts 3, a fourth call is
            // refused once 3 attempts are already in the window.
            if (MaxAttempts != null && group?.Count >= MaxAttempts)
            {
                callA?.WriteErrorToRoutingBillingLog("{0} is not available for call: number '{1}' is in dynamic blacklist '{2}': {3}/{4} attempt(s) in previous {5} minutes", OrigTermIdForRoutingLog, value, BlacklistId, group?.Count, MaxAttempts, DurationM);
                blocked = true;
                return;
            }
            
            if (MaxAttempts != null)
            {
                callA?.WriteToRoutingBillingLog("{0} dynamic blacklist '{2}' passed number '{1}': {3}/{4} attempt(s) in previous {5} minutes", OrigTermIdForRoutingLog, value, BlacklistId, group?.Count, MaxAttempts, DurationM);
            }

            // Unlike the attempts check, this one blocks only when the count exceeds the limit.
            // With a limit of 2, three distinct paired numbers are needed to block.
            if (MaxDistinctPairedValuesCount != null && group?.DistinctPairedRecordsCount > MaxDistinctPairedValuesCount)
            {
                callA?.WriteErrorToRoutingBillingLog("{0} is not available for call: number '{1}' is in dynamic blacklist '{2}': {3}/{4} distinct paired numbers in previous {5} minutes", OrigTermIdForRoutingLog, value, BlacklistId, group?.DistinctPairedRecordsCount, MaxDistinctPairedValuesCount, DurationM);
                blocked = true;
                return;
            }
            
            if (MaxDistinctPairedValuesCount != null)
            {
                callA?.WriteToRoutingBillingLog("{0} dynamic blasklist '{2}' passes number '{1}': {3}/{4} distinct paired numbers in previous {5} minutes", OrigTermIdForRoutingLog, value, BlacklistId, group?.DistinctPairedRecordsCount, MaxDistinctPairedValuesCount, DurationM);
            }

            if (MaxTotalMinutes != null)
            {
                // Integer division rounds down to whole minutes, so 179 answered seconds count as
                // 2 minutes. A missing group gives null, and the comparison below is then false.
                var totalMinutes = group == null ? null : (long?)(group.TotalAnsweredDurationS / 60);
                var maxTotalMinutes = MaxTotalMinutes == null ? null : (long?)(MaxTotalMinutes.Value);
                if (totalMinutes >= maxTotalMinutes)
                {
                    callA?.WriteErrorToRoutingBillingLog("{0} is not available for call: number '{1}' is in dynamic blacklist '{2}': {3}/{4} connected minutes in previous {5} minutes", OrigTermIdForRoutingLog, value, BlacklistId, totalMinutes, MaxTotalMinutes, DurationM);
                    blocked = true;
                    return;
                }

                callA?.WriteToRoutingBillingLog("{0} dynamic blacklist '{2}' passed number '{1}': {3}/{4} connected minutes in previous {5} minutes", OrigTermIdForRoutingLog, value, BlacklistId, totalMinutes, MaxTotalMinutes, DurationM);
            }
        }

        /// <summary>
        /// Counts over every stored record, including ones whose group was removed by RemoveGroup.
        /// For example, 3 blocked of 8 gives "blocked: 3/8=37.5%".
        /// </summary>
        public string BlockStatus
        {
            get
            {
                lock (this)
                {
                    var total = _recordsOrderedByTime.Count;
                    if (total == 0)
                    {
                        return "blocked: 0";
                    }

                    var blocked = _recordsOrderedByTime.Count(x => x.Blocked);

                    return $"blocked: {blocked}/{total}=" + string.Format("{0:0.0}%", ((double)blocked / total) * 100);
                }
            }
        }

        /// <summary>
        /// Returns null when disabled. OnCallEnded accepts that null, so callers can pass the
        /// result straight through without checking it.
        /// </summary>
        public DynamicBlacklistRecord OnProcessedCall(string value, string pairedValueNullable, DateTime currentTime, bool blocked)
        {
            if (!this.Enabled)
            {
                return null;
            }

            DynamicBlacklistRecord record = new DynamicBlacklistRecord
            {
                Time = currentTime,
                Value = value,
                PairedValueNullable = pairedValueNullable,
                Blocked = blocked
            };

            lock (this)
            {
                _recordsOrderedByTime.AddLast(record);

                // The first record for a value creates its group. Group.Add links the record back
                // to the group, which expiry and OnCallEnded rely on.
                if (!_recordGroupsByValue.TryGetValue(value, out var group))
                {
                    group = new DynamicBlacklistRecordsGroup(this, value);
                    _recordGroupsByValue.Add(value, group);
                }

                group.Add(record);
            }

            return record;
        }
        
        /// <summary>
        /// With DurationM 10 and currentTime 12:30, every record timed before 12:20 is dropped from
        /// the front until a newer one is reached.
        /// </summary>
        public void OnNewTimeNow(DateTime currentTime)
        {
            if(!this.Enabled)
            {
                return;
            }

            lock (this)
            {
                var maxTimeDuration = this.DurationM ?? 0;
                var minTime = currentTime.AddMinutes(-maxTimeDuration);

                while (_recordsOrderedByTime.Count != 0 && _recordsOrderedByTime.First.Value.Time < minTime)
                {
                    var oldest = _recordsOrderedByTime.First.Value;
                    _recordsOrderedByTime.RemoveFirst();

                    // Adjusts counts only if the dictionary still holds the same group object the
                    // record joined. After RemoveGroup and a new attempt on the same value, the
                    // old record expires without touching the new group's counts.
                    if (_recordGroupsByValue.TryGetValue(oldest.Value, out var group) && group == oldest.Group)
                    {
                        group.RemoveRecord(oldest);
                        // An emptied group is dropped so that GroupsCount, Groups and AsCsv list
                        // only values that have records in the window.
                        if (group.Count <= 0)
                        {
                            _recordGroupsByValue.Remove(oldest.Value);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Drops the group but leaves its records in the time-ordered list. They age out later
        /// through OnNewTimeNow, which skips them because their group no longer matches.
        /// </summary>
        public bool RemoveGroup(string value)
        {
            lock (this)
            {
                return _recordGroupsByValue.Remove(value);
            }
        }
        
        /// <summary>
        /// A null duration still counts the call in TotalAnsweredDurationS_countTotal, so it lowers
        /// the ASR shown for the group without changing the ACD.
        /// </summary>
        public void OnCallEnded(DynamicBlacklistRecord record, SipCall callA, int? answeredDurationS)
        {
            if (record == null)
            {
                return;
            }

            // A record that has already expired has had its share taken out of the group, so
            // adding to it here would leave totals no later removal undoes.
            if (!record.WasRemovedFromGroup)
            {
                record.AnsweredDurationS = answeredDurationS;
                if (answeredDurationS != null)
                {
                    record.Group.TotalAnsweredDurationS += answeredDurationS.Value;
                    record.Group.TotalAnsweredDurationS_count++;
                }

                record.Group.TotalAnsweredDurationS_countTotal++;
            }

            // The lifted comparison is false if either side is null. With a threshold of 30 s, a
            // 45 s call removes the whole group for that value; the log line is written only if a
            // group was actually removed.
            if (answeredDurationS > this.GoodCallDurationThresholdS && this.RemoveGroup(record.Value))
            {
                callA?.WriteToRoutingBillingLog("removed good number '{0}' from {1} dynamic blacklist {2}: duration={3:0.0}s is greater than threshold={4}s", record.Value, this.OrigTermIdForRoutingLog, this.BlacklistId, answeredDurationS, this.GoodCallDurationThresholdS);
            }
        }

        public string AsCsv()
        {
            StringBuilder sb = new StringBuilder();
            // The header and the rows use the same configured delimiter. The header falls back to
            // generic column names when no value names were supplied.
            var delim = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, CsvReader.DefaultCsvDelimiter);
            var valueHeader = this.ThisValueName ?? "Number";
            var distinctPairedRecordsCountHeader = this.PairedValueName ?? "paired number";
            sb.AppendFormat("{1}{0}Recent attempts count{0}Distinct {2}s count\r\n", delim, valueHeader, distinctPairedRecordsCountHeader);
            lock (this)
            {
                // Same order as Groups, with ties broken by value so the output is stable between
                // exports.
                foreach (var x in _recordGroupsByValue
                    .Values
                    .OrderByDescending(x => x.Count)
                    .ThenBy(x => x.Value))
                {
                    sb.AppendFormat("{0}{1}{2}{1}{3}\r\n",
                        x.Value,
                        delim,
                        x.Count,
                        x.DistinctPairedRecordsCount);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Records are written in time order, so LoadState can replay them in that order and
        /// rebuild the list in the order expiry needs.
        /// </summary>
        public XElement SaveState(string name)
        {
            var xml = new XElement(name);
            lock (this)
            {
                foreach (var r in _recordsOrderedByTime)
                {
                    // Skips records whose value currently has no group, such as those left behind
                    // by RemoveGroup.
                    if (!_recordGroupsByValue.ContainsKey(r.Value))
                    {
                        continue;
                    }

                    var e = new XElement("r",
                        new XAttribute("t", CdrViewModel.CdrFieldToCsvString(r.Time)),
                        new XAttribute("v", r.Value),
                        new XAttribute("b", r.Blocked ? "true" : "false"),
                        XmlHelper.ToXAttribute(r.AnsweredDurationS, "d"));

                    if (r.PairedValueNullable != null)
                    {
                        e.Add(new XAttribute("pv", r.PairedValueNullable));
                    }

                    xml.Add(e);
                }
            }

            return xml;
        }

        /// <summary>
        /// Rebuilds groups and totals by replaying each record through OnProcessedCall and
        /// OnCallEnded rather than setting fields directly. Clear takes the same lock again, which
        /// Monitor allows for the owning thread. If the blacklist is disabled at load time,
        /// OnProcessedCall returns null and no records are restored.
        /// </summary>
        public void LoadState(XElement e)
        {
            lock (this)
            {
                this.Clear();
                foreach (var xr in e.Elements("r"))
                {
                    var record = this.OnProcessedCall((string)xr.Attribute("v"), (string)xr.Attribute("pv"), CdrViewModel.ParseDateTime((string)xr.Attribute("t")), (string)xr.Attribute("b") == "true");
                    // A null call is passed, so the replay writes no log lines. A loaded duration
                    // above the good-call threshold still removes that value's group.
                    this.OnCallEnded(record, null, XmlHelper.ToInt32Nullable(xr.Attribute("d")));
                }
            }
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th>Numbers count</th><th></th></tr>";
        /// <summary>
        /// The id is HTML-encoded for the cell and URL-encoded for the details link, because it may
        /// contain whatever characters the originator, terminator and blacklist ids hold.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => $"<tr><td>{HttpUtility.HtmlEncode(WebuiTableGlobalId)}</td><td>{GroupsCount}</td><td><s3Button text='clear' command='ClearForWebUI' refreshTable='true' confirmation='Do you really want to clear the dynamic blacklist?' /> <a href='/DynamicBlacklistDetails.html?id={HttpUtility.UrlEncode(WebuiTableGlobalId)}'>details...</a></td></tr>";
        /// <summary>
        /// A missing originator or terminator leaves an empty segment. For example, "_T1_bl1" is
        /// produced when only the terminator T1 is set.
        /// </summary>
        public string WebuiTableGlobalId => Originator?.OriginatorId + "_" + Terminator?.TerminatorId + "_" + BlacklistId;
        string IDataElementForHtmlTable.Id => WebuiTableGlobalId;
    }

    /// <summary>
    /// Running aggregates for one value within the window. The owning blacklist's lock guards them;
    /// the group takes no lock itself.
    /// </summary>
    public class DynamicBlacklistRecordsGroup : IDataElementForHtmlTable
    {
        public readonly string Value;

        readonly DynamicBlacklist _dbl;
        
        /// <summary>
        /// Maps each paired value to the number of records carrying it. It is created on the first
        /// non-null paired value, so its key count is the distinct paired total.
        /// </summary>
        Dictionary<string, int> _pairedValuesGroupCounts;

        /// <summary>
        /// The ACD and ASR columns read these three fields. The first two change only for answered
        /// calls, and the last one for every call whose end was reported.
        /// </summary>
        public long TotalAnsweredDurationS;
        public int TotalAnsweredDurationS_count;
        public int TotalAnsweredDurationS_countTotal;

        int _count = 0;
        
        /// <summary>
        /// Leaves the owner null. The header properties guard against that with null-conditional
        /// access.
        /// </summary>
        public DynamicBlacklistRecordsGroup()
        {
        }

        public DynamicBlacklistRecordsGroup(DynamicBlacklist dbl, string value)
        {
            this._dbl = dbl;
            this.Value = value;
        }
        
        /// <summary>
        /// Sets the back-reference first, because OnCallEnded and expiry find the group through the
        /// record.
        /// </summary>
        public void Add(DynamicBlacklistRecord r)
        {
            r.Group = this;
            _count++; 
            if (r.PairedValueNullable != null)
            {
                if (_pairedValuesGroupCounts == null)
                {
                    _pairedValuesGroupCounts = new Dictionary<string, int>();
                }

                if (_pairedValuesGroupCounts.TryGetValue(r.PairedValueNullable, out var cnt))
                {
                    cnt++;
                    _pairedValuesGroupCounts[r.PairedValueNullable] = cnt;
                }
                else
                {
                    _pairedValuesGroupCounts.Add(r.PairedValueNullable, 1);
                }
            }
        }

        /// <summary>
        /// Idempotent through WasRemovedFromGroup, so a record can never be subtracted twice. Each
        /// total is reduced by exactly what OnCallEnded added for that record.
        /// </summary>
        public void RemoveRecord(DynamicBlacklistRecord r)
        {
            if (r.WasRemovedFromGroup)
            {
                return;
            }

            _count--;
            r.WasRemovedFromGroup = true;

            if (r.AnsweredDurationS != null)
            {
                this.TotalAnsweredDurationS -= r.AnsweredDurationS.Value;
                this.TotalAnsweredDurationS_count--;
            }
            TotalAnsweredDurationS_countTotal--;

            // Decrements the paired tally and deletes the key at zero, so
            // DistinctPairedRecordsCount stays the number of paired values still in the window.
            if (r.PairedValueNullable != null && _pairedValuesGroupCounts != null && _pairedValuesGroupCounts.TryGetValue(r.PairedValueNullable, out var cnt))
            {
                cnt--;
                if (cnt <= 0)
                {
                    _pairedValuesGroupCounts.Remove(r.PairedValueNullable);
                }
                else
                {
                    _pairedValuesGroupCounts[r.PairedValueNullable] = cnt;
                }
            }
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            this._dbl.RemoveGroup(this.Value);
        });

        public int Count => _count;

        public int DistinctPairedRecordsCount => _pairedValuesGroupCounts?.Count ?? 0;
        
        string ValueHeader => _dbl?.ThisValueName ?? "Number";
        string DistinctPairedRecordsCountHeader => _dbl?.PairedValueName ?? "paired number";
        string IDataElementForHtmlTable.HtmlTableHeader => $"<tr><th>{ValueHeader}</th><th>Recent attempts count</th><th>Distinct {DistinctPairedRecordsCountHeader}s count</th><th>Connected time</th><th>ACD</th><th>ASR</th><th></th></tr>";
        /// <summary>
        /// ACD is answered seconds divided by answered calls, and ASR is answered calls over
        /// reported ends. For example, 300 s over 2 answered of 5 ended calls gives 150 s and
        /// 40.0%; each column shows n/a when its divisor is zero.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => $"<tr><td>{HttpUtility.HtmlEncode(Value)}</td><td>{_count}</td><td>{DistinctPairedRecordsCount}</td><td>{TimeSpanConvertor.StrFromTimeSpan(TimeSpan.FromSeconds(TotalAnsweredDurationS), true, true)}</td>" +
            $"<td>{(TotalAnsweredDurationS_count == 0 ? "n/a" : TimeSpanConvertor.StrFromTimeSpan(TimeSpan.FromSeconds((double)this.TotalAnsweredDurationS / (double)TotalAnsweredDurationS_count), true, true))}</td>" +
            $"<td>{(TotalAnsweredDurationS_countTotal == 0 ? "n/a" : string.Format("{0:0.0}%", (((this.TotalAnsweredDurationS_count * 100d) / (double)this.TotalAnsweredDurationS_countTotal))))}</td>" +
            $"<td><s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the number from dynamic blacklist?' /></td></tr>";
        
        string IDataElementForHtmlTable.Id => Value;
    }
}
