/*
 * Runs a cost comparison of selected pricelists against an imported CDR set and reports progress
 * as HTML status text. The PricelistsForAnalysis getter keeps a selection dictionary in step with
 * MainViewModel's destination sets and tariffs. Start checks the chosen CDR set, then queues a
 * tenant task that passes each file to a CDR reader together with a RatesCdrAnalyserCaller. That
 * caller snapshots the selected pricelists and their rates, serves them to the reader by index,
 * and takes back the total costs through Report. Changing the CDR set or starting again calls
 * InvalidateResults, which requests cancellation and clears earlier totals.
 */
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Runtime.InteropServices;

namespace SeldaLix.Softswitch
{
    public class RatesAnalyser
    {
        /// <summary>
        /// Setting this starts nothing; it resets the status and the totals, because totals
        /// computed for the previous set would no longer match it.
        /// </summary>
        public string ImportedCdrSetId
        {
            get
            {
                return _importedCdrSetId;
            }
            set
            {
                _importedCdrSetId = value;
                InvalidateResults();
            }
        }
        private string _importedCdrSetId;
        
        public IEnumerable<PricelistForAnalysis> PricelistsForAnalysis
        {
            get
            {
                // Both collections are merged and keyed by PricelistId; two distinct entries
                // sharing an id make ToDictionary throw.
                var pricelists = MainViewModel.Instance.Pricelists.DestinationSets.Union(MainViewModel.Instance.Pricelists.Tariffs).ToDictionary(x => x.PricelistId, x => x);
                foreach (var p in pricelists.Values)
                {
                    // New pricelists start unselected, while existing entries are kept, so a
                    // user's Selected choice and last TotalCost survive repeated reads of this
                    // property.
                    if (!_pricelistsForAnalysis.ContainsKey(p.PricelistId))
                    {
                        _pricelistsForAnalysis.Add(p.PricelistId,
                            new PricelistForAnalysis() { Selected = false, PricelistId = p.PricelistId, Pricelist = p });
                    }
                }
                // Keys are copied with ToList because removing from a dictionary while enumerating
                // its own Keys would throw.
                foreach (var k in _pricelistsForAnalysis.Keys.ToList())
                {
                    if (!pricelists.ContainsKey(k))
                    {
                        _pricelistsForAnalysis.Remove(k);
                    }
                }
                return _pricelistsForAnalysis.Values.OrderBy(x => x.PricelistId);
            }
        }
        /// <summary>
        /// Keyed by PricelistId; it holds selections and results between requests and only gains or
        /// loses entries when PricelistsForAnalysis is read.
        /// </summary>
        internal Dictionary<string, PricelistForAnalysis> _pricelistsForAnalysis = new Dictionary<string, PricelistForAnalysis>();
        
        public string StatusHtml { get; set; }
        private const string StatusHtml_NotLoadedYet = "results are not ready yet";
        private const int E_READ_TIMEOUT_EXPIRED = -16012038;
        
        /// <summary>
        /// Going through Cancel sets Canceling if it is not already set, so a running task stops
        /// after its current file; StatusHtml is then overwritten, replacing Cancel's
        /// "cancelling..." text.
        /// </summary>
        internal void InvalidateResults()
        {
            Cancel.Execute(null);
            StatusHtml = StatusHtml_NotLoadedYet;
            foreach (var pa in _pricelistsForAnalysis.Values)
            {
                pa.TotalCost = null;
            }
        }
        private bool Canceling { get; set; }

