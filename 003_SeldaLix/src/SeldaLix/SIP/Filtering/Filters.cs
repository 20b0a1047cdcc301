/*
 * Decides whether a call may be routed through one originator or terminator, and holds the
 * settings that decision uses. PassCall strips an optional leading '+' from both numbers, then
 * runs the static checks in PassStaticLists: regular expressions, digit counts, prefixes, and
 * number lists looked up through MainViewModel.Instance.NumberListsManager. Only if all of those
 * pass does it consult the four DynamicBlacklist instances in PassDynamicBlacklists, two keyed on
 * the called number (CLD) and two on the caller number (CLI). Each property setter asserts web API
 * write access before storing a value and then reports the owner as edited. Settings persist
 * through ToXml/FromXml, while the blacklists' runtime records persist separately through
 * SaveState/LoadState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using System.Text.RegularExpressions;

namespace SeldaLix.SIP.Filtering
{
    /// <summary>
    /// An instance can be built with an originator, a terminator or both. Each non-null owner is
    /// notified when a setting changes, and at least one must be non-null before any routing log
    /// message can be written.
    /// </summary>
    public class Filters
    {
        /// <summary>
        /// Only null-checked here, never created: OnEdited and IdForRoutingLog pick whichever owner
        /// is set.
        /// </summary>
        private readonly TerminatorViewModel  _terminator;
        private readonly OriginatorViewModel  _originator;

        /// <summary>
        /// Each of these filter settings disables its check in PassStaticLists when null or empty.
        /// The three public fields can be assigned directly, and a direct assignment skips both the
        /// write-access assertion and OnEdited.
        /// </summary>
        public string _calledIdRegularExpressions;
        public string _callerIdRegularExpressions;
        /// <summary>
        /// Semicolon-separated digit counts, for example "10;11", read by NumberOfDigitsIsOK.
        /// </summary>
        string _calledIdNumbersOfDigits;
        public string _calledIdAllowedPrefixes;
        string _callerIdNumbersOfDigits;
        /// <summary>
        /// When true, PreprocessNumber removes one leading '+' before any filter sees the number.
        /// </summary>
        bool _ignoreLeadingPlusCharacter;
        /// <summary>
        /// These six fields hold number-list ids that NumberListsManager resolves per tenant when a
        /// call is checked.
        /// </summary>
        string _passCallOnlyIfCldIsInThisListId;
        string _dontPassCallIfCldIsInThisListId;
        string _dontPassCallIfCldSuffixIsInThisListId;
        string _passCallOnlyIfCliIsInThisListId;
        string _passCallOnlyIfCliAndCldBothAreInThisListId;
        string _dontPassCallIfCliIsInThisListId;
        /// <summary>
        /// Copied into all four dynamic blacklists whenever it is set here or loaded from XML, so
        /// the lists share a single value.
        /// </summary>
        int? _dblGoodCallDurationThresholdS;

        /// <summary>
        /// The constructor reads the const ids declared further down, which C# allows for
        /// constants. The CLD lists receive "CLD","CLI" and the CLI lists the reverse, the same
        /// key-then-paired order that PassDynamicBlacklists uses when it passes numbers to
        /// OnProcessedCall.
        /// </summary>
        public Filters(OriginatorViewModel originator, TerminatorViewModel terminator)
        {
            _originator  = originator;
            _terminator  = terminator;
            _cld_dbl1Records  = new DynamicBlacklist(_originator, _terminator, dynamicblacklistid_cld1, "CLD", "CLI");
            _cld_dbl2Records  = new DynamicBlacklist(_originator, _terminator, dynamicblacklistid_cld2, "CLD", "CLI");
            _cli_dbl1Records  = new DynamicBlacklist(_originator, _terminator, dynamicblacklistid_cli1, "CLI", "CLD");
            _cli_dbl2Records  = new DynamicBlacklist(_originator, _terminator, dynamicblacklistid_cli2, "CLI", "CLD");
        }

        /// <summary>
        /// Yields the four lists in a fixed order: CLD 1, CLD 2, CLI 1, CLI 2.
        /// </summary>
        public IEnumerable<DynamicBlacklist> DynamicBlacklistRecords
        {
            get
            {
                yield return _cld_dbl1Records;
                yield return _cld_dbl2Records;
                yield return _cli_dbl1Records;
                yield return _cli_dbl2Records;
            }
        }

        /// <summary>
        /// These four getters expose the WebuiTableGlobalId of each list.
        /// </summary>
        public string CldDbl1Id { get { return _cld_dbl1Records.WebuiTableGlobalId; } }
        public string CldDbl2Id { get { return _cld_dbl2Records.WebuiTableGlobalId; } }

        public string CliDbl1Id { get { return _cli_dbl1Records.WebuiTableGlobalId; } }
        public string CliDbl2Id { get { return _cli_dbl2Records.WebuiTableGlobalId; } }

        /// <summary>
        /// Both owners are notified when both are set. The notification is made after the new value
        /// is stored, so listeners see the updated setting.
        /// </summary>
        private void OnEdited()
        {
            if (_terminator != null)
                MainViewModel.Instance.Terminators.OnTerminatorEdited(_terminator);
            if (_originator != null)
                MainViewModel.Instance.Originators.OnOriginatorEdited(_originator);
        }

        /// <summary>
        /// The terminator wins when both owners are set. With neither set, this throws
        /// InvalidOperationException, so any filter that writes to the routing log fails with that
        /// exception.
        /// </summary>
        private string IdForRoutingLog
        {
            get 
            {
                if (_terminator != null) return string.Format("terminator '{0}'", _terminator.TerminatorId);
                else if (_originator != null) return string.Format("originator '{0}'", _originator.OriginatorId);
                else throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The regular-expression setters store the value as given: spaces are not removed, because
        /// they are part of a pattern, and null is not replaced by "".
        /// </summary>
        public string CalledIdRegularExpressions
        {
            get { return _calledIdRegularExpressions; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _calledIdRegularExpressions = value; 
                OnEdited();
            }
        }

        /// <summary>
        /// The digit-count and prefix setters turn null into "" and remove every space, so "10; 11"
        /// is stored as "10;11" and split cleanly later.
        /// </summary>
        public string CalledIdNumbersOfDigits
        {
            get { return _calledIdNumbersOfDigits; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _calledIdNumbersOfDigits = (value ?? "").Replace(" ", ""); 
                OnEdited();
            }
        }

        public string CalledIdAllowedPrefixes
        {
            get { return _calledIdAllowedPrefixes; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _calledIdAllowedPrefixes = (value ?? "").Replace(" ", ""); 
                OnEdited();
            }
        }

        public string CallerIdRegularExpressions
        {
            get { return _callerIdRegularExpressions; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callerIdRegularExpressions = value; 
                OnEdited();
            }
        }

        public string CallerIdNumbersOfDigits
        {
            get { return _callerIdNumbersOfDigits; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callerIdNumbersOfDigits = (value ?? "").Replace(" ", ""); 
                OnEdited();
            }
        }

        /// <summary>
        /// Flipping this setting changes how both numbers are compared from the next PassCall
        /// onward. No stored blacklist records are touched.
        /// </summary>
        public bool IgnoreLeadingPlusCharacter
        {
            get { return _ignoreLeadingPlusCharacter; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _ignoreLeadingPlusCharacter = value; 
                OnEdited();
            }
        }

        public string PassCallOnlyIfCldIsInThisListId
        {
            get { return _passCallOnlyIfCldIsInThisListId; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _passCallOnlyIfCldIsInThisListId = value; 
                OnEdited();
            }
        }

        public string DontPassCallIfCldIsInThisListId
        {
            get { return _dontPassCallIfCldIsInThisListId; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _dontPassCallIfCldIsInThisListId = value; 
                OnEdited();
            }
        }

        public string DontPassCallIfCldSuffixIsInThisListId
        {
            get { return _dontPassCallIfCldSuffixIsInThisListId; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _dontPassCallIfCldSuffixIsInThisListId = value; 
                OnEdited();
            }
        }

        public string PassCallOnlyIfCliIsInThisListId
        {
            get { return _passCallOnlyIfCliIsInThisListId; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _passCallOnlyIfCliIsInThisListId = value; 
                OnEdited();
            }
        }

        public string PassCallOnlyIfCliAndCldBothAreInThisListId
        {
            get { return _passCallOnlyIfCliAndCldBothAreInThisListId; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _passCallOnlyIfCliAndCldBothAreInThisListId = value; 
                OnEdited();
            }
        }

        public string DontPassCallIfCliIsInThisListId
        {
            get { return _dontPassCallIfCliIsInThisListId; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _dontPassCallIfCliIsInThisListId = value; 
                OnEdited();
            }
        }

        /// <summary>
        /// The new threshold is pushed to each list before OnEdited runs, so the lists already hold
        /// the new value when the owner is reported as edited.
        /// </summary>
        public int? DblGoodCallDurationThresholdS
        {
            get { return _dblGoodCallDurationThresholdS; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _dblGoodCallDurationThresholdS = value; 
                _cld_dbl1Records.GoodCallDurationThresholdS = value;
                _cld_dbl2Records.GoodCallDurationThresholdS = value;
                _cli_dbl1Records.GoodCallDurationThresholdS = value;
                _cli_dbl2Records.GoodCallDurationThresholdS = value;
                OnEdited();
            }
        }

        /// <summary>
        /// MaxAttempts is clamped to 1..100 by LimitDblMaxAttempts. For example, 0 is stored as 1
        /// and 250 as 100, while null passes through unchanged.
        /// </summary>
        public int? CalledIdDbl1MaxAttempts
        {
            get { return _cld_dbl1Records.MaxAttempts; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cld_dbl1Records.MaxAttempts  = LimitDblMaxAttempts(value); 
                OnEdited();
            }
        }

        /// <summary>
        /// The UI reads and writes DurationM_int32, but ToXml/FromXml use DurationM. Values are
        /// clamped to 1..3000 by LimitDblDurationM.
        /// </summary>
        public int? CalledIdDbl1DurationM
        {
            get { return _cld_dbl1Records.DurationM_int32; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cld_dbl1Records.DurationM_int32 = LimitDblDurationM(value); 
                OnEdited();
            }
        }

        /// <summary>
        /// The distinct-paired-values count is clamped to 1..100 by LimitDblMaxDNumbers.
        /// </summary>
        public int? CalledIdDbl1MaxDNumbers
        {
            get { return _cld_dbl1Records.MaxDistinctPairedValuesCount; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cld_dbl1Records.MaxDistinctPairedValuesCount = LimitDblMaxDNumbers(value); 
                OnEdited();
            }
        }

        /// <summary>
        /// Each get returns a new command. Running it asserts write access on the calling thread,
        /// but the Clear itself is queued on StaticObjects.Processor, so the records are still
        /// present right after the command returns.
        /// </summary>
        public ICommand CalledIdDbl1Clear
        {
            get 
            {
                return new DelegateCommand(
                delegate
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    StaticObjects.Processor.Enqueue(() => { _cld_dbl1Records.Clear(); }, 
                        false);
                });
            }
        }

        /// <summary>
        /// GroupsCount is converted to a string here for display.
        /// </summary>
        public string CalledIdDbl1GroupsCount { get { return _cld_dbl1Records.GroupsCount.ToString(); } }
        public string CalledIdDbl1BlockStatus { get { return _cld_dbl1Records.BlockStatus; } }
        public string CalledIdDbl1AsCsv() { return _cld_dbl1Records.AsCsv(); }

        /// <summary>
        /// Same clamping and notification as the CLD 1 properties, applied to the second CLD list.
        /// </summary>
        public int? CalledIdDbl2MaxAttempts
        {
            get { return _cld_dbl2Records.MaxAttempts; }
            set { 
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cld_dbl2Records.MaxAttempts  = LimitDblMaxAttempts(value); 
                OnEdited();
            }
        }

        public int? CalledIdDbl2DurationM
        {
            get { return _cld_dbl2Records.DurationM_int32; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cld_dbl2Records.DurationM_int32 = LimitDblDurationM(value); 
                OnEdited();
            }
        }

        public int? CalledIdDbl2MaxDNumbers
        {
            get { return _cld_dbl2Records.MaxDistinctPairedValuesCount; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cld_dbl2Records.MaxDistinctPairedValuesCount = LimitDblMaxDNumbers(value); 
                OnEdited();
            }
        }

        /// <summary>
        /// Queues Clear for the second CLD list on the processor, as the CLD 1 command does.
        /// </summary>
        public ICommand CalledIdDbl2Clear
        {
            get 
            {
                return new DelegateCommand(
                delegate
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    StaticObjects.Processor.Enqueue(() => { _cld_dbl2Records.Clear(); }, 
                        false);
                });
            }
        }

        public string CalledIdDbl2GroupsCount { get { return _cld_dbl2Records.GroupsCount.ToString(); } }
        public string CalledIdDbl2BlockStatus { get { return _cld_dbl2Records.BlockStatus; } }
        public string CalledIdDbl2AsCsv() { return _cld_dbl2Records.AsCsv(); }

        /// <summary>
        /// This list id exempts a called number from a dynamic-blacklist block, but only for the
        /// two CLD lists. It does not stop the call from being recorded.
        /// </summary>
        string _calledIdDblExceptionsWhitelist;
        public string CalledIdDblExceptionsWhitelist
        {
            get { return _calledIdDblExceptionsWhitelist; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _calledIdDblExceptionsWhitelist = value; 
                OnEdited();
            }
        }

        /// <summary>
        /// These CLI 1 properties work like the CLD ones, but act on the list keyed by caller
        /// number.
        /// </summary>
        public int? CallerIdDbl1MaxAttempts
        {
            get { return _cli_dbl1Records.MaxAttempts; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cli_dbl1Records.MaxAttempts = LimitDblMaxAttempts(value); 
                OnEdited();
            }
        }

        public int? CallerIdDbl1DurationM
        {
            get { return _cli_dbl1Records.DurationM_int32; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cli_dbl1Records.DurationM_int32 = LimitDblDurationM(value); 
                OnEdited();
            }
        }

        public int? CallerIdDbl1MaxDNumbers
        {
            get { return _cli_dbl1Records.MaxDistinctPairedValuesCount; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cli_dbl1Records.MaxDistinctPairedValuesCount = LimitDblMaxDNumbers(value); 
                OnEdited();
            }
        }

        /// <summary>
        /// Queues Clear for the first CLI list on the processor.
        /// </summary>
        public ICommand CallerIdDbl1Clear
        {
            get 
            {
                return new DelegateCommand(
                delegate
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    StaticObjects.Processor.Enqueue(() => { _cli_dbl1Records.Clear(); }, 
                        false);
                });
            }
        }

        public string CallerIdDbl1GroupsCount { get { return _cli_dbl1Records.GroupsCount.ToString(); } }
        public string CallerIdDbl1BlockStatus { get { return _cli_dbl1Records.BlockStatus; } }
        public string CallerIdDbl1AsCsv() { return _cli_dbl1Records.AsCsv(); } 

        /// <summary>
        /// The CLI 2 properties clamp their values the same way as the other lists.
        /// </summary>
        public int? CallerIdDbl2MaxAttempts
        {
            get { return _cli_dbl2Records.MaxAttempts; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cli_dbl2Records.MaxAttempts  = LimitDblMaxAttempts(value); 
                OnEdited();
            }
        }

        public int? CallerIdDbl2DurationM
        {
            get { return _cli_dbl2Records.DurationM_int32; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cli_dbl2Records.DurationM_int32 = LimitDblDurationM(value); 
                OnEdited();
            }
        }

        public int? CallerIdDbl2MaxDNumbers
        {
            get { return _cli_dbl2Records.MaxDistinctPairedValuesCount; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _cli_dbl2Records.MaxDistinctPairedValuesCount = LimitDblMaxDNumbers(value); 
                OnEdited();
            }
        }

        /// <summary>
        /// Queues Clear for the second CLI list on the processor.
        /// </summary>
        public ICommand CallerIdDbl2Clear
        {
            get 
            {
                return new DelegateCommand(
                delegate
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    StaticObjects.Processor.Enqueue(() => { _cli_dbl2Records.Clear(); }, 
                        false);
                });
            }
        }

        public string CallerIdDbl2GroupsCount { get { return _cli_dbl2Records.GroupsCount.ToString(); } }
        public string CallerIdDbl2BlockStatus { get { return _cli_dbl2Records.BlockStatus; } }
        public string CallerIdDbl2AsCsv() { return _cli_dbl2Records.AsCsv(); }

        /// <summary>
        /// This list id exempts a caller number from a block by either CLI list.
        /// </summary>
        string _callerIdDblExceptionsWhitelist;
        public string CallerIdDblExceptionsWhitelist
        {
            get { return _callerIdDblExceptionsWhitelist; }
            set 
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callerIdDblExceptionsWhitelist = value; 
                OnEdited();
            }
        }

        /// <summary>
        /// These ids are given to the DynamicBlacklist constructors and matched again in
        /// GetDblRecords, so renaming one changes both the list's id and the key that selects it.
        /// </summary>
        const string dynamicblacklistid_cld1 = "cld_dbl1";
        const string dynamicblacklistid_cld2 = "cld_dbl2";
        const string dynamicblacklistid_cli1 = "cli_dbl1";
        const string dynamicblacklistid_cli2 = "cli_dbl2";

        /// <summary>
        /// Maps one of the four ids to its list. Any other string, including null, throws
        /// CallXmlException.
        /// </summary>
        public DynamicBlacklist GetDblRecords(string dblType)
        {
            switch (dblType)
            {
                case dynamicblacklistid_cld1: return _cld_dbl1Records;
                case dynamicblacklistid_cld2: return _cld_dbl2Records;
                case dynamicblacklistid_cli1: return _cli_dbl1Records;
                case dynamicblacklistid_cli2: return _cli_dbl2Records;
                default: throw new CallXmlException("invalid dblType = " + dblType);
            }
        }

        /// <summary>
        /// Null means the setting is unset and is kept as null. Other values are clamped into
        /// 1..100.
        /// </summary>
        static int? LimitDblMaxAttempts(int? i)
        {
            if (!i.HasValue) return null;
            if (i < 1) return 1;
            if (i > 100) return 100;
            return i;
        }

        static int? LimitDblMaxDNumbers(int? i)
        {
            if (!i.HasValue) return null;
            if (i < 1) return 1;
            if (i > 100) return 100;
            return i;
        }

        /// <summary>
        /// Clamps to 1..3000, so 5000 becomes 3000 and -5 becomes 1. Null is kept.
        /// </summary>
        static int? LimitDblDurationM(int? i)
        {
            if (!i.HasValue) return null;
            if (i < 1) return 1;
            if (i > 3000) return 3000;
            return i;
        }

        /// <summary>
        /// These four lists are created once in the constructor and live as long as this object.
        /// All per-call and persisted blacklist state sits inside them.
        /// </summary>
        private readonly DynamicBlacklist _cld_dbl1Records;
        private readonly DynamicBlacklist _cld_dbl2Records;
        private readonly DynamicBlacklist _cli_dbl1Records;
        private readonly DynamicBlacklist _cli_dbl2Records;

        /// <summary>
        /// Counts only the digits 0-9 and skips a '+' wherever it appears. Any other character,
        /// such as '-' or a space, fails at once. The count is then compared with each
        /// ';'-separated entry, and unparsable entries are ignored. Example: "+49301234567" has 11
        /// digits, so "10;11" passes and "12" fails. An empty number has length 0 and passes only
        /// if the list contains "0".
        /// </summary>
        private static bool NumberOfDigitsIsOK(string number, string numbersOfDigitsStr)
        {
            int len = 0;
            foreach (char e in number)
            {
                if (e == '+') continue;
                if (e < '0' || e > '9') return false;
                len++;
            }

            foreach (string str in numbersOfDigitsStr.Split(';'))
            {
                int l;
                if (!int.TryParse(str, out l)) continue;
                if (l != len) continue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes exactly one leading '+', so "++1" becomes "+1". The number must not be null,
        /// because StartsWith is called on it.
        /// </summary>
        internal string PreprocessNumber(string number)
        {
            if (_ignoreLeadingPlusCharacter && number.StartsWith("+"))
                return number.Substring(1);
            return number;
        }

        /// <summary>
        /// The static lists run first and return early. A call rejected there never reaches the
        /// dynamic blacklists, so it is neither counted as an attempt nor tracked to its end.
        /// </summary>
        public bool PassCall(string callerId, string calledId, SipCall callA, string tenantId)
        {
            callerId = PreprocessNumber(callerId);
            calledId = PreprocessNumber(calledId);

            if (!PassStaticLists(callerId, calledId, callA, tenantId))
                return false;

            // Note the argument order: the called number comes first here, which is the reverse of
            // this method's own parameters.
            if (!PassDynamicBlacklists(calledId, callerId, callA, tenantId))
                return false;

            return true;
        }

        /// <summary>
        /// The checks run in a fixed order: CLD regex, CLD digits, CLD prefixes, CLI regex, CLI
        /// digits, CLI blacklist, CLI whitelist, CLI+CLD list, CLD prefix blacklist, CLD suffix
        /// blacklist, CLD whitelist. The first failure logs an error and returns false. Each check
        /// that passes writes a normal log line first.
        /// </summary>
        private bool PassStaticLists(string callerId, string calledId, SipCall callA, string tenantId)
        {
            if (!string.IsNullOrEmpty(_calledIdRegularExpressions))
            {
                // A call passes if any ';'-separated pattern matches. Regex.IsMatch is unanchored,
                // so "49" matches "0049..." too, while "^49" does not. An empty entry, for example
                // from a trailing ';', matches every number.
                if (!_calledIdRegularExpressions.Split(';').Any(x => Regex.IsMatch(calledId, x)))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: regular expressions mismatch: CLD = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, calledId, CalledIdRegularExpressions);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} regular expressions filter passed call: match: CLD = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, calledId, CalledIdRegularExpressions);
            }

            if (!String.IsNullOrEmpty(_calledIdNumbersOfDigits))
            {
                if (!NumberOfDigitsIsOK(calledId, _calledIdNumbersOfDigits))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: number of digits mismatch: CLD = '{1}', numbers of digits = '{2}'", IdForRoutingLog, calledId, _calledIdNumbersOfDigits);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} number of digits match: CLD = '{1}', numbers of digits = '{2}'", IdForRoutingLog, calledId, _calledIdNumbersOfDigits);
            }

            if (!String.IsNullOrEmpty(_calledIdAllowedPrefixes))
            {
                // This is a plain ordinal-free StartsWith on each entry. An empty entry passes
                // every number, because every string starts with "".
                if (!_calledIdAllowedPrefixes.Split(';').Any(x => calledId.StartsWith(x)))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD '{1}' does not match allowed prefix(es) '{2}'", IdForRoutingLog, calledId, _calledIdAllowedPrefixes);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} passed call allowed prefix(ex) filter: CLD '{1}' matches prefix(es) '{2}'", IdForRoutingLog, calledId, _calledIdAllowedPrefixes);
            }

            if (!string.IsNullOrEmpty(_callerIdRegularExpressions))
            {
                if (!_callerIdRegularExpressions.Split(';').Any(x => Regex.IsMatch(callerId, x)))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: regular expressions mismatch: CLI = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, callerId, _callerIdRegularExpressions);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLI regular expressions filter passed the call: CLI = '{1}', reg. expression(s) = '{2}'", IdForRoutingLog, callerId, _callerIdRegularExpressions);
            }

            if (!string.IsNullOrEmpty(_callerIdNumbersOfDigits))
            {
                if (!NumberOfDigitsIsOK(callerId, _callerIdNumbersOfDigits))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: number of digits mismatch: CLI = '{1}', numbers = '{2}'", IdForRoutingLog, callerId, _callerIdNumbersOfDigits);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLI number of digits filter passed the call: CLI = '{1}', numbers = '{2}'", IdForRoutingLog, callerId, _callerIdNumbersOfDigits);
            }
            // A CLI found in this list rejects the call. The matched prefix returned by ItemExists
            // is included in the error line.
            if (!string.IsNullOrEmpty(_dontPassCallIfCliIsInThisListId))
            {
                String matchedPrefix;
                if (MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _dontPassCallIfCliIsInThisListId, callerId, true, out matchedPrefix))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' is in blacklist '{2}'. matched prefix '{3}'", IdForRoutingLog, callerId, _dontPassCallIfCliIsInThisListId, matchedPrefix);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLI blacklist filter passed the call: CLI = '{1}', blacklist '{2}'", IdForRoutingLog, callerId, _dontPassCallIfCliIsInThisListId);
            }

            // This check is the opposite of the blacklist: a CLI that is not found rejects the
            // call.
            if (!string.IsNullOrEmpty(_passCallOnlyIfCliIsInThisListId))
            {
                String matchedPrefix;
                if (!MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _passCallOnlyIfCliIsInThisListId, callerId, true, out matchedPrefix))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' is not in whitelist '{2}'", IdForRoutingLog, callerId, _passCallOnlyIfCliIsInThisListId);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLI whitelist filter passed the call: CLI = '{1}', whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, callerId, _passCallOnlyIfCliIsInThisListId, matchedPrefix);
            }

            // This check asks NumberListsManager for the caller and called number together. The
            // call passes only if that lookup succeeds.
            if (!string.IsNullOrEmpty(_passCallOnlyIfCliAndCldBothAreInThisListId))
            {
                if (!MainViewModel.Instance.NumberListsManager.CliAndCldExist(callA, tenantId, _passCallOnlyIfCliAndCldBothAreInThisListId, callerId,calledId))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLI = '{1}' and CLD = '{2}' is not in whitelist '{3}'", IdForRoutingLog, callerId,  calledId, _passCallOnlyIfCliAndCldBothAreInThisListId);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLI+CLD whitelist filter passed the call: CLI = '{1}', CLD = '{2}', whitelist '{3}'", IdForRoutingLog, callerId,  calledId, _passCallOnlyIfCliAndCldBothAreInThisListId);
            }

            if (!string.IsNullOrEmpty(_dontPassCallIfCldIsInThisListId))
            {
                String matchedPrefix;
                if (MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _dontPassCallIfCldIsInThisListId, calledId, true, out matchedPrefix))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is in blacklist '{2}'. matched prefix '{3}'", IdForRoutingLog, calledId, _dontPassCallIfCldIsInThisListId, matchedPrefix);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLD prefix-based blacklist filter passed the call: CLD = '{1}', blacklist '{2}'", IdForRoutingLog, calledId, _dontPassCallIfCldIsInThisListId);
            }

            // This is the one check that looks up the called number by suffix instead of by
            // ItemExists.
            if (!string.IsNullOrEmpty(_dontPassCallIfCldSuffixIsInThisListId))
            {
                String matchedSuffix;
                if (MainViewModel.Instance.NumberListsManager.SuffixExists(callA, tenantId, _dontPassCallIfCldSuffixIsInThisListId, calledId, out matchedSuffix))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is in blacklist '{2}'. matched suffix '{3}'", IdForRoutingLog, calledId, _dontPassCallIfCldSuffixIsInThisListId, matchedSuffix);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLD suffix-based blacklist filter passed the call: CLD = '{1}', blacklist '{2}'", IdForRoutingLog, calledId, _dontPassCallIfCldSuffixIsInThisListId);
            }

            if (!string.IsNullOrEmpty(_passCallOnlyIfCldIsInThisListId))
            {
                String matchedPrefix;
                if (!MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _passCallOnlyIfCldIsInThisListId, calledId, true, out matchedPrefix))
                {
                    callA.WriteErrorToRoutingBillingLog("{0} is not available for call: CLD = '{1}' is not in whitelist '{2}'", IdForRoutingLog, calledId, _passCallOnlyIfCldIsInThisListId);
                    return false;
                }
                else callA.WriteToRoutingBillingLog("{0} CLD whitelist filter passed the call: CLD = '{1}', whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, calledId, _passCallOnlyIfCldIsInThisListId, matchedPrefix);
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the list id is set and the caller number is found. Only that case
        /// is logged.
        /// </summary>
        private bool IsCliInDblExceptionsWhitelist(string callerId, SipCall callA, string tenantId)
        {
            if (!string.IsNullOrEmpty(_callerIdDblExceptionsWhitelist))
            {
                String matchedPrefix;
                if (MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _callerIdDblExceptionsWhitelist, callerId, true, out matchedPrefix))
                {
                    callA.WriteToRoutingBillingLog("{0} is available for call: CLI = '{1}' is in whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, callerId, _callerIdDblExceptionsWhitelist, matchedPrefix);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like the CLI version, applied to the called number and the CLD exceptions list.
        /// </summary>
        private bool IsCldInDblExceptionsWhitelist(string calledId, SipCall callA, string tenantId)
        {
            if (!string.IsNullOrEmpty(_calledIdDblExceptionsWhitelist))
            {
                String matchedPrefix;
                if (MainViewModel.Instance.NumberListsManager.ItemExists(callA, tenantId, _calledIdDblExceptionsWhitelist, calledId, true, out matchedPrefix))
                {
                    callA.WriteToRoutingBillingLog("{0} is available for call: CLD = '{1}' is in whitelist '{2}'. matched prefix '{3}'", IdForRoutingLog, calledId, _calledIdDblExceptionsWhitelist, matchedPrefix);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the call's SSK clock, not the system clock, so every list sees the same timestamp
        /// for this call.
        /// </summary>
        private bool PassDynamicBlacklists(string calledId, string callerId, SipCall callA, string tenantId)
        {
            DateTime dateTimeNow = callA.SSK.DateTimeNow;

            // All four lists are moved to the current time, disabled ones included, before any of
            // them is consulted.
            _cld_dbl1Records.OnNewTimeNow(dateTimeNow);
            _cld_dbl2Records.OnNewTimeNow(dateTimeNow);
            _cli_dbl1Records.OnNewTimeNow(dateTimeNow);
            _cli_dbl2Records.OnNewTimeNow(dateTimeNow);

            bool block = false;
            DynamicBlacklistRecord cld_dbl1Record = null;
            DynamicBlacklistRecord cld_dbl2Record = null;
            DynamicBlacklistRecord cli_dbl1Record = null;
            DynamicBlacklistRecord cli_dbl2Record = null;

            // Every enabled list is processed even after an earlier one has blocked, so each list
            // records this attempt. OnProcessedCall receives the raw blocked flag, not the
            // whitelist-adjusted one. The key number comes first, then the paired number.
            if (_cld_dbl1Records.Enabled) 
            {
                bool blocked;
                _cld_dbl1Records.ProcessCall(callA, calledId, out blocked);
                // A block is cancelled only by the exceptions list for the same side: CLD lists
                // check the CLD whitelist and CLI lists check the CLI whitelist.
                if (blocked && !IsCldInDblExceptionsWhitelist(calledId, callA, tenantId))
                    block = true;

                cld_dbl1Record = _cld_dbl1Records.OnProcessedCall(calledId, callerId, dateTimeNow, blocked);
            }
            if (_cld_dbl2Records.Enabled) 
            {
                bool blocked;
                _cld_dbl2Records.ProcessCall(callA, calledId, out blocked);
                if (blocked && !IsCldInDblExceptionsWhitelist(calledId, callA, tenantId))
                    block = true;

                cld_dbl2Record = _cld_dbl2Records.OnProcessedCall(calledId, callerId, dateTimeNow, blocked);
            }
            if (_cli_dbl1Records.Enabled) 
            {
                bool blocked;
                _cli_dbl1Records.ProcessCall(callA, callerId, out blocked);
                if (blocked && !IsCliInDblExceptionsWhitelist(callerId, callA, tenantId))
                    block = true;

                cli_dbl1Record = _cli_dbl1Records.OnProcessedCall(callerId, calledId, dateTimeNow, blocked);
            }
            if (_cli_dbl2Records.Enabled) 
            {
                bool blocked;
                _cli_dbl2Records.ProcessCall(callA, callerId, out blocked);
                if (blocked && !IsCliInDblExceptionsWhitelist(callerId, callA, tenantId))
                    block = true;

                cli_dbl2Record = _cli_dbl2Records.OnProcessedCall(callerId, calledId, dateTimeNow, blocked);
            }

            // A blocked call returns before the Disposed handler is attached, so its end is never
            // reported to any list.
            if (block) return false;

            // The records captured above stay null for disabled lists. OnCallEnded is called on
            // all four lists anyway.
            callA.Disposed += () => 
            {
                // AnsweredDuration is null for an unanswered call, which gives null here. The cast
                // truncates, so 59.8 s becomes 59.
                int? answeredS = (int?)callA.AnsweredDuration?.TotalSeconds;
                _cld_dbl1Records.OnCallEnded(cld_dbl1Record, callA, answeredS);
                _cld_dbl2Records.OnCallEnded(cld_dbl2Record, callA, answeredS);
                _cli_dbl1Records.OnCallEnded(cli_dbl1Record, callA, answeredS);
                _cli_dbl2Records.OnCallEnded(cli_dbl2Record, callA, answeredS);
            };

            return true;
        }

        /// <summary>
        /// Writes every setting as an attribute of e, with null strings written as "". Each
        /// attribute name must match the one read in FromXml.
        /// </summary>
        public void ToXml(XElement e)
        {
            e.Add(new XAttribute("calledIdRegularExpressions", _calledIdRegularExpressions ?? ""));
            e.Add(new XAttribute("callerIdRegularExpressions", _callerIdRegularExpressions ?? ""));
            e.Add(new XAttribute("calledIdAllowedPrefixes", _calledIdAllowedPrefixes ?? ""));
            e.Add(new XAttribute("calledIdNumbersOfDigits", _calledIdNumbersOfDigits ?? ""));
            e.Add(new XAttribute("callerIdNumbersOfDigits", _callerIdNumbersOfDigits ?? ""));
            // The boolean and nullable integer settings are written through
            // XmlHelper.ToXAttribute.
            e.Add(XmlHelper.ToXAttribute(_ignoreLeadingPlusCharacter, "ignoreLeadingPlusCharacter"));

            // The duration is saved from DurationM, which is also the property FromXml loads.
            e.Add(XmlHelper.ToXAttribute(_cld_dbl1Records.MaxAttempts, "calledIdDbl1MaxAttempts"));
            e.Add(XmlHelper.ToXAttribute(_cld_dbl1Records.DurationM, "calledIdDbl1DurationM"));
            e.Add(XmlHelper.ToXAttribute(_cld_dbl1Records.MaxDistinctPairedValuesCount, "calledIdDbl1MaxDNumbers"));

            e.Add(XmlHelper.ToXAttribute(_cld_dbl2Records.MaxAttempts, "calledIdDbl2MaxAttempts"));
            e.Add(XmlHelper.ToXAttribute(_cld_dbl2Records.DurationM, "calledIdDbl2DurationM"));
            e.Add(XmlHelper.ToXAttribute(_cld_dbl2Records.MaxDistinctPairedValuesCount, "calledIdDbl2MaxDNumbers"));

            e.Add(XmlHelper.ToXAttribute(_cli_dbl1Records.MaxAttempts, "callerIdDbl1MaxAttempts"));
            e.Add(XmlHelper.ToXAttribute(_cli_dbl1Records.DurationM, "callerIdDbl1DurationM"));
            e.Add(XmlHelper.ToXAttribute(_cli_dbl1Records.MaxDistinctPairedValuesCount, "callerIdDbl1MaxDNumbers"));

            e.Add(XmlHelper.ToXAttribute(_cli_dbl2Records.MaxAttempts, "callerIdDbl2MaxAttempts"));
            e.Add(XmlHelper.ToXAttribute(_cli_dbl2Records.DurationM, "callerIdDbl2DurationM"));
            e.Add(XmlHelper.ToXAttribute(_cli_dbl2Records.MaxDistinctPairedValuesCount, "callerIdDbl2MaxDNumbers"));

            // The exceptions lists and the shared threshold are saved alongside the per-list
            // limits.
            e.Add(new XAttribute("callerIdDblExceptionsWhitelist", _callerIdDblExceptionsWhitelist ?? ""));
            e.Add(new XAttribute("calledIdDblExceptionsWhitelist", _calledIdDblExceptionsWhitelist ?? ""));

            e.Add(XmlHelper.ToXAttribute(_dblGoodCallDurationThresholdS, "dblGoodCallDurationThresholdS"));

            // The six number-list ids come last. Null ids are written as empty strings.
            e.Add(new XAttribute("passCallOnlyIfCldIsInThisListId", _passCallOnlyIfCldIsInThisListId ?? ""));
            e.Add(new XAttribute("dontPassCallIfCldIsInThisListId", _dontPassCallIfCldIsInThisListId ?? ""));
            e.Add(new XAttribute("dontPassCallIfCldSuffixIsInThisListId", _dontPassCallIfCldSuffixIsInThisListId ?? ""));
            e.Add(new XAttribute("passCallOnlyIfCliIsInThisListId", _passCallOnlyIfCliIsInThisListId ?? ""));
            e.Add(new XAttribute("passCallOnlyIfCliAndCldBothAreInThisListId", _passCallOnlyIfCliAndCldBothAreInThisListId ?? ""));
            e.Add(new XAttribute("dontPassCallIfCliIsInThisListId", _dontPassCallIfCliIsInThisListId ?? ""));
        }

        /// <summary>
        /// Assigns the fields and list properties directly. There is no write-access assertion, no
        /// OnEdited, no space stripping and no clamping to the ranges the setters enforce.
        /// </summary>
        public void FromXml(XElement e)
        {
            // A missing attribute leaves these three fields null, whereas the fields below fall
            // back to "". Either value disables the check.
            _calledIdRegularExpressions = (string)e.Attribute("calledIdRegularExpressions");
            _callerIdRegularExpressions = (string)e.Attribute("callerIdRegularExpressions");
            _calledIdAllowedPrefixes = (string)e.Attribute("calledIdAllowedPrefixes");

            _calledIdNumbersOfDigits = (string)e.Attribute("calledIdNumbersOfDigits") ?? "";
            _callerIdNumbersOfDigits = (string)e.Attribute("callerIdNumbersOfDigits") ?? "";
            // The attribute object, possibly null, is passed unchanged to
            // XmlHelper.ToBooleanDefaultTrue.
            _ignoreLeadingPlusCharacter = XmlHelper.ToBooleanDefaultTrue(e.Attribute("ignoreLeadingPlusCharacter"));

            _passCallOnlyIfCldIsInThisListId = (string)e.Attribute("passCallOnlyIfCldIsInThisListId") ?? "";
            _dontPassCallIfCldIsInThisListId = (string)e.Attribute("dontPassCallIfCldIsInThisListId") ?? "";
            _dontPassCallIfCldSuffixIsInThisListId = (string)e.Attribute("dontPassCallIfCldSuffixIsInThisListId") ?? "";
            _passCallOnlyIfCliIsInThisListId = (string)e.Attribute("passCallOnlyIfCliIsInThisListId") ?? "";
            _passCallOnlyIfCliAndCldBothAreInThisListId = (string)e.Attribute("passCallOnlyIfCliAndCldBothAreInThisListId") ?? "";
            _dontPassCallIfCliIsInThisListId = (string)e.Attribute("dontPassCallIfCliIsInThisListId") ?? "";

            // Each limit is read as a nullable integer, so a missing attribute clears that limit.
            _cld_dbl1Records.MaxAttempts = XmlHelper.ToInt32Nullable(e.Attribute("calledIdDbl1MaxAttempts"));
            _cld_dbl1Records.DurationM = XmlHelper.ToInt32Nullable(e.Attribute("calledIdDbl1DurationM"));
            _cld_dbl1Records.MaxDistinctPairedValuesCount = XmlHelper.ToInt32Nullable(e.Attribute("calledIdDbl1MaxDNumbers"));

            _cld_dbl2Records.MaxAttempts = XmlHelper.ToInt32Nullable(e.Attribute("calledIdDbl2MaxAttempts"));
            _cld_dbl2Records.DurationM = XmlHelper.ToInt32Nullable(e.Attribute("calledIdDbl2DurationM"));
            _cld_dbl2Records.MaxDistinctPairedValuesCount = XmlHelper.ToInt32Nullable(e.Attribute("calledIdDbl2MaxDNumbers"));

            _cli_dbl1Records.MaxAttempts = XmlHelper.ToInt32Nullable(e.Attribute("callerIdDbl1MaxAttempts"));
            _cli_dbl1Records.DurationM = XmlHelper.ToInt32Nullable(e.Attribute("callerIdDbl1DurationM"));
            _cli_dbl1Records.MaxDistinctPairedValuesCount = XmlHelper.ToInt32Nullable(e.Attribute("callerIdDbl1MaxDNumbers"));

            _cli_dbl2Records.MaxAttempts = XmlHelper.ToInt32Nullable(e.Attribute("callerIdDbl2MaxAttempts"));
            _cli_dbl2Records.DurationM = XmlHelper.ToInt32Nullable(e.Attribute("callerIdDbl2DurationM"));
            _cli_dbl2Records.MaxDistinctPairedValuesCount = XmlHelper.ToInt32Nullable(e.Attribute("callerIdDbl2MaxDNumbers"));

            _callerIdDblExceptionsWhitelist = (string)e.Attribute("callerIdDblExceptionsWhitelist") ?? "";
            _calledIdDblExceptionsWhitelist = (string)e.Attribute("calledIdDblExceptionsWhitelist") ?? "";

            // The threshold is copied into all four lists, mirroring what the
            // DblGoodCallDurationThresholdS setter does.
            _dblGoodCallDurationThresholdS = XmlHelper.ToInt32Nullable(e.Attribute("dblGoodCallDurationThresholdS"));
            _cld_dbl1Records.GoodCallDurationThresholdS = _dblGoodCallDurationThresholdS;
            _cld_dbl2Records.GoodCallDurationThresholdS = _dblGoodCallDurationThresholdS;
            _cli_dbl1Records.GoodCallDurationThresholdS = _dblGoodCallDurationThresholdS;
            _cli_dbl2Records.GoodCallDurationThresholdS = _dblGoodCallDurationThresholdS;
        }

        /// <summary>
        /// Saves only the lists' runtime records, under one child element per list. The element
        /// names must match those read in LoadState.
        /// </summary>
        public XElement SaveState()
        {
            var e = new XElement("filtersState");

            e.Add(_cld_dbl1Records.SaveState("cld_dbl1Records"));
            e.Add(_cld_dbl2Records.SaveState("cld_dbl2Records"));
            e.Add(_cli_dbl1Records.SaveState("cli_dbl1Records"));
            e.Add(_cli_dbl2Records.SaveState("cli_dbl2Records"));

            return e;
        }

        /// <summary>
        /// A list whose element is missing keeps its current records, so loading a partial state
        /// resets nothing.
        /// </summary>
        public void LoadState(XElement fse)
        {
            var cld1e = fse.Element("cld_dbl1Records");
            if (cld1e != null) _cld_dbl1Records.LoadState(cld1e);

            var cld2e = fse.Element("cld_dbl2Records");
            if (cld2e != null) _cld_dbl2Records.LoadState(cld2e);

            var cli1e = fse.Element("cli_dbl1Records");
            if (cli1e != null) _cli_dbl1Records.LoadState(cli1e);

            var cli2e = fse.Element("cli_dbl2Records");
            if (cli2e != null) _cli_dbl2Records.LoadState(cli2e);
        }
     
    }
}
