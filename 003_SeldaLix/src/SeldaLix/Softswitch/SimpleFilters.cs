/*
 * Screens calls for one terminator or originator. Called (CLD) and caller (CLI) numbers are
 * checked by static rules (regular expressions, digit counts, allowed prefixes, number lists) and
 * by dynamic blacklists that count recent attempts per number in a sliding time window.
 * PassStaticLists and PassDynamicBlacklists each strip a leading '+' first when that option is on.
 * They then run their checks in a fixed order, write to the call's routing log, and return false
 * at the first rejection. Configuration setters check write access and report the edit to the
 * owning list. ToXml and FromXml persist configuration only, never the attempt records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using SeldaLix.CallXml;
using SeldaLix.CallXml.CallXmlEngine;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{ 
    /// <summary>
    /// Only one of _terminator and _originator is set, depending on which constructor ran. OnEdited
    /// and IdForRoutingLog branch on whichever is non-null.
    /// </summary>
    public class SimpleFilters {
        readonly TerminatorViewModel _terminator;
        readonly OriginatorViewModel _originator;
        /// <summary>
        /// Both constructors leave the other owner field null, so an instance belongs to exactly
        /// one terminator or one originator.
        /// </summary>
        public SimpleFilters(TerminatorViewModel terminator) { _terminator = terminator; }
        public SimpleFilters(OriginatorViewModel originator) { _originator = originator; }

        #region data about configured filters

        /// <summary>
        /// These public fields can be written directly. Doing so skips the access check, the space
        /// stripping and the OnEdited notification that the matching properties perform.
        /// </summary>
        public string
            _calledIdRegularExpressions,
            _calledIdAllowedPrefixes,
            _callerIdRegularExpressions;
        /// <summary>
        /// Semicolon-separated lists of allowed digit counts, such as "10;11". The setters remove
        /// spaces, so a stored value never contains them.
        /// </summary>
        string
            _calledIdNumbersOfDigits,
            _callerIdNumbersOfDigits;
        bool _ignoreLeadingPlusCharacter;
        /// <summary>
        /// Ids of lists held by NumberListsManager. A null or empty id turns that filter off in
        /// PassStaticLists.
        /// </summary>
        string
            _passCallOnlyIfCldIsInThisListId,
            _dontPassCallIfCldIsInThisListId,
            _dontPassCallIfCldSuffixIsInThisListId,
            _passCallOnlyIfCliIsInThisListId,
            _passCallOnlyIfCliAndCldBothAreInThisListId,
            _dontPassCallIfCliIsInThisListId;

        /// <summary>
        /// A dynamic blacklist is active only while both its max attempts and its duration are
        /// non-null. Otherwise PassDynamicBlacklists drops its records by setting them to null.
        /// </summary>
        int? _calledIdDbl1MaxAttempts, _calledIdDbl1DurationM;
        DynamicBlacklistRecords _cld_dbl1Records;
        int? _calledIdDbl2MaxAttempts, _calledIdDbl2DurationM;
        DynamicBlacklistRecords _cld_dbl2Records;
        /// <summary>
        /// Id of a number list whose CLD matches are exempt from both CLD dynamic blacklists. It is
        /// consulted only when a count has reached its limit.
        /// </summary>
        string _calledIdDblExceptionsWhitelist;
        int? _callerIdDbl1MaxAttempts, _callerIdDbl1DurationM;
        DynamicBlacklistRecords _cli_dbl1Records;

        int? _callerIdDbl2MaxAttempts, _callerIdDbl2DurationM;
        DynamicBlacklistRecords _cli_dbl2Records;
        string _callerIdDblExceptionsWhitelist;

        /// <summary>
        /// Tells the owning terminators or originators collection that its item changed. Every
        /// configuration setter calls this after storing its new value.
        /// </summary>
        void OnEdited() {
            if(_terminator != null)
                MainViewModel.Instance.Terminators.OnTerminatorEdited(_terminator);
            if(_originator != null)
                MainViewModel.Instance.Originators.OnOriginatorEdited(_originator);
        }
        /// <summary>
        /// Names the owner in routing log messages, for example "terminator 'T1'". It throws if
        /// neither owner is set, which the constructors do not allow.
        /// </summary>
        string IdForRoutingLog {
            get {
                if(_terminator != null)
                    return "terminator '" + _terminator.TerminatorId + "'";
                if(_originator != null)
                    return "originator '" + _originator.OriginatorId + "'";
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Every setter below follows the same pattern: assert web write access, store the
        /// (possibly normalized) value, then call OnEdited.
        /// </summary>
        public string CalledIdRegularExpressions { get { return _calledIdRegularExpressions; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdRegularExpressions = value; OnEdited(); } }
        /// <summary>
        /// Null becomes "" and spaces are removed, so "10; 11" is stored as "10;11" and
        /// NumberOfDigitsIsOK can parse each entry.
        /// </summary>
        public string CalledIdNumbersOfDigits { get { return _calledIdNumbersOfDigits; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdNumbersOfDigits = (value ?? "").Replace(" ", ""); OnEdited(); } }
        /// <summary>
        /// Spaces are removed here too, because PassStaticLists matches each ';'-separated entry
        /// with a plain StartsWith and a space would never match.
        /// </summary>
        public string CalledIdAllowedPrefixes { get { return _calledIdAllowedPrefixes; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdAllowedPrefixes = (value ?? "").Replace(" ", ""); OnEdited(); } }
        public string CallerIdRegularExpressions { get { return _callerIdRegularExpressions; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdRegularExpressions = value; OnEdited(); } }
        public string CallerIdNumbersOfDigits { get { return _callerIdNumbersOfDigits; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdNumbersOfDigits = (value ?? "").Replace(" ", ""); OnEdited(); } }
        public bool IgnoreLeadingPlusCharacter { get { return _ignoreLeadingPlusCharacter; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _ignoreLeadingPlusCharacter = value; OnEdited(); } }
        public string PassCallOnlyIfCldIsInThisListId { get { return _passCallOnlyIfCldIsInThisListId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _passCallOnlyIfCldIsInThisListId = value; OnEdited(); } }
        public string DontPassCallIfCldIsInThisListId { get { return _dontPassCallIfCldIsInThisListId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _dontPassCallIfCldIsInThisListId = value; OnEdited(); } }
        public string DontPassCallIfCldSuffixIsInThisListId { get { return _dontPassCallIfCldSuffixIsInThisListId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _dontPassCallIfCldSuffixIsInThisListId = value; OnEdited(); } }
        public string PassCallOnlyIfCliIsInThisListId { get { return _passCallOnlyIfCliIsInThisListId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _passCallOnlyIfCliIsInThisListId = value; OnEdited(); } }
        public string PassCallOnlyIfCliAndCldBothAreInThisListId { get { return _passCallOnlyIfCliAndCldBothAreInThisListId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _passCallOnlyIfCliAndCldBothAreInThisListId = value; OnEdited(); } }
        public string DontPassCallIfCliIsInThisListId { get { return _dontPassCallIfCliIsInThisListId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _dontPassCallIfCliIsInThisListId = value; OnEdited(); } }

        /// <summary>
        /// Clamped through LimitDblMaxAttempts, so a stored non-null value is always between 1 and
        /// 100.
        /// </summary>
        public int? CalledIdDbl1MaxAttempts { get { return _calledIdDbl1MaxAttempts; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdDbl1MaxAttempts = LimitDblMaxAttempts(value); OnEdited(); } }
        /// <summary>
        /// Clamped through LimitDblDurationM to 1..3000 minutes. Null disables this blacklist
        /// together with a null max attempts.
        /// </summary>
        public int? CalledIdDbl1DurationM { get { return _calledIdDbl1DurationM; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdDbl1DurationM = LimitDblDurationM(value); OnEdited(); } }
        /// <summary>
        /// The reset runs on the processor queue, not on the calling thread. The next
        /// PassDynamicBlacklists call then starts again with an empty record set.
        /// </summary>
        public System.Windows.Input.ICommand CalledIdDbl1Clear { get { return new DelegateCommand(() => StaticObjects.Processor.Enqueue(() => _cld_dbl1Records = null, false)); } }
        /// <summary>
        /// Reports distinct numbers that have live records, not total attempts, because TotalCount
        /// is the dictionary's key count.
        /// </summary>
        public string CalledIdDbl1Count { get { return _cld_dbl1Records == null ? "0" : _cld_dbl1Records.TotalCount.ToString(); } }
        /// <summary>
        /// Text shown when no records exist yet or the blacklist is off; the caller-side variants
        /// show "[empty]" instead.
        /// </summary>
        public string CalledIdDbl1BlockStatus { get { return _cld_dbl1Records == null ? "[disabled]" : _cld_dbl1Records.BlockStatus; } }
        /// <summary>
        /// Returns an empty string when no records exist, rather than a CSV with only the header
        /// row.
        /// </summary>
        public string CalledIdDbl1AsCsv() { return _cld_dbl1Records == null ? "" : _cld_dbl1Records.AsCsv(); }

        public int? CalledIdDbl2MaxAttempts { get { return _calledIdDbl2MaxAttempts; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdDbl2MaxAttempts = LimitDblMaxAttempts(value); OnEdited(); } }
        public int? CalledIdDbl2DurationM { get { return _calledIdDbl2DurationM; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdDbl2DurationM = LimitDblDurationM(value); OnEdited(); } }
        public System.Windows.Input.ICommand CalledIdDbl2Clear { get { return new DelegateCommand(() => StaticObjects.Processor.Enqueue(() => _cld_dbl2Records = null, false)); } }
        public string CalledIdDbl2Count { get { return _cld_dbl2Records == null ? "0" : _cld_dbl2Records.TotalCount.ToString(); } }
        public string CalledIdDbl2BlockStatus { get { return _cld_dbl2Records == null ? "[disabled]" : _cld_dbl2Records.BlockStatus; } }
        public string CalledIdDbl2AsCsv() { return _cld_dbl2Records == null ? "" : _cld_dbl2Records.AsCsv(); }

        /// <summary>
        /// Setting this does not touch existing records; it only changes which numbers escape a
        /// block from now on.
        /// </summary>
        public string CalledIdDblExceptionsWhitelist { get { return _calledIdDblExceptionsWhitelist; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdDblExceptionsWhitelist = value; OnEdited(); } }

        public int? CallerIdDbl1MaxAttempts { get { return _callerIdDbl1MaxAttempts; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdDbl1MaxAttempts = LimitDblMaxAttempts(value); OnEdited(); } }
        public int? CallerIdDbl1DurationM { get { return _callerIdDbl1DurationM; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdDbl1DurationM = LimitDblDurationM(value); OnEdited(); } }
        public System.Windows.Input.ICommand CallerIdDbl1Clear { get { return new DelegateCommand(() => StaticObjects.Processor.Enqueue(() => _cli_dbl1Records = null, false)); } }
        public string CallerIdDbl1Count { get { return _cli_dbl1Records == null ? "0" : _cli_dbl1Records.TotalCount.ToString(); } }
        public string CallerIdDbl1BlockStatus { get { return _cli_dbl1Records == null ? "[empty]" : _cli_dbl1Records.BlockStatus; } }
        public string CallerIdDbl1AsCsv() { return _cli_dbl1Records == null ? "" : _cli_dbl1Records.AsCsv(); }

        public int? CallerIdDbl2MaxAttempts { get { return _callerIdDbl2MaxAttempts; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdDbl2MaxAttempts = LimitDblMaxAttempts(value); OnEdited(); } }
        public int? CallerIdDbl2DurationM { get { return _callerIdDbl2DurationM; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdDbl2DurationM = LimitDblDurationM(value); OnEdited(); } }
        public System.Windows.Input.ICommand CallerIdDbl2Clear { get { return new DelegateCommand(() => StaticObjects.Processor.Enqueue(() => _cli_dbl2Records = null, false)); } }
        public string CallerIdDbl2Count { get { return _cli_dbl2Records == null ? "0" : _cli_dbl2Records.TotalCount.ToString(); } }
        public string CallerIdDbl2BlockStatus { get { return _cli_dbl2Records == null ? "[empty]" : _cli_dbl2Records.BlockStatus; } }
        public string CallerIdDbl2AsCsv() { return _cli_dbl2Records == null ? "" : _cli_dbl2Records.AsCsv(); }

        public string CallerIdDblExceptionsWhitelist { get { return _callerIdDblExceptionsWhitelist; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdDblExceptionsWhitelist = value; OnEdited(); } }

        /// <summary>
        /// Maps a blacklist key to its live record set. The result is null when that blacklist is
        /// off or has not yet been used, and any other key throws CallXmlException.
        /// </summary>
        public DynamicBlacklistRecords GetDblRecords(string dblType) {
            switch(dblType) {
                case "cld_dbl1": return _cld_dbl1Records;
                case "cld_dbl2": return _cld_dbl2Records;
                case "cli_dbl1": return _cli_dbl1Records;
                case "cli_dbl2": return _cli_dbl2Records;
            }
            throw new CallXmlException("invalid dblType = " + dblType);
        }
        /// <summary>
        /// Null stays null and disables the blacklist; other values are clamped, so 0 becomes 1 and
        /// 250 becomes 100.
        /// </summary>
        static int? LimitDblMaxAttempts(int? i) {
            if(!i.HasValue) return null;
            if(i < 1) return 1;
            if(i > 100) return 100;
            return i;
        }
        /// <summary>
        /// Same clamping in minutes with an upper bound of 3000; for example, -5 becomes 1 and 5000
        /// becomes 3000.
        /// </summary>
        static int? LimitDblDurationM(int? i) {
            if(!i.HasValue) return null;
            if(i < 1) return 1;
            if(i > 3000) return 3000;
            return i;
        }

        /// <summary>
        /// Holds the attempts seen in one sliding window. The list keeps them oldest first for
        /// cheap expiry, and the dictionary keeps per-number counts for quick lookup. Each key's
        /// count equals how many list entries carry that number.
        /// </summary>
        public class DynamicBlacklistRecords {
            /// <summary>
            /// Exposes the live dictionary itself, so callers see later changes and must not modify
            /// it.
            /// </summary>
            public Dictionary<string, int> RecordCountsByValue { get { return _recordCountsByValue; } }
            /// <summary>
            /// Also serves as the lock object. Only list access is locked; the dictionary is
            /// updated without a lock.
            /// </summary>
            LinkedList<DynamicBlacklistRecord> _recordsOrderedByTime = new LinkedList<DynamicBlacklistRecord>();
            Dictionary<string, int> _recordCountsByValue = new Dictionary<string, int>();

            /// <summary>
            /// A number with no live records yields 0, which is below any clamped max attempts of
            /// at least 1.
            /// </summary>
            public int GetCount(string value) { int result; return _recordCountsByValue.TryGetValue(value, out result) ? result : 0; }
            public int TotalCount { get { return _recordCountsByValue.Count; } }
            /// <summary>
            /// Counts blocked entries among all live attempts; for example, 3 blocked of 8 gives
            /// "blocked: 3/8=37.5%".
            /// </summary>
            public string BlockStatus {
                get {
                    int totalCount, blockedCount;
                    lock(_recordsOrderedByTime) {
                        totalCount = _recordsOrderedByTime.Count;
                        blockedCount = _recordsOrderedByTime.Count(x => x.Blocked);
                    }
                    // An empty list would otherwise divide by zero.
                    if(totalCount == 0)
                        return "blocked: 0";
                    return string.Format("blocked: {0}/{1}={2:0.0}%", blockedCount, totalCount, (double)blockedCount / totalCount * 100.0);

                }
            }

            /// <summary>
            /// Appends at the tail. This keeps the list in time order only if currentTime never
            /// goes backwards, and ClearOldRecords relies on that order.
            /// </summary>
            public void Add(string value, DateTime currentTime, bool blocked) {
                DynamicBlacklistRecord record = new DynamicBlacklistRecord() { Time = currentTime, Value = value, Blocked = blocked };
                lock(_recordsOrderedByTime)
                    _recordsOrderedByTime.AddLast(record);
                int count;
                // Keeps the per-number count in step with the list: 1 on first sight, then
                // incremented.
                if(_recordCountsByValue.TryGetValue(value, out count)) {
                    _recordCountsByValue[value] = count + 1;
                } else {
                    _recordCountsByValue.Add(value, 1);
                }
            }
            /// <summary>
            /// Drops attempts older than the window from the head. With a window of 10 minutes at
            /// minute 11, minValidTime is minute 1, so a record at minute 0 goes and one at minute
            /// 1 stays.
            /// </summary>
            public void ClearOldRecords(DateTime currentTime, double maxTimeToDeleteOldRecordsM) {
                DateTime minValidTime = currentTime.AddMinutes(-maxTimeToDeleteOldRecordsM);
                // Stops at the first record still inside the window, which is enough because the
                // list is ordered by time.
                while(_recordsOrderedByTime.Count != 0 && _recordsOrderedByTime.First.Value.Time < minValidTime) {
                    DynamicBlacklistRecord record = _recordsOrderedByTime.First.Value;
                    lock(_recordsOrderedByTime)
                        _recordsOrderedByTime.RemoveFirst();
                    int count;
                    // Decrements the count and removes the key at zero, so TotalCount and GetCount
                    // reflect only numbers that still have records in the window.
                    _recordCountsByValue.TryGetValue(record.Value, out count);
                    --count;
                    if(count <= 0)
                        _recordCountsByValue.Remove(record.Value);
                    else
                        _recordCountsByValue[record.Value] = count;
                }
            }
            /// <summary>
            /// Builds one row per number with its attempt count from the live list, sorted by count
            /// descending and then by number. The delimiter comes from settings, with a default
            /// when the setting is empty.
            /// </summary>
            public string AsCsv() {
                StringBuilder sb = new StringBuilder();
                string csvDelimiter = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, CsvReader.DefaultCsvDelimiter);
                // The header row uses the same delimiter as the data rows.
                sb.AppendFormat("Number{0}Calls count\r\n", csvDelimiter);
                lock(_recordsOrderedByTime) {
                    foreach(var group in _recordsOrderedByTime.GroupBy(x => x.Value, x => x).Select(x => new { Key = x.Key, Count = x.Count() }).OrderByDescending(x => x.Count).ThenBy(x => x.Key))
                        sb.AppendFormat("{0}{1}{2}\r\n", group.Key, csvDelimiter, group.Count);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// One attempt: when it happened, the preprocessed number, and whether this attempt was
        /// itself blocked.
        /// </summary>
        public class DynamicBlacklistRecord {
            public DateTime Time;
            public string Value;
            public bool Blocked;
        }
        #endregion

        /// <summary>
        /// Counts digits while skipping every '+', wherever it appears; any other non-digit fails
        /// at once. It then passes if any ';' entry parses to that count, and unparsable entries
        /// are skipped. For example, "+4412345" has 7 digits and passes "7;10".
        /// </summary>
        static bool NumberOfDigitsIsOK(string number, string numbersOfDigitsStr) {
            int numberOfDigits = 0;
            foreach(char c in number)
                if(c != '+') {
                    if(c < '0' || c > '9')
                        return false;
                    ++numberOfDigits;
                }
            foreach(string numberOfDigitsStrEntry in numbersOfDigitsStr.Split(';')) {
                int numbersOfDigits;
                if(int.TryParse(numberOfDigitsStrEntry, out numbersOfDigits) && numbersOfDigits == numberOfDigits)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Strips one leading '+' only when the option is on, so "+4412345" becomes "4412345" and
        /// the later checks and blacklist keys see the same form.
        /// </summary>
        internal string PreprocessNumber(string number) { return _ignoreLeadingPlusCharacter && number.StartsWith("+") ? number.Substring(1) : number; }
        /// <summary>
        /// Runs CLD pattern, digit and prefix checks, then CLI pattern and digit checks, then list
        /// lookups: CLI blacklist, CLI whitelist, CLI+CLD whitelist, CLD prefix blacklist, CLD
        /// suffix blacklist, CLD whitelist. The first failure is logged and returns false; filters
        /// with empty settings are skipped.
        /// </summary>
        public bool PassStaticLists(string callerId, string calledId, SipCall callA, string tenantId) {
            callerId = PreprocessNumber(callerId);
            calledId = PreprocessNumber(calledId);

            //called ID filter
            if(!string.IsNullOrEmpty(_calledIdRegularExpressions) && !_calledIdRegularExpressions.Split(';').Any(x => Regex.IsMatch(calledId, x))) {
                // Reached when patterns are configured and none matches. Each ';' entry is used
                // with an unanchored Regex.IsMatch, so a pattern matches anywhere in the number
                // unless it carries ^ and $. An empty entry, for example from a trailing ';',
                // matches everything.
                callA.WriteErrorToRoutingBillingLog("{0} is not available for call: regular expressions mismatch: CLD = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, calledId, CalledIdRegularExpressions);
                return false;
            }
            // Uses the preprocessed number, so a stripped leading '+' is not part of the string
            // checked here, though NumberOfDigitsIsOK would ignore '+' anyway.
            if(!string.IsNullOrEmpty(_calledIdNumbersOfDigits) && !NumberOfDigitsIsOK(calledId, _calledIdNumbersOfDigits)) {
                callA.WriteErrorToRoutingBillingLog("{0} is not available for call: number of digits mismatch: CLD = '{1}', numbers = '{2}'", IdForRoutingLog, calledId, _calledIdNumbersOfDigits);
                return false;
            }
            // Passes when the number starts with any ';' entry. An empty entry from a trailing ';'
            // matches every number, because StartsWith("") is true.
            if(!string.IsNullOrEmpty(_calledIdAllowedPrefixes) && !_calledIdAllowedPrefixes.Split(';').Any(x => calledId.StartsWith(x))) {
                callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD '{1}' does not match allowed prefix(es) '{2}'", IdForRoutingLog, calledId, _calledIdAllowedPrefixes);
                return false;
            }

            //caller ID filter
            if(!string.IsNullOrEmpty(_callerIdRegularExpressions)) {
                // Unlike the CLD checks, the CLI checks also log a line when they pass, so the
                // routing log shows which CLI filters were applied.
                if(!_callerIdRegularExpressions.Split(';').Any(x => Regex.IsMatch(callerId, x))) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: regular expressions mismatch: CLI = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, callerId, _callerIdRegularExpressions);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLI regular expressions filter passed the call: CLI = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, callerId, _callerIdRegularExpressions);
            }
            if(!string.IsNullOrEmpty(_callerIdNumbersOfDigits)) {
                if(!NumberOfDigitsIsOK(callerId, _callerIdNumbersOfDigits)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: number of digits mismatch: CLI = '{1}', numbers = '{2}'", IdForRoutingLog, callerId, _callerIdNumbersOfDigits);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLI number of digits filter passed the call: CLI = '{1}', numbers = '{2}'", IdForRoutingLog, callerId, _callerIdNumbersOfDigits);
            }

            // Shared out variable for the prefix-based list lookups below; each call overwrites it
            // before it is logged.
            string matchedPrefix;
            if(!string.IsNullOrEmpty(_dontPassCallIfCliIsInThisListId)) {
                // A hit in this list rejects the call, and the matched prefix is logged to show
                // which list entry caught it.
                if(MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _dontPassCallIfCliIsInThisListId, callerId, true, out matchedPrefix)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' is in blacklist '{2}'. matched prefix '{3}'", IdForRoutingLog, callerId, _dontPassCallIfCliIsInThisListId, matchedPrefix);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLI blacklist filter passed the call: CLI = '{1}', blacklist '{2}'", IdForRoutingLog, callerId, _dontPassCallIfCliIsInThisListId);
            }
            // Runs after the CLI blacklist, so a number in both lists is rejected by the blacklist
            // first.
            if(!string.IsNullOrEmpty(_passCallOnlyIfCliIsInThisListId)) {
                if(!MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _passCallOnlyIfCliIsInThisListId, callerId, true, out matchedPrefix)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' is not in whitelist '{2}'", IdForRoutingLog, callerId, _passCallOnlyIfCliIsInThisListId);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLI whitelist filter passed the call: CLI = '{1}', whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, callerId, _passCallOnlyIfCliIsInThisListId, matchedPrefix);
            }
            // A single lookup that needs both numbers; it is checked after the CLI-only lists and
            // before any CLD list.
            if(!string.IsNullOrEmpty(_passCallOnlyIfCliAndCldBothAreInThisListId)) {
                if(!MainViewModel.Instance.NumberListsManager.CliAndCldExist(callA, tenantId, _passCallOnlyIfCliAndCldBothAreInThisListId, callerId, calledId)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' and CLD = '{2}' is not in whitelist '{3}'", IdForRoutingLog, callerId, calledId, _passCallOnlyIfCliAndCldBothAreInThisListId);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLI+CLD whitelist filter passed the call: CLI = '{1}', CLD = '{2}', whitelist '{3}'", IdForRoutingLog, callerId, calledId, _passCallOnlyIfCliAndCldBothAreInThisListId);
            }

            // Prefix-based CLD blacklist, checked before the suffix-based one and before the CLD
            // whitelist.
            if(!string.IsNullOrEmpty(_dontPassCallIfCldIsInThisListId)) {
                if(MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _dontPassCallIfCldIsInThisListId, calledId, true, out matchedPrefix)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is in blacklist '{2}'. matched prefix '{3}'", IdForRoutingLog, calledId, _dontPassCallIfCldIsInThisListId, matchedPrefix);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLD prefix-based blacklist filter passed the call: CLD = '{1}', blacklist '{2}'", IdForRoutingLog, calledId, _dontPassCallIfCldIsInThisListId);
            }

            // Matches on the end of the called number rather than its start; the matched suffix is
            // logged on rejection.
            if(!string.IsNullOrEmpty(_dontPassCallIfCldSuffixIsInThisListId)) {
                string matchedSuffix;
                if(MainViewModel.Instance.NumberListsManager.SuffixExists(callA, tenantId, _dontPassCallIfCldSuffixIsInThisListId, calledId, out matchedSuffix)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is in blacklist '{2}'. matched suffix '{3}'", IdForRoutingLog, calledId, _dontPassCallIfCldSuffixIsInThisListId, matchedSuffix);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLD suffix-based blacklist filter passed the call: CLD = '{1}', blacklist '{2}'", IdForRoutingLog, calledId, _dontPassCallIfCldSuffixIsInThisListId);
            }

            // Last static check; a call reaching the end of this method has passed every
            // configured filter.
            if(!string.IsNullOrEmpty(_passCallOnlyIfCldIsInThisListId)) {
                if(!MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _passCallOnlyIfCldIsInThisListId, calledId, true, out matchedPrefix)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is not in whitelist '{2}'", IdForRoutingLog, calledId, _passCallOnlyIfCldIsInThisListId);
                    return false;
                } else
                    callA.WriteToRoutingBillingLog("{0} CLD whitelist filter passed the call: CLD = '{1}', whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, calledId, _passCallOnlyIfCldIsInThisListId, matchedPrefix);
            }

            return true;
        }

        /// <summary>
        /// True only when an exceptions list is configured and the CLI is found in it. A hit is
        /// logged as the reason the call stays available.
        /// </summary>
        bool IsCliInDblExceptionsWhitelist(string callerId, SipCall callA, string tenantId) {
            string matchedPrefix;
            if(!string.IsNullOrEmpty(_callerIdDblExceptionsWhitelist) && MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _callerIdDblExceptionsWhitelist, callerId, true, out matchedPrefix)) {
                callA.WriteToRoutingBillingLog("{0} is available for call: CLI = '{1}' is in whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, callerId, _callerIdDblExceptionsWhitelist, matchedPrefix);
                return true;
            }
            return false;
        }
        /// <summary>
        /// CLD counterpart of the check above, using the called-number exceptions list.
        /// </summary>
        bool IsCldInDblExceptionsWhitelist(string calledId, SipCall callA, string tenantId) {
            string matchedPrefix;
            if(!string.IsNullOrEmpty(_calledIdDblExceptionsWhitelist) && MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _calledIdDblExceptionsWhitelist, calledId, true, out matchedPrefix)) {
                callA.WriteToRoutingBillingLog("{0} is available for call: CLD = '{1}' is in whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, calledId, _calledIdDblExceptionsWhitelist, matchedPrefix);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Takes calledId first, in the reverse order of PassStaticLists. Four blacklists run in
        /// order: CLD 1, CLD 2, CLI 1, CLI 2. Each expires old records, counts this number's
        /// attempts in the window, blocks at count &gt;= max unless whitelisted, and records the
        /// attempt either way. With max 3 and window 10, calls at minutes 0, 1 and 2 pass, and
        /// minute 3 is blocked. At minute 11 the minute-0 record has expired, but 1, 2 and 3
        /// remain, so the call is still blocked.
        /// </summary>
        public bool PassDynamicBlacklists(string calledId, string callerId, SipCall callA, string tenantId) {
            callerId = PreprocessNumber(callerId);
            calledId = PreprocessNumber(calledId);

            // called ID dynamic blacklists
            if(_calledIdDbl1MaxAttempts != null && _calledIdDbl1DurationM != null) {
                // Records are created on first use; when the limits are unset, the else branch
                // discards them so stale counts never carry over into a later re-enable.
                if(_cld_dbl1Records == null)
                    _cld_dbl1Records = new DynamicBlacklistRecords();
                // Time comes from the call's switch context rather than the system clock; the same
                // value drives both expiry and the new record.
                DateTime currentTime = callA.SSK.DateTimeNow;
                _cld_dbl1Records.ClearOldRecords(currentTime, _calledIdDbl1DurationM.Value);
                int calledIdDblCount1 = _cld_dbl1Records.GetCount(calledId);
                bool isBlocked = false;
                // The whitelist lookup runs only after the limit is reached, so whitelisted
                // numbers still accumulate records.
                if(calledIdDblCount1 >= _calledIdDbl1MaxAttempts.Value && !IsCldInDblExceptionsWhitelist(calledId, callA, tenantId)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is in dynamic blacklist #1: {2} attempt(s) in previous {3} minutes", IdForRoutingLog, calledId, calledIdDblCount1, _calledIdDbl1DurationM);
                    isBlocked = true;
                }
                // Added before returning, so blocked attempts also count. Repeated retries
                // therefore keep a number blocked until its attempts in the window fall below the
                // limit.
                _cld_dbl1Records.Add(calledId, currentTime, isBlocked);
                if(isBlocked)
                    return false;
            } else
                _cld_dbl1Records = null;
            // Not reached when list 1 blocked the call, so a blocked attempt is recorded only in
            // the list that blocked it.
            if(_calledIdDbl2MaxAttempts != null && _calledIdDbl2DurationM != null) {
                if(_cld_dbl2Records == null)
                    _cld_dbl2Records = new DynamicBlacklistRecords();
                DateTime currentTime = callA.SSK.DateTimeNow;
                _cld_dbl2Records.ClearOldRecords(currentTime, _calledIdDbl2DurationM.Value);
                int calledIdDblCount2 = _cld_dbl2Records.GetCount(calledId);
                bool isBlocked = false;
                if(calledIdDblCount2 >= _calledIdDbl2MaxAttempts.Value && !IsCldInDblExceptionsWhitelist(calledId, callA, tenantId)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is in dynamic blacklist #2: {2} attempt(s) in previous {3} minutes", IdForRoutingLog, calledId, calledIdDblCount2, _calledIdDbl2DurationM);
                    isBlocked = true;
                }
                _cld_dbl2Records.Add(calledId, currentTime, isBlocked);
                if(isBlocked)
                    return false;
            } else
                _cld_dbl2Records = null;
            // caller ID dynamic blacklists
            if(_callerIdDbl1MaxAttempts != null && _callerIdDbl1DurationM != null) {
                // CLI lists run only when both CLD lists passed or are off; they use the CLI
                // exceptions list for exemptions.
                if(_cli_dbl1Records == null)
                    _cli_dbl1Records = new DynamicBlacklistRecords();
                DateTime currentTime = callA.SSK.DateTimeNow;
                _cli_dbl1Records.ClearOldRecords(currentTime, _callerIdDbl1DurationM.Value);
                int callerIdDblCount1 = _cli_dbl1Records.GetCount(callerId);
                bool isBlocked = false;
                if(callerIdDblCount1 >= _callerIdDbl1MaxAttempts.Value && !IsCliInDblExceptionsWhitelist(callerId, callA, tenantId)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' is in dynamic blacklist #1: {2} attempt(s) in previous {3} minutes", IdForRoutingLog, callerId, callerIdDblCount1, _callerIdDbl1DurationM);
                    isBlocked = true;
                }
                _cli_dbl1Records.Add(callerId, currentTime, isBlocked);
                if(isBlocked)
                    return false;
            } else
                _cli_dbl1Records = null;
            // Last dynamic check; returning true here means this attempt has been recorded in
            // every active blacklist.
            if(_callerIdDbl2MaxAttempts != null && _callerIdDbl2DurationM != null) {
                if(_cli_dbl2Records == null)
                    _cli_dbl2Records = new DynamicBlacklistRecords();
                DateTime currentTime = callA.SSK.DateTimeNow;
                _cli_dbl2Records.ClearOldRecords(currentTime, _callerIdDbl2DurationM.Value);
                int callerIdDblCount2 = _cli_dbl2Records.GetCount(callerId);
                bool isBlocked = false;
                if(callerIdDblCount2 >= _callerIdDbl2MaxAttempts.Value && !IsCliInDblExceptionsWhitelist(callerId, callA, tenantId)) {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' is in dynamic blacklist #2: {2} attempt(s) in previous {3} minutes", IdForRoutingLog, callerId, callerIdDblCount2, _callerIdDbl2DurationM);
                    isBlocked = true;
                }
                _cli_dbl2Records.Add(callerId, currentTime, isBlocked);
                if(isBlocked)
                    return false;
            } else
                _cli_dbl2Records = null;
            return true;
        }

        #region to/from XML
        /// <summary>
        /// Writes configuration only, not attempt records. Null strings are written as "", and
        /// nullable numbers go through ToXAttribute.
        /// </summary>
        public void ToXml(XElement e) {
            e.Add(new XAttribute("calledIdRegularExpressions", _calledIdRegularExpressions ?? ""));
            e.Add(new XAttribute("callerIdRegularExpressions", _callerIdRegularExpressions ?? ""));

            e.Add(new XAttribute("calledIdAllowedPrefixes", _calledIdAllowedPrefixes ?? ""));

            e.Add(new XAttribute("calledIdNumbersOfDigits", _calledIdNumbersOfDigits ?? ""));
            e.Add(new XAttribute("callerIdNumbersOfDigits", _callerIdNumbersOfDigits ?? ""));
            e.Add(_ignoreLeadingPlusCharacter.ToXAttribute("ignoreLeadingPlusCharacter"));

            e.Add(_calledIdDbl1MaxAttempts.ToXAttribute("calledIdDbl1MaxAttempts"));
            e.Add(_calledIdDbl1DurationM.ToXAttribute("calledIdDbl1DurationM"));
            e.Add(_calledIdDbl2MaxAttempts.ToXAttribute("calledIdDbl2MaxAttempts"));
            e.Add(_calledIdDbl2DurationM.ToXAttribute("calledIdDbl2DurationM"));
            e.Add(_callerIdDbl1MaxAttempts.ToXAttribute("callerIdDbl1MaxAttempts"));
            e.Add(_callerIdDbl1DurationM.ToXAttribute("callerIdDbl1DurationM"));
            e.Add(_callerIdDbl2MaxAttempts.ToXAttribute("callerIdDbl2MaxAttempts"));
            e.Add(_callerIdDbl2DurationM.ToXAttribute("callerIdDbl2DurationM"));
            e.Add(new XAttribute("callerIdDblExceptionsWhitelist", _callerIdDblExceptionsWhitelist ?? ""));
            e.Add(new XAttribute("calledIdDblExceptionsWhitelist", _calledIdDblExceptionsWhitelist ?? ""));

            e.Add(new XAttribute("passCallOnlyIfCldIsInThisListId", _passCallOnlyIfCldIsInThisListId ?? ""));
            e.Add(new XAttribute("dontPassCallIfCldIsInThisListId", _dontPassCallIfCldIsInThisListId ?? ""));
            e.Add(new XAttribute("dontPassCallIfCldSuffixIsInThisListId", _dontPassCallIfCldSuffixIsInThisListId ?? ""));
            e.Add(new XAttribute("passCallOnlyIfCliIsInThisListId", _passCallOnlyIfCliIsInThisListId ?? ""));
            e.Add(new XAttribute("passCallOnlyIfCliAndCldBothAreInThisListId", _passCallOnlyIfCliAndCldBothAreInThisListId ?? ""));
            e.Add(new XAttribute("dontPassCallIfCliIsInThisListId", _dontPassCallIfCliIsInThisListId ?? ""));
        }
        /// <summary>
        /// Reads straight into fields. This skips the setters' clamping, space stripping, access
        /// check and OnEdited, and leaves any existing attempt records in place. Missing attributes
        /// leave the pattern and prefix fields null, and the other string fields become "".
        /// </summary>
        public void FromXml(XElement e) {
            _calledIdRegularExpressions = (string)e.Attribute("calledIdRegularExpressions");
            _callerIdRegularExpressions = (string)e.Attribute("callerIdRegularExpressions");

            _calledIdAllowedPrefixes = (string)e.Attribute("calledIdAllowedPrefixes");

            _calledIdNumbersOfDigits = (string)e.Attribute("calledIdNumbersOfDigits") ?? "";
            _callerIdNumbersOfDigits = (string)e.Attribute("callerIdNumbersOfDigits") ?? "";
            _ignoreLeadingPlusCharacter = e.Attribute("ignoreLeadingPlusCharacter").ToBooleanDefaultTrue();

            _passCallOnlyIfCldIsInThisListId = (string)e.Attribute("passCallOnlyIfCldIsInThisListId") ?? "";
            _dontPassCallIfCldIsInThisListId = (string)e.Attribute("dontPassCallIfCldIsInThisListId") ?? "";
            _dontPassCallIfCldSuffixIsInThisListId = (string)e.Attribute("dontPassCallIfCldSuffixIsInThisListId") ?? "";
            _passCallOnlyIfCliIsInThisListId = (string)e.Attribute("passCallOnlyIfCliIsInThisListId") ?? "";
            _passCallOnlyIfCliAndCldBothAreInThisListId = (string)e.Attribute("passCallOnlyIfCliAndCldBothAreInThisListId") ?? "";
            _dontPassCallIfCliIsInThisListId = (string)e.Attribute("dontPassCallIfCliIsInThisListId") ?? "";

            _calledIdDbl1MaxAttempts = e.Attribute("calledIdDbl1MaxAttempts").ToInt32Nullable();
            _calledIdDbl1DurationM = e.Attribute("calledIdDbl1DurationM").ToInt32Nullable();
            _calledIdDbl2MaxAttempts = e.Attribute("calledIdDbl2MaxAttempts").ToInt32Nullable();
            _calledIdDbl2DurationM = e.Attribute("calledIdDbl2DurationM").ToInt32Nullable();
            _callerIdDbl1MaxAttempts = e.Attribute("callerIdDbl1MaxAttempts").ToInt32Nullable();
            _callerIdDbl1DurationM = e.Attribute("callerIdDbl1DurationM").ToInt32Nullable();
            _callerIdDbl2MaxAttempts = e.Attribute("callerIdDbl2MaxAttempts").ToInt32Nullable();
            _callerIdDbl2DurationM = e.Attribute("callerIdDbl2DurationM").ToInt32Nullable();
            _callerIdDblExceptionsWhitelist = (string)e.Attribute("callerIdDblExceptionsWhitelist") ?? "";
            _calledIdDblExceptionsWhitelist = (string)e.Attribute("calledIdDblExceptionsWhitelist") ?? "";
        }
        #endregion
    }
}