        public ICommand Start
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertReadAccessForWebAPI();
                    InvalidateResults();
                    // Tenant and admin flag are read here, on the request's thread, so the queued
                    // lambda uses this request's values instead of reading WebThreadContext
                    // itself.
                    var tenant = WebThreadContext.CurrentTenantCL;
                    var amIAdmin = WebThreadContext.CurrentUserIsAdmin;
                    ImportedCdrSetViewModel selectedCdrSet = null;
                    if (!string.IsNullOrEmpty(_importedCdrSetId))
                    {
                        selectedCdrSet = MainViewModel.Instance.ImportedCdrSets.ImportedCdrSets.FirstOrDefault(x => x.ImportedCdrSetId == _importedCdrSetId);
                    }
                    if (selectedCdrSet == null)
                        throw new ArgumentException("please select CDR set");
                    // File names are copied into an array now, so the task reads the file list as
                    // it stood when Start ran.
                    var files = selectedCdrSet.Files.Select(x => x.FullFileName).ToArray();
                    // A false result is treated as another reader already running, and Start
                    // throws to its caller.
                    if (tenant.TryInvokeCdrReaderTask(() =>
                    {
                        // Cleared inside the task because the InvalidateResults call in Start has
                        // just set Canceling through Cancel.
                        Canceling = false;
                        try
                        {
                            var sw = Stopwatch.StartNew();
                            var cdrReader = CdrReaderDLL.InstantiateCdrReader();
                            var cdrStatisticsAggregator = new CdrReaderDLL.CdrReaderCaller(null, null);
                            // Built when the task runs, so the pricelist selection and the rates
                            // are snapshotted at that moment, not when Start was invoked.
                            var ratesCdrAnalyser = new RatesCdrAnalyserCaller(this);
                            bool foundAnyCdr = false;
                            try
                            {
                                // One budget is shared by all files: 36,000,000 ms for admins,
                                // 3,600,000 ms for others. Each file's elapsed time is subtracted,
                                // so a first file taking 600,000 ms leaves 3,000,000 ms for the
                                // next one.
                                double remainingTimeout = (amIAdmin ? 10 : 1 /*hours*/) * 60 /*minutes*/ * 60 /*seconds*/ * 1000d;
                                foreach (var cdrFileName in files)
                                {
                                    Logs.WriteToLog(LogModule.web, null, LogLevel.Debug,
                                        ">> cdrReader.Read() cdrFileName = '{0}'",
                                        cdrFileName);
                                    StatusHtml =
                                        $"<span>processing file {System.IO.Path.GetFileNameWithoutExtension(cdrFileName)}...</span>";
                                    var swFile = Stopwatch.StartNew();
                                    cdrReader.Read(StaticObjects.DefaultSettings,
                                        cdrStatisticsAggregator,
                                        new CdrReaderParameters()
                                        {
                                            CsvFileName = cdrFileName,
                                            SelectedColumnNames = null,
                                            CalculateStatistics = false,
                                            ReadTimeoutMs = (int)remainingTimeout,
                                            ReadCalls = false,
                                            RatesCdrAnalyserCaller = ratesCdrAnalyser
                                        });
                                    // Set only after Read returns without throwing, so it means a
                                    // file was read, not that the file held any calls.
                                    foundAnyCdr = true;
                                    swFile.Stop();
                                    remainingTimeout -= swFile.Elapsed.TotalMilliseconds;
                                    // This class checks the flag only between files; a file that
                                    // is already being read is not interrupted here.
                                    if (Canceling)
                                    {
                                        break;
                                    }
                                }
                                if (foundAnyCdr)
                                {
                                    // Called only when at least one Read completed; if an
                                    // exception leaves the loop, this call is skipped and the
                                    // finally block still releases the reader.
                                    cdrReader.ReportToRatesCdrAnalyser();
                                }
                            }
                            finally
                            {
                                if (Marshal.IsComObject(cdrReader)) Marshal.ReleaseComObject(cdrReader);
                            }
                            sw.Stop();
                            if (foundAnyCdr)
                            {
                                StatusHtml =
                                    $"<span>ready. completed in {sw.Elapsed.TotalMinutes:0.0} minutes</span>";
                            }
                            else
                            {
                                StatusHtml = $"<span>no CDR files found</span>";
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException com)
                        {
                            // The error code is compared with E_READ_TIMEOUT_EXPIRED to show a
                            // dedicated message; any other COM error shows its own message text.
                            if (com.ErrorCode == E_READ_TIMEOUT_EXPIRED)
                            {
                                StatusHtml =
                                    $"<div style='color: red'>error: CDR request timeout expired. please decrease amount of requested CDR data</div>";
                            }
                            else
                            {
                                StatusHtml =
                                    $"<span style='color: red'>error: " +
                                    com.Message + "</span>";
                            }
                        }
                        catch (Exception exc)
                        {
                            // Non-COM exceptions are logged and shown, while COM exceptions only
                            // set StatusHtml.
                            Logs.OnException(exc, this,
                                "calculating CDR statistics", true);
                            StatusHtml =
                                $"<span style='color: red'>error: " +
                                exc.Message + "</span>";
                        }
                    }))
                    {
                        StatusHtml = "enqueued comparison procedure. waiting for execution.";
                    }
                    else
                    {
                        // After a refused enqueue, Canceling stays true until a later task clears
                        // it at its start.
                        Canceling = true;
                        throw new InsufficientResourcesException("another CDR reader thread is already running, please try the attempt later");
                    }
                });
            }
        }
        public ICommand Cancel
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertReadAccessForWebAPI();
                    // Repeat calls leave the status unchanged; clearing the flag is left to the
                    // next task that starts.
                    if (!Canceling)
                    {
                        Canceling = true;
                        StatusHtml = "cancelling...";
                    }
                });
            }
        }

        /// <summary>
        /// One table row: the selection flag, the last computed total and the rate snapshot the
        /// reader indexes into.
        /// </summary>
        public class PricelistForAnalysis : IDataElementForHtmlTable

        {

            public string PricelistId { get; set; }
            public bool Selected { get; set; }
            /// <summary>
            /// Null means no result yet, and string interpolation renders it as an empty cell.
            /// </summary>
            public double? TotalCost { get; set; }
            public PricelistViewModel Pricelist { get; set; }
            public List<PricelistRateViewModel> RatesList { get; set; }
            string IDataElementForHtmlTable.HtmlTableHeader
            {
                get
                {
                    return "<tr><th>PricelistId</th><th>Select for comparison</th><th>Total cost</th></tr>";
                }
            }
            string IDataElementForHtmlTable.HtmlTableRow
            {
                get
                {
                    return $"<tr><td>{this.PricelistId}</td><td><s3CheckBox value='Selected' /></td><td>{this.TotalCost}</td></tr>";
                }
            }
            string IDataElementForHtmlTable.Id
            {
                get
                {
                    return this.PricelistId;
                }
            }
        }

        /// <summary>
        /// Serves pricelists and rates to the CDR reader by integer index and takes back one total
        /// per pricelist index.
        /// </summary>
        private class RatesCdrAnalyserCaller : IRatesCdrAnalyserCaller
        {
            public RatesCdrAnalyserCaller(RatesAnalyser ra)
            {
                // Only selected pricelists, in dictionary value order, which need not match the
                // PricelistId order of PricelistsForAnalysis; every pricelistIndex refers to this
                // list.
                _pricelists = ra._pricelistsForAnalysis.Values.Where(x => x.Selected).ToList();

                // RatesList is rebuilt for every pricelist, selected or not, so the rate indexes
                // match the RatesByPrefix values as they stand when the task runs.
                foreach (var pa in ra._pricelistsForAnalysis.Values)
                {
                    pa.RatesList = pa.Pricelist.RatesByPrefix.Values.ToList();
                }
            }
            List<PricelistForAnalysis> _pricelists;
            public void GetPricelistRate(int pricelistIndex, int rateIndex, out string prefix, out double ratePerSecond)
            {
                var pr = _pricelists[pricelistIndex].RatesList[rateIndex];
                prefix = pr.Prefix;
                // Converts the per-minute rate, so 1.2 per minute becomes 0.02 per second.
                ratePerSecond = (double)pr.RatePerMinute / 60d;
            }

            public int GetPricelistRatesCount(int pricelistIndex)
            {
                // The count comes from the RatesList snapshot that GetPricelistRate indexes.
                return _pricelists[pricelistIndex].RatesList.Count;
            }

            public int GetPricelistsCount()
            {
                return _pricelists.Count;
            }

            public void Report(int pricelistIndex, double totalCost)
            {
                // Writes into the shared PricelistForAnalysis object, so the total appears in the
                // rendered table until InvalidateResults clears it.
                _pricelists[pricelistIndex].TotalCost = totalCost;
            }
        }
    }
}
