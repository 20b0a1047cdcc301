/*
 * Backs a CDR statistics and CSV export page: filter and period properties feed GetFilters and
 * ReadCdr, which scan the per-day CSV CDR files through an ICdrReader. StartCalculateStatistics
 * and StartSaveCdrAsCsv read the web thread's filters and context, then pass the work to the
 * tenant through TryInvokeCdrReaderTask. Progress and results are reported only through HTML
 * strings (StatisticsHtml, SaveCdrAsCsvStatusHtml), which clients poll; the cancel commands set
 * flags that the running task checks. Changing any filter resets both status strings to their
 * not-ready text. A finished export is kept in memory for SaveCdrAsCsv_DownloadLinkTimeoutM
 * minutes, served by CdrAsCsvGetResult and cleared by OnTimer_10min.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Runtime.InteropServices;

namespace SeldaLix.Softswitch {
#pragma warning disable 1591 // Missing XML comment for publicly visible type or member

    /// <summary>
    /// Holds the page state for one view: filter inputs, the two status HTML strings, cancel flags
    /// and the last CSV export; background tasks write these fields while commands read them.
    /// </summary>
    [ComVisible(false)]
    public class CdrStatisticsViewModel
    {
        /// <summary>
        /// Shown in StatisticsHtml until a calculation finishes, and again after any filter change
        /// resets it.
        /// </summary>
        private const string StatisticsHtmlNotReady = "<span>[not calculated yet, please click 'start calculation']</span>";
        private string _statisticsHtml = StatisticsHtmlNotReady;


        /// <summary>
        /// Each filter setter below stores the value and then resets both status strings, so
        /// results computed for old filters are never shown next to new filter values.
        /// </summary>
        private string _originatorId;
        public string OriginatorId {
            get { return _originatorId; }
            set {
                _originatorId = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private string _terminatorId;
        public string TerminatorId {
            get { return _terminatorId; }
            set {
                _terminatorId = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private string _dialerCampaignId;
        public string DialerCampaignId {
            get { return _dialerCampaignId; }
            set {
                _dialerCampaignId = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private string _cldPrefixes;
        public string CldPrefixes
        {
            get { return _cldPrefixes; }
            set
            {
                _cldPrefixes = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private string _cliPrefixes;
        public string CliPrefixes {
            get { return _cliPrefixes; }
            set {
                _cliPrefixes = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private string _filterExcludeTenantIds;
        public string FilterExcludeTenantIds
        {
            get { return _filterExcludeTenantIds; }
            set
            {
                _filterExcludeTenantIds = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private DateTime? _minCreatedDateTime;
        public DateTime? MinCreatedDateTime {
            // Never returns null: an unset value falls back to midnight of the current local day,
            // so every .Value use below is valid.
            get { return _minCreatedDateTime ?? DateTime.Now.Date; }
            set {
                _minCreatedDateTime = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        private DateTime? _maxCreatedDateTime;
        public DateTime? MaxCreatedDateTime {
            // Unset falls back to midnight of the next day, so the default period is the whole of
            // today.
            get { return _maxCreatedDateTime ?? (DateTime.Now.Date.AddDays(1)); }
            set {
                _maxCreatedDateTime = value;
                InvalidateCalculatedStatisticsHtml();
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }
        
        /// <summary>
        /// Each property access builds a new DelegateCommand; the period commands only move the two
        /// bounds, and the setters reset the results.
        /// </summary>
        public ICommand SetPeriodToday
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    MinCreatedDateTime = DateTime.Now.Date;
                    MaxCreatedDateTime = DateTime.Now.Date.AddDays(1);
                });
            }
        }

        /// <summary>
        /// Works from the getters, so with no bounds set it steps back from the default today
        /// period to the whole previous day.
        /// </summary>
        public ICommand SetPeriodPreviousDay
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    MinCreatedDateTime = MinCreatedDateTime.Value.AddDays(-1);
                    MaxCreatedDateTime = MaxCreatedDateTime.Value.AddDays(-1);
                });
            }
        }

        public ICommand SetPeriodNextDay
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    MinCreatedDateTime = MinCreatedDateTime.Value.AddDays(1);
                    MaxCreatedDateTime = MaxCreatedDateTime.Value.AddDays(1);
                });
            }
        }

        public ICommand SetPeriodThisWeek
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // DayOfWeek counts Sunday as 0, so weeks start on Sunday: on a Wednesday (3)
                    // the start is today minus 3 days and the end is that Sunday plus 7 days.
                    MinCreatedDateTime = DateTime.Now.Date.AddDays(-(int)DateTime.Now.DayOfWeek);
                    MaxCreatedDateTime = MinCreatedDateTime.Value.AddDays(7);
                });
            }
        }

        public ICommand SetPeriodPreviousWeek
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    MinCreatedDateTime = MinCreatedDateTime.Value.AddDays(-7);
                    MaxCreatedDateTime = MaxCreatedDateTime.Value.AddDays(-7);
                });
            }
        }

        public ICommand SetPeriodNextWeek
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    MinCreatedDateTime = MinCreatedDateTime.Value.AddDays(7);
                    MaxCreatedDateTime = MaxCreatedDateTime.Value.AddDays(7);
                });
            }
        }

        /// <summary>
        /// Starts at midnight on the 1st of the current month and ends on the 1st of the next
        /// month; AddMonths handles months of different length.
        /// </summary>
        public ICommand SetPeriodThisMonth
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    MinCreatedDateTime = new DateTime(DateTime.Now.Date.Year, DateTime.Now.Date.Month, 1);
                    MaxCreatedDateTime = MinCreatedDateTime.Value.AddMonths(1);
                });
            }
        }

        /// <summary>
        /// Period text for the statistics table, in yyMMdd HH:mm form; both bounds always appear
        /// because the getters never return null.
        /// </summary>
        private string PeriodStr {
            get {
                string res = "";
                if(MinCreatedDateTime != null) {
                    res += string.Format("from {0:yyMMdd HH:mm} ", this.MinCreatedDateTime);
                }
                if(MaxCreatedDateTime != null) {
                    res += string.Format("to {0:yyMMdd HH:mm}", this.MaxCreatedDateTime);
                }
                return res;
            }
        }

        /// <summary>
        /// Chooses the column set in GetColumnNames and whether ReadCdr asks the reader for
        /// statistics or for individual calls.
        /// </summary>
        private enum CdrReadMode
        {
            Statistics,
            CdrForSupplier,
            CdrForOriginator,
            CdrRegularExport
        }

        /// <summary>
        /// Builds the CDR filter list from the page properties and the current web context; a
        /// logged-in originator or supplier cannot widen the scope through TerminatorId or
        /// OriginatorId.
        /// </summary>
        private CdrColumnFilter[] GetFilters()
        {
            string tenantId = WebThreadContext.TenantIdForCdrFilter;
            string terminatorId;
            string originatorId;

            // An originator is always limited to its own OriginatorId, and any TerminatorId typed
            // on the page is ignored.
            if(WebThreadContext.CurrentOriginator != null) {
                terminatorId = null;
                originatorId = WebThreadContext.CurrentOriginator.OriginatorId;
            }
            else if(WebThreadContext.CurrentSupplier != null) {
                // For a supplier, both page IDs are dropped; the supplier's terminator list is
                // added further down instead.
                terminatorId = null;
                originatorId = null;
            }
            else {
                terminatorId = TerminatorId;
                originatorId = OriginatorId;
            }

            List<CdrColumnFilter> filters = new List<CdrColumnFilter>();
            // Calls are filtered to direction "in" unless a dialer campaign is chosen; then only
            // outgoing calls of that campaign (Test_ID) are read.
            string direction = "in";
            if( !string.IsNullOrEmpty(_dialerCampaignId) ) {                                
                filters.Add(new CdrColumnFilter() { ColumnName = "Test_ID", ColumnValue = _dialerCampaignId, Operator = CdrColumnFilterOperator.equals });
                direction = "out";
            }

            filters.Add(new CdrColumnFilter() { ColumnName = "Direction", ColumnValue = direction, Operator = CdrColumnFilterOperator.equals });

            if( !string.IsNullOrEmpty(originatorId) ) {
                filters.Add(new CdrColumnFilter() { ColumnName = "OriginatorId", ColumnValue = originatorId, Operator = CdrColumnFilterOperator.equals });
            }
            // A supplier's terminator IDs go in as one value with OR syntax, so a call matches any
            // of them; this branch takes priority over a typed TerminatorId.
            if(WebThreadContext.CurrentSupplier != null) {
                filters.Add(new CdrColumnFilter() { ColumnName = "TerminatorId", ColumnValue = WebThreadContext.CurrentSupplier.TerminatorIdsStringForCdrFilter,
                    Operator = CdrColumnFilterOperator.equals_orSyntax });
            }
            else if(!string.IsNullOrEmpty(terminatorId)) {
                filters.Add(new CdrColumnFilter() { ColumnName = "TerminatorId", ColumnValue = terminatorId, Operator = CdrColumnFilterOperator.equals });
            }

            // Prefixes are entered separated by ';' and turned into the '|' OR syntax, e.g.
            // "44;49" becomes "44|49", matching called numbers that start with 44 or 49 with or
            // without a leading '+'.
            if(!string.IsNullOrEmpty(this.CldPrefixes)) {
                filters.Add(new CdrColumnFilter() { ColumnName = "CalledId", ColumnValue = this.CldPrefixes.Replace(';', '|'),
                    Operator = CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax });
            }

            if(!string.IsNullOrEmpty(this.CliPrefixes)) {
                filters.Add(new CdrColumnFilter() { ColumnName = "CallerId", ColumnValue = this.CliPrefixes.Replace(';', '|'),
                    Operator = CdrColumnFilterOperator.startsWith_ignoreLeadingPlus_orSyntax });
            }

            // The tenant from the web context always narrows the read; the exclude list below is
            // only applied for administrators.
            if(!string.IsNullOrEmpty(tenantId)) {
                filters.Add(new CdrColumnFilter() { ColumnName = "TenantId", ColumnValue = tenantId, Operator = CdrColumnFilterOperator.equals });
            }
            if(WebThreadContext.CurrentUserIsAdmin && !string.IsNullOrEmpty(FilterExcludeTenantIds)) {
                filters.Add(new CdrColumnFilter() { ColumnName = "TenantId", ColumnValue = this.FilterExcludeTenantIds.Replace(';', '|'), Operator = CdrColumnFilterOperator.notEqualsToAnyInList });
            }

            return filters.ToArray();
        }

        /// <summary>
        /// Picks the columns the reader returns for each mode; the statistics set is the only one
        /// with Created, Answered and Answered_Duration but without CalledId.
        /// </summary>
        private string[] GetColumnNames(CdrReadMode mode)
        {
            if(mode == CdrReadMode.CdrRegularExport) {
                return new string[] { "CallerId", "CalledId", "CalledId_Description", "Created", "Answered", "Destroyed", "DisconnectionCode", "Answered_Duration", "Billed_Duration", "Billed_Terminator_Duration", "Billed_Rate", "Terminator_Rate", "TerminatorId", "OriginatorId" };
            }
            else if(mode == CdrReadMode.CdrForSupplier) {
                return new string[] { "Destroyed", "CalledId", "CalledId_Description", "DisconnectionCode", "Billed_Duration", "Billed_Terminator_Duration", "Terminator_Rate" };
            }
            else if(mode == CdrReadMode.CdrForOriginator) {
                return new string[] { "Destroyed", "CalledId", "CalledId_Description", "DisconnectionCode", "Billed_Duration", "Billed_Rate" };
            }
            else if(mode == CdrReadMode.Statistics) {
                return new string[] { "Created", "Answered", "Destroyed", "DisconnectionCode", "Answered_Duration", "Billed_Duration", "Billed_Terminator_Duration", "Billed_Rate", "Terminator_Rate" };
            }
            else {
                // Reached only by a CdrReadMode value not handled above; all four current values
                // are handled.
                throw new Exception("invalid mode");
            }
        }

        /// <summary>
        /// Reads every CSV CDR file that may cover the period, sending each row to onReadCall and
        /// checking onProcessingFile before each file. Returns false with null statistics when
        /// onProcessingFile asks to stop or the tenant is being disposed, and true with the
        /// reader's statistics otherwise.
        /// </summary>
        private bool ReadCdr(TenantViewModel tenant, CdrColumnFilter[] filters, CdrReadMode mode, out CdrStatistics? statistics, Func<string, bool> onProcessingFile, Func<CallViewModel, bool> onReadCall)
        {
            Logs.WriteToLog(LogModule.web, null, LogLevel.Debug, ">> CdrStatisticsViewModel.ReadCdr()");

            // The same array goes to the reader as SelectedColumnNames and to LoadFromCsvFields,
            // so names and values are built from the same list.
            string[] columnNames = GetColumnNames(mode);

            // Reads are refused once the shared thread counter is above the configured limit
            // (default 4); the counter is raised here and lowered in the outer finally, so every
            // exit path lowers it.
            int maxCdrReaderThreadsCount = StaticObjects.GetSettingsIntValue(SettingsNames.MaxCdrReaderThreadsCount, 4);
            if(CdrReaderDLL.CdrReaderThreadsCount > maxCdrReaderThreadsCount) {
                throw new ApplicationException("Too many CDR reader threads");
            }
            System.Threading.Interlocked.Increment(ref CdrReaderDLL.CdrReaderThreadsCount);

            try {
                ICdrReader cdrReader = CdrReaderDLL.InstantiateCdrReader();
                // Wraps each CSV row in a CallViewModel for onReadCall. A row that fails to load
                // is logged with its names and values and skipped by returning true; with no
                // onReadCall every row is accepted.
                CdrReaderDLL.CdrReaderCaller caller = new CdrReaderDLL.CdrReaderCaller(filters, delegate (string[] columnValues) {
                    try {
                        if(onReadCall != null) {
                            return onReadCall(CdrViewModel.LoadFromCsvFields(columnNames, columnValues));
                        }
                    }
                    catch(Exception ex) {
                        Logs.OnException(ex, stackTrace: true, context: string.Format("loading call from CSV: names={0}, values={1}", string.Join(";", columnNames), string.Join(";", columnValues)));
                    }
                    return true;
                });
                try {
                    // One time budget covers the whole read, in milliseconds: the default 7200 s
                    // gives 7,200,000 ms, and each file's elapsed time is taken off before the
                    // next file starts.
                    double readTimeoutMs = StaticObjects.GetSettingsIntValue(SettingsNames.CdrStatisticsReadTimeoutS, 2 * 60 * 60) * 1000.0;
                    // Files are enumerated one day wider on each side of the period; the exact
                    // bounds are applied by MinCreatedTime and MaxCreatedTime in the reader
                    // parameters.
                    foreach(string cdrFileName in CdrViewModel.EnumerateCsvCdrFiles(this.MinCreatedDateTime.Value.AddDays(-1), this.MaxCreatedDateTime.Value.AddDays(1), false)) {
                        Logs.WriteToLog(LogModule.web, null, LogLevel.Debug, ">> cdrReader.Read() cdrFileName = '{0}'", cdrFileName);
                        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

                        // Cancellation is checked only here, between files, so a file already
                        // being read runs to the end before a cancel takes effect.
                        if(onProcessingFile(Path.GetFileNameWithoutExtension(cdrFileName))) {
                            statistics = null;
                            return false;
                        }

                        // CalculateStatistics is set only in Statistics mode, and ReadCalls in the
                        // three export modes, so each read produces either totals or rows.
                        cdrReader.Read(StaticObjects.DefaultSettings, caller, new CdrReaderParameters
                        { CsvFileName = cdrFileName,
                            MinCreatedTime = CdrViewModel.CdrFieldToCsvString(this.MinCreatedDateTime.Value), MaxCreatedTime = CdrViewModel.CdrFieldToCsvString(this.MaxCreatedDateTime.Value),
                            SelectedColumnNames = columnNames, CalculateStatistics = mode == CdrReadMode.Statistics, ReadCalls = mode == CdrReadMode.CdrForSupplier || mode == CdrReadMode.CdrForOriginator || mode == CdrReadMode.CdrRegularExport,
                            ReadTimeoutMs = (int)readTimeoutMs });

                        stopwatch.Stop();
                        // What remains becomes the next file's ReadTimeoutMs: after 1,000,000 ms
                        // spent on the first file of a 7,200,000 ms budget, the second file gets
                        // 6,200,000 ms.
                        readTimeoutMs -= stopwatch.Elapsed.TotalMilliseconds;

                        // Stops between files when the tenant is shutting down, returning as if
                        // cancelled.
                        if(tenant.IsDisposing) {
                            statistics = null;
                            return false;
                        }
                    }
                }
                finally {
                    // The reader may be a COM object; releasing it here runs whether the file loop
                    // finishes, returns early or throws.
                    if (Marshal.IsComObject(cdrReader)) Marshal.ReleaseComObject(cdrReader);
                }

                // The caller object collects the statistics while the files are read; they are
                // taken only after every file has been read.
                statistics = caller.Statistics;
            }
            finally {
                System.Threading.Interlocked.Decrement(ref CdrReaderDLL.CdrReaderThreadsCount);
            }
            return true;
        }

        /// <summary>
        /// Called by every filter setter, so StatisticsHtml goes back to the not-ready text.
        /// </summary>
        private void InvalidateCalculatedStatisticsHtml()
        {
            _statisticsHtml = StatisticsHtmlNotReady;
        }

        public string StatisticsHtml {
            get { return _statisticsHtml; }
        }

        /// <summary>
        /// Gathers the filters and context, then runs the statistics read as a tenant CDR reader
        /// task; the task writes progress and then the finished HTML table into _statisticsHtml.
        /// </summary>
        public ICommand StartCalculateStatistics
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Filters and context are read here; the task body uses these locals and does
                    // not read WebThreadContext itself.
                    CdrColumnFilter[] filters = GetFilters();
                    TenantViewModel tenant = WebThreadContext.CurrentTenantCL;
                    OriginatorViewModel currentOriginator = WebThreadContext.CurrentOriginator;
                    SupplierViewModel currentSupplier = WebThreadContext.CurrentSupplier;

                    if(!tenant.TryInvokeCdrReaderTask(() =>
                       {
                           // Resets the flag so a cancel from an earlier run does not stop this
                           // one.
                           _cancelingCdrStatisticsReading = false;
                           try {
                               CdrStatistics? statistics;
                               // The per-file callback shows the file name as progress, or returns
                               // true to stop once cancel was clicked; this mode passes no
                               // per-call callback.
                               if(!this.ReadCdr(tenant, filters, CdrReadMode.Statistics, out statistics, delegate (string cdrFileName) {
                                       if(this._cancelingCdrStatisticsReading) {
                                           return true;
                                       }
                                       _statisticsHtml = string.Format("<span>processing file {0}...</span>", Path.GetFileNameWithoutExtension(cdrFileName));
                                       return false;
                                   }, null)) {
                                   // On cancel or tenant disposal the task returns without writing
                                   // HTML, so the canceled text set by CancelCalculateStatistics
                                   // stays.
                                   return;
                               }

                               StringBuilder sb = new StringBuilder();
                               sb.Append("<table class='asvTable'>");
                               sb.AppendFormat("<tr><td style='width:220px'>Period</td><td>{0}</td></tr>", PeriodStr);
                               if(!string.IsNullOrEmpty(this.CldPrefixes)) {
                                   sb.Append("<tr><td>Filter CLD prefix</td><td>" + System.Net.WebUtility.HtmlEncode(this.CldPrefixes) + "</td></tr>");
                               }
                               if(!string.IsNullOrEmpty(this.CliPrefixes)) {
                                   sb.Append("<tr><td>Filter CLI prefix</td><td>" + System.Net.WebUtility.HtmlEncode(this.CliPrefixes) + "</td></tr>");
                               }

                               // No statistics means the reader returned none, which the table
                               // shows as zero calls.
                               if(!statistics.HasValue) {
                                   sb.Append("<tr><td>Total number of calls</td><td>0</td></tr>");
                               }
                               else {
                                   sb.AppendFormat("<tr><td>Total number of calls</td><td>{0}</td></tr>", statistics.Value.TotalNumberOfCalls);
                                   sb.AppendFormat("<tr><td>Number of connected calls</td><td>{0}</td></tr>", statistics.Value.NumberOfCompletedCalls);
                                   // Billed durations are in seconds and shown as minutes: 150 s
                                   // becomes 2.50 minutes.
                                   sb.AppendFormat("<tr><td>Originator billed duration</td><td>{0:0.00} minutes</td></tr>", statistics.Value.BilledDurationS / 60);
                                   sb.AppendFormat("<tr><td>Terminator billed duration</td><td>{0:0.00} minutes</td></tr>", statistics.Value.BilledTerminatorDurationS / 60);
                                   // Answered duration is in milliseconds, so it is divided by
                                   // 1000 and then by 60.
                                   sb.AppendFormat("<tr><td>Connected duration</td><td>{0:0.00} minutes</td></tr>", statistics.Value.AnsweredDurationMs / 1000 / 60);

                                   // An originator sees its sales as "Price", a supplier sees cost
                                   // as "Price"; only other users get sales, cost and profit.
                                   if(currentOriginator != null) {
                                       sb.AppendFormat("<tr><td>Price</td><td>{0:0.00}{1}</td></tr>", statistics.Value.Sales, tenant.BaseCurrency);
                                   }
                                   else if(currentSupplier != null) {
                                       sb.AppendFormat("<tr><td>Price</td><td>{0:0.00}{1}</td></tr>", statistics.Value.Cost, tenant.BaseCurrency);
                                   }
                                   else {
                                       sb.AppendFormat("<tr><td>Sales</td><td>{0:0.00}{1}</td></tr>", statistics.Value.Sales, tenant.BaseCurrency);
                                       sb.AppendFormat("<tr><td>Cost</td><td>{0:0.00}{1}</td></tr>", statistics.Value.Cost, tenant.BaseCurrency);
                                       string marginStr = "";
                                       // The margin is added only when cost is positive, which
                                       // avoids dividing by zero.
                                       if(statistics.Value.Cost > 0) {
                                           marginStr = string.Format(" (margin {0:0.00}%)", statistics.Value.Profit / statistics.Value.Cost * 100);
                                       }
                                       sb.AppendFormat("<tr><td>Profit</td><td>{0:0.00}{2}{1}</td></tr>", statistics.Value.Profit, marginStr, tenant.BaseCurrency);
                                   }
                                   sb.AppendFormat("<tr><td>ASR</td><td>{0:0.00}%</td></tr>", statistics.Value.ASR * 100);
                                   sb.AppendFormat("<tr><td>Cancel rate</td><td>{0:0.00}%</td><td>% of calls ended by caller side before connection</td></tr>", statistics.Value.CancelRate * 100);
                                   sb.AppendFormat("<tr><td>Caller hangup rate</td><td>{0:0.00}%</td><td>% of calls ended by caller side after connection</td></tr>", statistics.Value.CallerDisconnectionRate * 100);
                                   // ACD is in minutes and shown as minutes:seconds, e.g. 2.5
                                   // becomes "2:30".
                                   TimeSpan acdTimeSpan = TimeSpan.FromMinutes(statistics.Value.ACD);
                                   sb.AppendFormat("<tr><td>ACD</td><td>{0}:{1:D2}</td></tr>", (int)acdTimeSpan.TotalMinutes, acdTimeSpan.Seconds);
                                   sb.AppendFormat("<tr><td>Max channels count</td><td>{0}</td></tr>", statistics.Value.MaxChannelsCount);
                                   sb.AppendFormat("<tr><td>Channels count 99% percentile</td><td>{0:0.0}</td></tr>", statistics.Value.ChannelsCount99percentile);
                                   sb.AppendFormat("<tr><td>Average channels count</td><td>{0:0.0}</td></tr>", statistics.Value.AverageChannelsCount);
                               }

                               sb.Append("</table>");
                               _statisticsHtml = sb.ToString();
                           }
                           catch(System.Runtime.InteropServices.COMException ex) {
                               // This error code gets the timeout message asking for less data;
                               // any other COM error shows its own message.
                               if(ex.ErrorCode == -16012038) {
                                   _statisticsHtml = "<div style='color: red'>error: CDR request timeout expired. please decrease amount of requested CDR data</div>";
                               }
                               else {
                                   _statisticsHtml = "<span style='color: red'>error: " + ex.Message + "</span>";
                               }
                           }
                           catch(Exception ex) {
                               Logs.OnException(ex, this, "calculating CDR statistics");
                               _statisticsHtml = "<span style='color: red'>error: " + ex.Message + "</span>";
                           }
                       }))
                    {
                        // Refused when TryInvokeCdrReaderTask does not accept the task; the thrown
                        // message says another CDR reader thread is already running.
                        throw new InsufficientResourcesException("another CDR reader thread is already running, please try the attempt later");
                    }
                    // Set after the task has been handed over; the task writes its own progress
                    // and result into the same field.
                    _statisticsHtml = "<span>started calculation. please click 'refresh' to see the progress</span>";
                });
            }
        }
        
        /// <summary>
        /// Only sets the flag and the message; the running task stops at its next file, and its
        /// early return keeps this message.
        /// </summary>
        public ICommand CancelCalculateStatistics
        {
            get {
                return new DelegateCommand(() =>
                    {
                        _cancelingCdrStatisticsReading = true;
                        _statisticsHtml = "<span>operation was canceled</span>";
                    });
            }
        }

        /// <summary>
        /// Set by CancelCalculateStatistics and reset when a statistics task starts; read by that
        /// task between files.
        /// </summary>
        private bool _cancelingCdrStatisticsReading;
        private bool _saveCdrAsCsv_OnlyConnectedCalls;

        /// <summary>
        /// Called by the filter setters and by the export options; also used by OnTimer_10min when
        /// the download expires.
        /// </summary>
        private void InvalidateSaveCdrAsCsvStatusHtml()
        {
            _saveCdrAsCsvStatusHtml = SaveCdrAsCsvStatusHtml_NotReady;
        }

        /// <summary>
        /// When true, the export keeps only calls whose release cause is a 2xx code.
        /// </summary>
        public bool SaveCdrAsCsv_OnlyConnectedCalls {
            get { return _saveCdrAsCsv_OnlyConnectedCalls; }
            set
            {
                _saveCdrAsCsv_OnlyConnectedCalls = value;
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }

        /// <summary>
        /// Holds one of the CdrAsCsvMode_* strings; StartSaveCdrAsCsv throws for any other value,
        /// and an originator or supplier context replaces it.
        /// </summary>
        public string SaveCdrAsCsvMode
        {
            get { return _cdrAsCsvMode; }
            set {
                _cdrAsCsvMode = value;
                InvalidateSaveCdrAsCsvStatusHtml();
            }
        }
        public string _cdrAsCsvMode = CdrAsCsvMode_Regular;

        /// <summary>
        /// The mode names offered for selection, in the order regular, for originator, for
        /// supplier.
        /// </summary>
        public string[] SaveCdrAsCsvModes
        {
            get
            {
                return new string[] { CdrAsCsvMode_Regular, CdrAsCsvMode_ForOriginator, CdrAsCsvMode_ForSupplier };
            }
        }

        private const string CdrAsCsvMode_Regular = "regular";
        private const string CdrAsCsvMode_ForSupplier = "for supplier";
        private const string CdrAsCsvMode_ForOriginator = "for originator";
        /// <summary>
        /// Last finished export text and the UTC time it was made; both are read by OnTimer_10min
        /// and the text by CdrAsCsvGetResult.
        /// </summary>
        private string CdrAsCsv_Result;
        private DateTime? CdrAsCsv_Result_CreatedAtUtc;

        /// <summary>
        /// Drops the stored export and resets the status once it is older than
        /// SaveCdrAsCsv_DownloadLinkTimeoutM minutes, so the download link stops working.
        /// </summary>
        public void OnTimer_10min()
        {
            if(CdrAsCsv_Result != null && CdrAsCsv_Result_CreatedAtUtc.HasValue) {
                if(MainViewModel.Instance.DateTimeUtcNowNonInterrupted > this.CdrAsCsv_Result_CreatedAtUtc.Value.AddMinutes(SaveCdrAsCsv_DownloadLinkTimeoutM)) {
                    InvalidateSaveCdrAsCsvStatusHtml();
                    CdrAsCsv_Result = null;
                }
            }
        }

        private const string SaveCdrAsCsvStatusHtml_NotReady = "<span>[not ready yet, please click 'start export']</span>";
        private string _saveCdrAsCsvStatusHtml = SaveCdrAsCsvStatusHtml_NotReady;
        public string SaveCdrAsCsvStatusHtml
        {
            get { return _saveCdrAsCsvStatusHtml; }
        }

        /// <summary>
        /// Lifetime of a finished export in minutes; used both for expiry and in the link text.
        /// </summary>
        private const int SaveCdrAsCsv_DownloadLinkTimeoutM = 30;
        /// <summary>
        /// Builds the CSV text in memory as a tenant CDR reader task; progress, errors and finally
        /// a download link are written into _saveCdrAsCsvStatusHtml.
        /// </summary>
        public ICommand StartSaveCdrAsCsv
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    CdrColumnFilter[] filters = GetFilters();
                    TenantViewModel tenant = WebThreadContext.CurrentTenantCL;
                    OriginatorViewModel currentOriginator = WebThreadContext.CurrentOriginator;
                    SupplierViewModel currentSupplier = WebThreadContext.CurrentSupplier;

                    // An originator always gets the originator layout and a supplier the supplier
                    // layout; when both are set, supplier wins because it is checked last.
                    string cdrAsCsvMode = _cdrAsCsvMode;
                    if(currentOriginator != null) {
                        cdrAsCsvMode = CdrAsCsvMode_ForOriginator;
                    }
                    if(currentSupplier != null) {
                        cdrAsCsvMode = CdrAsCsvMode_ForSupplier;
                    }

                    if(!tenant.TryInvokeCdrReaderTask(() =>
                       {
                           // Resets the flag so a cancel from an earlier run does not stop this
                           // one.
                           SaveCdrAsCsv_Cancelling = false;
                           // Set when the size limit stops the export, so the COMException catch
                           // below does not replace the size message.
                           bool saveCdrAsCsvStatusHtmlSet = false;
                           try {
                               CdrStatistics? statistics;
                               CdrReadMode mode;
                               switch(cdrAsCsvMode) {
                                   case CdrAsCsvMode_Regular: mode = CdrReadMode.CdrRegularExport; break;
                                   case CdrAsCsvMode_ForOriginator: mode = CdrReadMode.CdrForOriginator; break;
                                   case CdrAsCsvMode_ForSupplier: mode = CdrReadMode.CdrForSupplier; break;
                                   default: throw new InvalidOperationException("invalid cdrAsCsvMode");
                               }

                               string currentCdrFileName = "";
                               StringBuilder sb = new StringBuilder();
                               // The configured CSV delimiter, falling back to the reader's
                               // default when the setting is empty.
                               string csvDelimiter = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, CallXml.CallXmlEngine.CsvReader.DefaultCsvDelimiter);
                               CallViewModel.DisplayMode = CallViewModel.DisplayModes.CdrForDownloadedCsv;

                               decimal totalSec = 0, totalSum = 0;

                               // Header row; originator and supplier layouts share the same
                               // columns, and the rate column title includes the tenant's base
                               // currency.
                               switch(cdrAsCsvMode) {
                                   case CdrAsCsvMode_ForOriginator:
                                   case CdrAsCsvMode_ForSupplier:
                                       sb.AppendFormat("Destroyed Time{0}CLD{0}CLD description{0}SIP status code{0}Billed Duration (sec){0}Billed Rate ({1}/min)\r\n", csvDelimiter, tenant.BaseCurrency);
                                       break;
                                   case CdrAsCsvMode_Regular:
                                       sb.AppendFormat("Destroyed Time{0}CLI{0}CLD{0}CLD description{0}SIP status code{0}Billed Duration (sec){0}Originator Rate ({1}/min){0}Terminator Rate ({1}/min){0}Originator ID{0}Terminator ID\r\n", csvDelimiter, tenant.BaseCurrency);
                                       break;
                               }

                               int callsCounter = 0;

                               // The file callback records the file name for progress and stops
                               // the read between files when cancel was clicked; the call callback
                               // writes one CSV row per call.
                               if(!this.ReadCdr(tenant, filters, mode, out statistics, delegate (string cdrFileName) {
                                       currentCdrFileName = Path.GetFileNameWithoutExtension(cdrFileName);
                                       return SaveCdrAsCsv_Cancelling;
                                   }, delegate (CallViewModel call) {
                                       // Returning false here means the row is not written and
                                       // cancel is passed back to the reader.
                                       if(SaveCdrAsCsv_Cancelling) {
                                           return false;
                                       }

                                       // Keeps only 2xx release causes: 200 / 100 is 2 and the
                                       // call is written, 486 / 100 is 4 and the call is skipped
                                       // by returning true, so reading goes on.
                                       if(SaveCdrAsCsv_OnlyConnectedCalls) {
                                           if(((int)call.SipCallReleaseCause / 100) != 2) {
                                               return true;
                                           }
                                       }

                                       // The status is updated when the counter is 0, 373, 746 and
                                       // so on before the increment, so it shows 1, 374, 747
                                       // calls; the size is sb.Length in characters shown as MB.
                                       if((callsCounter++ % 373) == 0) {
                                           _saveCdrAsCsvStatusHtml = string.Format("<span>processing file {0}... exported {1} calls, {2:0.0}MB ({3}MB max. limit)</span>",
                                               currentCdrFileName, callsCounter, sb.Length / 1024f / 1024f, 1024);
                                       }

                                       switch(cdrAsCsvMode) {
                                           case CdrAsCsvMode_Regular:
                                               // Billed seconds are minutes times 60, rounded with
                                               // decimal Math.Round (to even on .5): 1.51 minutes
                                               // becomes 90.6 and then 91 s.
                                               decimal billedDurationS_regular = Math.Round(call.BilledDurationInMinutes * 60);
                                               // Rows are formatted with the en-US culture, so
                                               // dates and rates come out the same whatever the
                                               // server culture.
                                               sb.AppendFormat(StaticObjects.CultureInfoEnUs, "{1:yyyy-MM-dd HH:mm:ss}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7:0.0000}{0}{8:0.0000}{0}{9}{0}{10}\r\n", csvDelimiter,
                                                   call.DateDestroyed, call.CallerId, call.CalledId, call.CalledIdDescription, (int)call.SipCallReleaseCause, billedDurationS_regular,
                                                   call.BilledRatePerMinute, call.TerminatorRatePerMinute, call.OriginatorId, call.TerminatorId);
                                               break;
                                           case CdrAsCsvMode_ForOriginator:
                                               decimal billedDurationS_forOriginator = Math.Round(call.BilledDurationInMinutes * 60);
                                               totalSec += billedDurationS_forOriginator;
                                               // Totals use the rounded seconds: 91 s at 0.06 per
                                               // minute adds 91 and 0.091 to the two totals.
                                               totalSum += billedDurationS_forOriginator * call.BilledRatePerMinute / 60;
                                               sb.AppendFormat(StaticObjects.CultureInfoEnUs, "{1:yyyy-MM-dd HH:mm:ss}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6:0.0000}\r\n", csvDelimiter,
                                                   call.DateDestroyed, call.CalledId, call.CalledIdDescription, (int)call.SipCallReleaseCause, billedDurationS_forOriginator,
                                                   call.BilledRatePerMinute);
                                               break;
                                           case CdrAsCsvMode_ForSupplier:
                                               // The supplier layout bills from the terminator
                                               // duration and terminator rate, not the originator's
                                               // values.
                                               decimal billedDurationS_forSupplier = Math.Round(call.BilledTerminatorDurationInMinutes2 * 60);
                                               totalSec += billedDurationS_forSupplier;
                                               totalSum += billedDurationS_forSupplier * call.TerminatorRatePerMinute / 60;
                                               sb.AppendFormat(StaticObjects.CultureInfoEnUs, "{1:yyyy-MM-dd HH:mm:ss}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6:0.0000}\r\n", csvDelimiter,
                                                   call.DateDestroyed, call.CalledId, call.CalledIdDescription, (int)call.SipCallReleaseCause, billedDurationS_forSupplier,
                                                   call.TerminatorRatePerMinute);
                                               break;
                                       }

                                       // Past the size cap the message is set, the flag marks it
                                       // as final, and false is returned so the reader stops.
                                       if(sb.Length > MaxDownloadedCsvSize) {
                                           saveCdrAsCsvStatusHtmlSet = true;
                                           _saveCdrAsCsvStatusHtml = "<div style='color: red'>error: data size is too big for CSV downloading (max " + 1024 + " MB). please decrease amount of requested CDR data</div>";
                                           return false;
                                       }

                                       return true;
                                   }))
                               {
                                   // On cancel or tenant disposal no result is stored and the
                                   // current status text stays.
                                   return;
                               }


                               // Only the originator and supplier layouts end with a total line of
                               // seconds and amount.
                               switch(cdrAsCsvMode) {
                                   case CdrAsCsvMode_ForOriginator:
                                   case CdrAsCsvMode_ForSupplier:
                                       sb.AppendFormat("Total: {0} seconds, {1} {2}\r\n", totalSec, totalSum, tenant.BaseCurrency);
                                       break;
                               }

                               // The result and its time are stored together; OnTimer_10min uses
                               // the time to expire the result.
                               CdrAsCsv_Result = sb.ToString();
                               CdrAsCsv_Result_CreatedAtUtc = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;
                               // The link calls the web API that returns CdrAsCsvGetResult, and
                               // shows the lifetime in minutes and the size in MB.
                               _saveCdrAsCsvStatusHtml = string.Format("<span><a href=\"javascript:s3_executeWebApiGet_download('/API/MainViewModel/CdrStatistics/CdrAsCsvGetResult', 'CDR.csv');\">download as CSV ({1:0.0}MB)</a> (the link is available for {0} minutes)</span>",
                                   SaveCdrAsCsv_DownloadLinkTimeoutM, CdrAsCsv_Result.Length / 1024f / 1024f);
                           }
                           catch(System.Runtime.InteropServices.COMException ex) {
                               // Keeps the size-limit message when the reader ends with an error
                               // after the callback returned false.
                               if(saveCdrAsCsvStatusHtmlSet) {
                                   return;
                               }
                               // Two error codes get their own messages, a timeout and an abort;
                               // others show the exception text.
                               if(ex.ErrorCode == -16012038) {
                                   _saveCdrAsCsvStatusHtml = "<div style='color: red'>error: CDR request timeout expired. please decrease amount of requested CDR data</div>";
                               }
                               else if(ex.ErrorCode == -16012039) {
                                   _saveCdrAsCsvStatusHtml = "<span>CDR loading was aborted</span>";
                               }
                               else {
                                   _saveCdrAsCsvStatusHtml = "<span style='color: red'>error: " + ex.Message + "</span>";
                               }
                           }
                           catch(Exception ex) {
                               Logs.OnException(ex, this, "calculating CDR statistics");
                               _saveCdrAsCsvStatusHtml = "<span style='color: red'>error: " + ex.Message + "</span>";
                           }
                       }))
                    {
                        // Refused when TryInvokeCdrReaderTask does not accept the task; no export
                        // starts.
                        throw new InsufficientResourcesException("another CDR reader thread is already running, please try the attempt later");
                    }
                    // Set after the task has been handed over; the task's own progress and result
                    // messages replace it.
                    _saveCdrAsCsvStatusHtml = "<span>enqueued export procedure. please click 'refresh' to see the progress</span>";
                });
            }
        }

        /// <summary>
        /// Sets the message and then the flag; the task sees the flag at its next file or call and
        /// returns without writing a new status.
        /// </summary>
        public ICommand CancelSaveCdrAsCsv
        {
            get {
                return new DelegateCommand(() =>
                    {
                        _saveCdrAsCsvStatusHtml = "<span>cancelling..</span>";
                        SaveCdrAsCsv_Cancelling = true;
                    });
            }
        }

        /// <summary>
        /// Set by CancelSaveCdrAsCsv and reset when an export task starts; read by both export
        /// callbacks.
        /// </summary>
        private bool SaveCdrAsCsv_Cancelling;

        /// <summary>
        /// Compared with StringBuilder.Length, so the 1024 MB cap counts characters, not encoded
        /// bytes.
        /// </summary>
        private const int MaxDownloadedCsvSize = 1024*1024*1024;

        /// <summary>
        /// Returns the last finished export text, or null when none was made or it has expired.
        /// </summary>
        public string CdrAsCsvGetResult()
        {
            return this.CdrAsCsv_Result;
        }

    }
#pragma warning restore 1591 // Missing XML comment for publicly visible type or member
}
