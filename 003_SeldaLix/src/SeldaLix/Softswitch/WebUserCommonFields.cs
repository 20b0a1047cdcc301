/*
 * Holds per-web-user state for the softswitch pages: CDR filters and display limits, an
 * asynchronous CDR loading pipeline, device-list settings and blank template records. Every CDR
 * filter setter calls AsyncCdrDisplay_Invalidate, which cancels any load in progress, resets the
 * status text and drops the loaded calls. The same filters are turned two ways: into a
 * CdrColumnFilter list for the file-based query, and into an in-memory predicate over
 * CallViewModel. AsyncCdrDisplay_BeginLoading hands a reader task to the current tenant; that task
 * fills a shared linked list and rewrites an S3ML status string. AsyncCdrDisplay_CancelLoading
 * sets a flag that the task's callbacks check.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SeldaLix.SIP.SoftswitchHighLevel;
using System.Windows.Input;
using System.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SMPP;

namespace SeldaLix.Softswitch
{   

    

    /// <summary>
    /// The two CDR halves share the filter properties: GetFiltersForCsvCdrQuery feeds the loading
    /// command, while FilterCall_MemoryDisplayMode tests calls already held in memory.
    /// </summary>
    public class WebUserCommonFields
    {
        /// <summary>
        /// Both codes are compared with COMException.ErrorCode in the loading task's catch block.
        /// This tells a stopped read and a read timeout apart from other failures.
        /// </summary>
        const int CdrError_CanceledByUser = -16012039;
        const int CdrError_ReadTimeouted = -16012038;

        /// <summary>
        /// The status starts as the not-loaded message with its load button only when
        /// ProductIsSeldalixSoftswitch is set. Otherwise it stays null until a filter setter or a
        /// load writes it.
        /// </summary>
        public WebUserCommonFields()
        {
            if (ProductInfo.ProductIsSeldalixSoftswitch)
                AsyncCdrDisplay_StatusS3ml = AsyncCdrDisplay_StatusS3ml_NotLoadedYet;
        }

        #region Cdr page

        /// <summary>
        /// Upper bound for a CDR load; the reader task stops once this many calls are in its list.
        /// </summary>
        public int MaxDisplayedCallsCount
        {
            get { return _maxDisplayedCallsCount; }

            set
            {
                // Clamped to 2..5000 before any other step, so 1 becomes 2 and 9000 becomes 5000.
                if (value < 2)
                    value = 2;
                else if (value > 5000)
                    value = 5000;


                // The check runs after clamping. Setting 9000 while the value is already 5000
                // returns here and stores nothing.
                if (value == this.MaxDisplayedCallsCount)
                    return;


                this._maxDisplayedCallsCount = value;

                // The value is kept in memory either way; only the write to settings is skipped
                // while a web request is being processed.
                if (!WebThreadContext.ProcessingRequestNow) //don't persist any user defaults data while emulating commands (e.g. running autotests)
                    StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.MaxDisplayedCdrCallsCount, value.ToString());
            }
        }
        /// <summary>
        /// Read from settings when the object is created; 35 is used when the setting is missing.
        /// </summary>
        private int _maxDisplayedCallsCount = StaticObjects.GetSettingsIntValue(SettingsNames.MaxDisplayedCdrCallsCount, 35);


        /// <summary>
        /// Same clamping as the call limit but to 2..20000. The value lives only in memory and
        /// starts at 100.
        /// </summary>
        public int MaxDisplayedSmsCount
        {
            get { return _maxDisplayedSmsCount; }

            set
            {
                if (value < 2)
                    value = 2;
                else if (value > 20000)
                    value = 20000;


                if (value == this.MaxDisplayedSmsCount)
                    return;


                this._maxDisplayedSmsCount = value;
            }
        }
        int _maxDisplayedSmsCount = 100;



        

        /// <summary>
        /// Each filter setter stores the raw value, then invalidates. Any assignment, even of the
        /// same value, cancels a running load and clears the loaded calls. Null or empty means the
        /// filter is not applied in both query and memory mode.
        /// </summary>
        public string FilterOriginatorId
        {
            get { return _FilterOriginatorId; }
            set { _FilterOriginatorId = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterOriginatorId;

        public string FilterTerminatorId
        {
            get { return _FilterTerminatorId; }
            set { _FilterTerminatorId = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterTerminatorId;

        public string FilterDialerCampaignId
        {
            get { return _FilterDialerCampaignId; }
            set { _FilterDialerCampaignId = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterDialerCampaignId;


        /// <summary>
        /// A semicolon-separated prefix list. The CSV query gets it with semicolons turned into
        /// '|'; memory mode passes it unchanged to StartsWithAnyInSemicolonSeparatedList.
        /// </summary>
        public string FilterCalledIdPrefixes
        {
            get { return _FilterCalledIdPrefixes; }
            set { _FilterCalledIdPrefixes = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterCalledIdPrefixes;


        public string FilterCallerIdPrefixes
        {
            get { return _FilterCallerIdPrefixes; }
            set { _FilterCallerIdPrefixes = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterCallerIdPrefixes;


        /// <summary>
        /// Matched as a substring ("contains"), unlike the prefix filters above.
        /// </summary>
        public string FilterCalledId
        {
            get { return _FilterCalledId; }
            set { _FilterCalledId = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterCalledId;


        public string FilterCallerId
        {
            get { return _FilterCallerId; }
            set { _FilterCallerId = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterCallerId;


        public string FilterCallerIp
        {
            get { return _FilterCallerIp; }
            set { _FilterCallerIp = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterCallerIp;


        /// <summary>
        /// Either the literal "5xx" or a '|'-separated list of codes such as "486|503". Both
        /// consumers special-case "5xx".
        /// </summary>
        public string FilterStatusCodes
        {
            get { return _FilterStatusCodes; }
            set { _FilterStatusCodes = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterStatusCodes;


        /// <summary>
        /// Given in seconds; GetFiltersForCsvCdrQuery converts it to minutes for the
        /// Billed_Duration column.
        /// </summary>
        public int? FilterMinBilledDurationS
        {
            get { return _FilterMinBilledDurationS; }
            set { _FilterMinBilledDurationS = value; AsyncCdrDisplay_Invalidate(); }
        }
        int? _FilterMinBilledDurationS;


        public int? FilterMaxBilledDurationS
        {
            get { return _FilterMaxBilledDurationS; }
            set { _FilterMaxBilledDurationS = value; AsyncCdrDisplay_Invalidate(); }
        }
        int? _FilterMaxBilledDurationS;


        public DateTime? MinDisplayedDestroyedDateTime
        {
            get
            {
                // The default applies only while the product flag is set, no date is stored and
                // the user has never set null. It gives local midnight three days back: any time
                // on the 10th yields the 7th at 00:00.
                if (ProductInfo.ProductIsSeldalixSoftswitch && !_minDisplayedDestroyedDateTimeSetToNullByUser_SomeTimeBefore && !_minDisplayedDestroyedDateTime.HasValue)
                {
                    //for XXX Softswitch we display calls since 3 days preceding current date

                    return DateTime.Now.Date.AddDays(-3);
                }

                
                return _minDisplayedDestroyedDateTime;
            }
            set
            {
                _minDisplayedDestroyedDateTime = value;

                // The flag is never reset. After one null assignment, an empty stored value stays
                // null with no lower bound instead of falling back to the three-day default.
                if (value == null)
                    this._minDisplayedDestroyedDateTimeSetToNullByUser_SomeTimeBefore = true;


                AsyncCdrDisplay_Invalidate(); 
            }
        }
        DateTime? _minDisplayedDestroyedDateTime = null;
        bool _minDisplayedDestroyedDateTimeSetToNullByUser_SomeTimeBefore = false;

        public DateTime? MaxDisplayedDestroyedDateTime
        {
            get { return _maxDisplayedDestroyedDateTime; }
            set { _maxDisplayedDestroyedDateTime = value; AsyncCdrDisplay_Invalidate(); }
        }
        DateTime? _maxDisplayedDestroyedDateTime = null;

        public string FilterSimIccid
        {
            get { return _FilterSimIccid; }
            set { _FilterSimIccid = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterSimIccid;

        /// <summary>
        /// Expected as "gateway:channel".
        /// </summary>
        public string FilterGatewayAndChannelStr
        {
            get { return _FilterGatewayAndChannelStr; }
            set { _FilterGatewayAndChannelStr = value; AsyncCdrDisplay_Invalidate(); }
        }
        string _FilterGatewayAndChannelStr;

        /// <summary>
        /// Builds one CdrColumnFilter per active filter, with GatewayAndChannel adding two. With
        /// nothing set, and no tenant or originator fallback, the list is empty. The result is
        /// passed through CdrViewModel.QueryCalls2_GetFilter by the loading command.
        /// </summary>
        internal List<CdrColumnFilter> GetFiltersForCsvCdrQuery()
        {
            var filters = new List<CdrColumnFilter>();


            if (!string.IsNullOrEmpty(this.FilterCallerIp))
            {
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "CallerIp",
                        ColumnValue = this.FilterCallerIp,
                        Operator = CdrColumnFilterOperator.equals,
                    });
            }

            if (!string.IsNullOrEmpty(this.FilterGatewayAndChannelStr))
            {
                // Split at the first colon: "gw1:3" gives GatewayId "gw1" and channel "3", while
                // "gw1:3:4" gives channel "3:4". A value with no colon throws, which aborts the
                // whole filter build.
                int idx = FilterGatewayAndChannelStr.IndexOf(':');

                if (idx == -1)
                    throw new Exception("invalid FilterGatewayAndChannelStr: " + FilterGatewayAndChannelStr);


                string gatewayId = FilterGatewayAndChannelStr.Substring(0, idx);
                string channelId = FilterGatewayAndChannelStr.Substring(idx + 1);

                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "GatewayId",
                        ColumnValue = gatewayId,
                        Operator = CdrColumnFilterOperator.equals,
                    });

                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "GatewayChannelId",
                        ColumnValue = channelId,
                        Operator = CdrColumnFilterOperator.equals,
                    });
            }

            if (!string.IsNullOrEmpty(this.FilterSimIccid))
            {
                filters.Add(
                   new CdrColumnFilter()
                   {
                       ColumnName = "SimIccid",
                       ColumnValue = this.FilterSimIccid,
                       Operator = CdrColumnFilterOperator.equals,
                   });
            }

            if (!string.IsNullOrEmpty(FilterDialerCampaignId))
            {
                filters.Add(
                   new CdrColumnFilter()
                   {
                       ColumnName = "Test_ID",
                       ColumnValue = FilterDialerCampaignId,
                       Operator = CdrColumnFilterOperator.equals,
                   });
            }

            // This list comes from the shared MainViewModel.Instance, not from this object, and is
            // used only for admins. For example "t1;t2" becomes "t1|t2" with notEqualsToAnyInList.
            var fromMainViewModel_dontExcludeTenants_csv = MainViewModel.Instance.Cdr.FilterExcludeTenantIds;//semicolon-separated

            if (WebThreadContext.CurrentUserIsAdmin && !string.IsNullOrEmpty(fromMainViewModel_dontExcludeTenants_csv))
            {
                filters.Add(
                   new CdrColumnFilter()
                   {
                       ColumnName = "TenantId",
                       ColumnValue = fromMainViewModel_dontExcludeTenants_csv.Replace(';', '|'),
                       Operator = CdrColumnFilterOperator.notEqualsToAnyInList,
                   });
            }


            if (!string.IsNullOrEmpty(FilterStatusCodes))
            {
                // "5xx" becomes a startsWith "5" test on DisconnectionCode. Any other text is
                // passed as-is with or-syntax, so "486|503" is handed over unchanged.
                if (FilterStatusCodes == "5xx")
                    filters.Add(
                        new CdrColumnFilter()
                        {
                            ColumnName = "DisconnectionCode",
                            ColumnValue = "5",
                            Operator = CdrColumnFilterOperator.startsWith,
                        });
                else
                    filters.Add(
                        new CdrColumnFilter()
                        {
                            ColumnName = "DisconnectionCode",
                            ColumnValue = FilterStatusCodes,
                            Operator = CdrColumnFilterOperator.equals_orSyntax,
                        });

            }

            // Seconds are divided by 60 as a decimal and formatted with en-US culture so the
            // separator is '.'; 90 seconds becomes "1.5". The maximum uses lessThan_decimal and
            // the minimum greaterThan_decimal.
            if (this.FilterMaxBilledDurationS != null)
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "Billed_Duration",//in minutes
                        ColumnValue = (this.FilterMaxBilledDurationS.Value / (decimal)60).ToString(StaticObjects.CultureInfoEnUs),
                        Operator = CdrColumnFilterOperator.lessThan_decimal,
                    });

            if (this.FilterMinBilledDurationS != null)
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "Billed_Duration",//in minutes
                        ColumnValue = (this.FilterMinBilledDurationS.Value / (decimal)60).ToString(StaticObjects.CultureInfoEnUs),
                        Operator = CdrColumnFilterOperator.greaterThan_decimal,
                    });


            var explicitFilter = FilterOriginatorId;

            // The fallback to WebThreadContext.OriginatorIdForCdrFilter happens only when the
            // filter is null. An empty string skips the fallback and also fails the emptiness
            // check below, so no originator filter is added.
            if (explicitFilter == null)
                explicitFilter = WebThreadContext.OriginatorIdForCdrFilter;

            if (!string.IsNullOrEmpty(explicitFilter))
            {
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "OriginatorId",
                        ColumnValue = explicitFilter,
                        Operator = CdrColumnFilterOperator.equals,
                    });
            }

            if (!string.IsNullOrEmpty(this.FilterTerminatorId))
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "TerminatorId",
                        ColumnValue = this.FilterTerminatorId,
                        Operator = CdrColumnFilterOperator.equals,
                    });

            // The prefix and substring filters are independent. Setting both
            // FilterCalledIdPrefixes and FilterCalledId adds two CalledId entries that must both
            // hold.
            if (!string.IsNullOrEmpty(this.FilterCalledIdPrefixes))
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "CalledId",
                        ColumnValue = FilterCalledIdPrefixes.Replace(';', '|'),
                        Operator = CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax,
                    });

            if (!string.IsNullOrEmpty(this.FilterCallerIdPrefixes))
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "CallerId",
                        ColumnValue = FilterCallerIdPrefixes.Replace(';', '|'),
                        Operator = CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax,
                    });

            if (!string.IsNullOrEmpty(this.FilterCalledId))
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "CalledId",
                        ColumnValue = FilterCalledId,
                        Operator = CdrColumnFilterOperator.contains,
                    });

            if (!string.IsNullOrEmpty(this.FilterCallerId))
                filters.Add(
                    new CdrColumnFilter()
                    {
                        ColumnName = "CallerId",
                        ColumnValue = FilterCallerId,
                        Operator = CdrColumnFilterOperator.contains,
                    });

            return filters;
        }
        

        /// <summary>
        /// Applies the filters to one in-memory call and returns false at the first check that
        /// fails, true when all pass. It covers fewer filters than the CSV query: there is no SIM,
        /// gateway, tenant or date check here, and no originator fallback from WebThreadContext.
        /// </summary>
        internal bool FilterCall_MemoryDisplayMode(CallViewModel call)
        {
            if (!string.IsNullOrEmpty(this.FilterOriginatorId) && call.OriginatorId != this.FilterOriginatorId)
                return false;

            if (!string.IsNullOrEmpty(this.FilterTerminatorId) && call.TerminatorId != this.FilterTerminatorId)
                return false;

            if (!string.IsNullOrEmpty(this.FilterDialerCampaignId) && call.TestId != this.FilterDialerCampaignId)
                return false;

            if (!string.IsNullOrEmpty(this.FilterCalledIdPrefixes) && 
                !StringEx.StartsWithAnyInSemicolonSeparatedList(call.CalledId, this._FilterCalledIdPrefixes))
                return false;

            if (!string.IsNullOrEmpty(this.FilterCallerIdPrefixes) &&
                !StringEx.StartsWithAnyInSemicolonSeparatedList(call.CallerId, this._FilterCallerIdPrefixes))
                return false;

            if (!string.IsNullOrEmpty(this.FilterCalledId) && !call.CalledId.Contains(this.FilterCalledId))
                return false;

            if (!string.IsNullOrEmpty(this.FilterCallerId) && !call.CallerId.Contains(this.FilterCallerId))
                return false;

            if (!string.IsNullOrEmpty(this.FilterCallerIp) && call.CallerIpAddress != this.FilterCallerIp)
                return false;

            if (!string.IsNullOrEmpty(this.FilterStatusCodes))
            {
                if (this.FilterStatusCodes == "5xx")
                {
                    // Integer division by 100 selects the class: 503 / 100 = 5 passes, while 486 /
                    // 100 = 4 is rejected.
                    if ((int)call.SipCallReleaseCause / 100 != 5)
                        return false;
                }
                else
                {
                    // The release cause is compared as a decimal string against each '|' piece, so
                    // "486|503" keeps a call with cause 486. A piece with spaces, such as " 486",
                    // would not match.
                    if (!this.FilterStatusCodes.Split('|').Contains(((int)call.SipCallReleaseCause).ToString()))
                       return false;
                }
                
            }


            // A missing AnsweredDuration counts as zero seconds. An unanswered call passes any
            // maximum and fails any minimum above zero.
            if (this.FilterMaxBilledDurationS != null && call.AnsweredDuration.GetValueOrDefault().TotalSeconds > this.FilterMaxBilledDurationS)
                return false;

            if (this.FilterMinBilledDurationS != null && call.AnsweredDuration.GetValueOrDefault().TotalSeconds < this.FilterMinBilledDurationS)
                return false;


            return true;
        }

        /// <summary>
        /// Created once with this object and kept for its lifetime; the getter always returns the
        /// same instance. RatesAnalyser below follows the same pattern.
        /// </summary>
        public Cdr2nlProcessor Cdr2nlProcessor
        {
            get { return this._cdr2NlProcessor; }
        }
        readonly Cdr2nlProcessor _cdr2NlProcessor = new Cdr2nlProcessor();

        public RatesAnalyser RatesAnalyser { get; } = new RatesAnalyser();




        /// <summary>
        /// Null before the first accepted load and after each invalidate. While a load runs it
        /// holds the same list the reader task is filling.
        /// </summary>
        public LinkedList<CallViewModel> AsyncCdrDisplay_Calls
        {
            get
            {
                // Returns a copy taken under the list's lock, so readers never see it change.
                var calls = _asyncCdrDisplay_Calls;
                if (calls == null)
                    return null;
                lock (calls)
                    return new LinkedList<CallViewModel>(calls);
            }
            // The setter swaps the reference without taking a lock; the reader task keeps filling
            // whatever list it was handed.
            set { _asyncCdrDisplay_Calls = value; }
        }
        LinkedList<CallViewModel> _asyncCdrDisplay_Calls;

        /// <summary>
        /// S3ML markup shown to the user. Its s3Button elements name this object's commands by
        /// path, so renaming the load or cancel commands breaks those buttons.
        /// </summary>
        public string AsyncCdrDisplay_StatusS3ml { get; set; }
        const string AsyncCdrDisplay_StatusS3ml_NotLoadedYet = "CDR data has not been loaded yet. <s3Button text='load' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_BeginLoading' refreshPage='true' />";

        /// <summary>
        /// Each read of this property builds a new DelegateCommand. Running it checks read access,
        /// captures the filters and columns at that moment, and hands a reader task to the current
        /// tenant.
        /// </summary>
        public ICommand AsyncCdrDisplay_BeginLoading
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertReadAccessForWebAPI();

                    TenantViewModel tenantForName = WebThreadContext.CurrentTenantCL;

                    // Filters are built before the task is enqueued, so later filter changes do
                    // not alter a queued run; they invalidate it instead.
                    var filters = CdrViewModel.QueryCalls2_GetFilter(GetFiltersForCsvCdrQuery(), null);
                    // These named columns are requested in addition to whatever
                    // QueryCalls2_GetColumnNames adds.
                    var columnNames = CdrViewModel.QueryCalls2_GetColumnNames(new[] { "SipCallId", "Recorded_RX_FileName", "Recorded_TX_FileName", "Recorded_Mix_FileName", "Direction", }, false);

                    LinkedList<CallViewModel> loadedCalls = new LinkedList<CallViewModel>();

                    // Cleared before enqueuing, so the flag reflects cancels issued while this run
                    // is queued or going.
                    bool wasCanceling = AsyncCdrDisplay_Canceling;
                    AsyncCdrDisplay_Canceling = false;

                    // TryInvokeCdrReaderTask returns whether the tenant accepted the task. The
                    // lambda runs later, on the reader, not inside this command.
                    bool cdrIsBeingReadContinuously = tenantForName.TryInvokeCdrReaderTask(() =>
                    {
                        // A cancel that arrives while the task is still queued makes it exit here
                        // and leaves the status untouched.
                        if (AsyncCdrDisplay_Canceling)
                            return;
                        
                        bool loadingIsCompletelyFinished = false;

                        try
                        {
                            // The first callback gets each matching call and the second gets each
                            // file before it is read. Both return false on cancel, and the
                            // per-call one also returns false at the count limit.
                            CdrViewModel.QueryCalls3((call, fileName) =>
                            {
                                if (AsyncCdrDisplay_Canceling)
                                    return false;


                                // The count is read before the add, so the text lags by one call.
                                this.AsyncCdrDisplay_StatusS3ml = string.Format("processing file {1}... {0} calls loaded. <s3Button text='cancel' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_CancelLoading' refreshPage='true' /> | <s3RefreshButton />", loadedCalls.Count, System.IO.Path.GetFileNameWithoutExtension(fileName));


                                // The list is filled from the reader task while the page may read
                                // it, so the add holds the list's lock.
                                lock (loadedCalls)
                                    loadedCalls.AddLast(call);

                                // With the default limit of 35, the 35th call is added and then
                                // false is returned, so the list never exceeds the limit.
                                if (loadedCalls.Count >= MaxDisplayedCallsCount)
                                    return false;


                                return true;
                            },
                            null,//maxRecordsToBeProcessedInIdaData
                            this.MinDisplayedDestroyedDateTime,
                            this.MaxDisplayedDestroyedDateTime,
                            filters,
                            columnNames
                            ,null,//ColumnsToCheckForEqualityWithPrevRecordColumn
                            fileName =>
                            {
                                if (this.AsyncCdrDisplay_Canceling)
                                    return false;

                                this.AsyncCdrDisplay_StatusS3ml = string.Format("processing file {1}... {0} calls loaded. <s3Button text='cancel' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_CancelLoading' refreshPage='true' /> | <s3RefreshButton />", loadedCalls.Count, System.IO.Path.GetFileNameWithoutExtension(fileName));
                                

                                return true;
                            }
                            );

                            loadingIsCompletelyFinished = true;
                        }
                        catch (Exception x)
                        {
                            // A stop code while the cancel flag is set means the user cancelled,
                            // and the status offers reload. With the flag clear it is treated as a
                            // normal finish, and the calls gathered so far are reported.
                            if (x is System.Runtime.InteropServices.COMException && ((System.Runtime.InteropServices.COMException)x).ErrorCode == CdrError_CanceledByUser)
                            {
                                if (this.AsyncCdrDisplay_Canceling)
                                    this.AsyncCdrDisplay_StatusS3ml = "loading cancelled. <s3Button text='reload' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_BeginLoading' refreshPage='true' />";
                                else
                                    loadingIsCompletelyFinished = true;
                            }
                            else if (x is System.Runtime.InteropServices.COMException && ((System.Runtime.InteropServices.COMException)x).ErrorCode == CdrError_ReadTimeouted)
                            {
                                // A timeout leaves the calls loaded so far in the list but sets no
                                // finished flag, so this message stays.
                                AsyncCdrDisplay_StatusS3ml = "CDR read timeout expired. Please reduce search query. <s3Button text='reload' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_BeginLoading' refreshPage='true' />";
                            }
                            else
                            {
                                // Other failures are shown by message only and passed to
                                // Logs.OnException; partial results stay in the list.
                                this.AsyncCdrDisplay_StatusS3ml = string.Format("error: {0}", x.Message);
                                Logs.OnException(x, null, null, true);
                            }
                        }

                        if (loadingIsCompletelyFinished)
                        {
                            // Reached after a full read or a stop without cancel; shows the final
                            // count with a reload button.
                            AsyncCdrDisplay_StatusS3ml = string.Format("{0} calls loaded. <s3Button text='reload' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_BeginLoading' refreshPage='true' />", loadedCalls.Count);
                        }
                    });


                    // On success the list is published, so the page can show calls as they arrive.
                    if (cdrIsBeingReadContinuously)
                    {
                        // Published once the task is accepted, so the page can show calls as they arrive.
                        // The task keeps its own reference even after Invalidate sets this to null.
                        this.AsyncCdrDisplay_Calls = loadedCalls;
                        AsyncCdrDisplay_StatusS3ml = "enqueued CDR loading. waiting for execution. <s3RefreshButton />";
                    }
                    else
                    {
                        //CDR is already being read continuously!

                        this.AsyncCdrDisplay_Canceling = wasCanceling;
                        // The cancel flag is restored before the throw. The caller sees the exception
                        // message.
                        throw new InsufficientResourcesException("another CDR reader thread is already running, please try the attempt later");
                    }
                });
            }
        }
        /// <summary>
        /// Set by CancelLoading, cleared when a load starts, and checked by the reader task before
        /// it starts, per call and per file.
        /// </summary>
        bool AsyncCdrDisplay_Canceling { get; set; }
        /// <summary>
        /// Each read builds a new command. Running it checks read access and, only when no cancel
        /// is pending yet, sets the flag and shows a cancelling status. Repeated cancels change
        /// nothing.
        /// </summary>
        public ICommand AsyncCdrDisplay_CancelLoading
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertReadAccessForWebAPI();
                    
                    if (!this.AsyncCdrDisplay_Canceling)
                    {
                        this.AsyncCdrDisplay_Canceling = true;
                        this.AsyncCdrDisplay_StatusS3ml = "cancelling... <s3Button text='reload' command='MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_BeginLoading' refreshPage='true' /> | <s3RefreshButton />";
                    }
                });
            }
        }
        /// <summary>
        /// Called by every filter setter. It goes through the cancel command, so the read-access
        /// check also runs on each filter assignment.
        /// </summary>
        internal void AsyncCdrDisplay_Invalidate()
        {
            this.AsyncCdrDisplay_CancelLoading.Execute(null);

            // This overwrites the "cancelling..." text that the cancel command just set, so the
            // page shows the load button.
            this.AsyncCdrDisplay_StatusS3ml = AsyncCdrDisplay_StatusS3ml_NotLoadedYet;
            this.AsyncCdrDisplay_Calls = null;
        }

        #endregion
        #region Devices list

        /// <summary>
        /// Not clamped or persisted, unlike the CDR limits; starts at 100.
        /// </summary>
        public int MaxDisplayedCurrentCallsForWebUI
        {
            get { return _maxDisplayedCurrentCallsForWebUI; }
            set { _maxDisplayedCurrentCallsForWebUI = value; }
        }
        private int _maxDisplayedCurrentCallsForWebUI = 100;

        public string Sims_FilterGatewayId
        {
            get { return _sims_FilterGatewayId; }

            set
            {
                _sims_FilterGatewayId = value;
            }
        }
        /// <summary>
        /// Starts as the literal "[all gateways]" and is stored without checks.
        /// </summary>
        string _sims_FilterGatewayId = "[all gateways]";

        #endregion
        #region "From Main View Model" as new* for XxxRecords list page builder

        /// <summary>
        /// Template records for creating new entries. Each is made once per object, mostly with
        /// null parents, and the getters always return the same instance.
        /// </summary>
        public ServicePlanViewModel NewServicePlan
        {
            get { return _newServicePlan; }
        }
        ServicePlanViewModel _newServicePlan = new ServicePlanViewModel(null);


        public RoutingGroupViewModel NewRoutingGroup
        {
            get { return _newRoutingGroup; }
        }
        RoutingGroupViewModel _newRoutingGroup = new RoutingGroupViewModel(null);


        public PricelistViewModel NewTariff
        {
            get { return this._newTariff; }
        }
        PricelistViewModel _newTariff = new PricelistViewModel(null);

        public PricelistViewModel NewDestinationSet
        {
            get { return this._newDestinationSet; }
        }
        PricelistViewModel _newDestinationSet = new PricelistViewModel(null);

        public EmployeeViewModel NewEmployee
        {
            get { return this._newEmployee; }
        }
        EmployeeViewModel _newEmployee = new EmployeeViewModel(false);


        public DialerCampaignViewModel NewDialerCampaign
        {
            get { return this._newDialerCampaign; }
        }
        DialerCampaignViewModel _newDialerCampaign = new DialerCampaignViewModel(true);

        public ImportedCdrSetViewModel NewImportedCdrSet
        {
            get { return this._newImportedCdrSet; }
        }
        ImportedCdrSetViewModel _newImportedCdrSet = new ImportedCdrSetViewModel(true);

        public GatewayLocationViewModel NewGatewayLocation
        {
            get { return this._newGatewayLocation; }
        }
        readonly GatewayLocationViewModel _newGatewayLocation = new GatewayLocationViewModel(null);


        public GatewayViewModel NewGateway
        {
            get { return _newGateway; }
        }
        /// <summary>
        /// The new-gateway template starts with Vendor preset; the originator and terminator
        /// templates below start with 30 channels.
        /// </summary>
        GatewayViewModel _newGateway = new GatewayViewModel("", null)
        {
            Vendor = "GoIP/Dbltek",
        };


        public OriginatorViewModel NewOriginator
        {
            get { return this._newOriginator; }
        }
        readonly OriginatorViewModel _newOriginator = new OriginatorViewModel((SoftswitchKernel)null, (OriginatorsViewModel)null, false)
        {
            _authIpAddresses = "",
            _maxChannelsCount = 30
        };

        public Company NewCompany
        {
            get { return this._newCompany; }
        }
        readonly Company _newCompany = new Company((Companies)null);


        public SupplierViewModel NewSupplier
        {
            get { return this._newSupplier; }
        }
        readonly SupplierViewModel _newSupplier = new SupplierViewModel((SuppliersViewModel)null, false);
        

        public TerminatorViewModel NewTerminator
        {
            get { return this._newTerminator; }
        }
        readonly TerminatorViewModel _newTerminator = new TerminatorViewModel((SoftswitchKernel)null, (TerminatorsViewModel)null)
        {
            _maxChannelsCount = 30
        };

        #region SMPP supplementary for SIP

        /// <summary>
        /// SMPP templates built the same way, with null parent collections.
        /// </summary>
        public Esme NewEsme
        {
            get { return this._newEsme; }
        }
        readonly Esme _newEsme = new Esme((Esmes)null);

        public Mc NewMc
        {
            get { return this._newMc; }
        }
        readonly Mc _newMc = new Mc((Mcs)null);

        public SmsCampaign NewSmsCampaign
        {
            get { return _newSmsCampaign; }
        }
        SmsCampaign _newSmsCampaign = new SmsCampaign(true);

        public DIDViewModel NewDID
        {
            get { return _newDID; }
        }
        readonly DIDViewModel _newDID = new DIDViewModel((DIDsViewModel)null);

        #endregion

        #endregion

        
    }
}
