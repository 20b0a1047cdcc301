/*
 * Builds a per-prefix comparison of current per-minute rates across pricelists.
 * RatesStatisticsViewModel holds the filters: side, routing group, prefix, maximum rate and row
 * limit. Its Rates getter picks the matching pricelists, collects their distinct prefixes, asks
 * every pricelist for its rate on each prefix and hands each group to AggregateRateInfo.
 * AggregateRateInfo sorts the current rates, drops those above the maximum, records the minimum
 * and builds linked HTML. When nothing survives, its RatesInfoHtml stays null and the getter
 * discards it. The result is sorted by minimum rate and cut to the row limit.
 */
using System;
using System.Security;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.Text;
using SeldaLix.WebServer;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Statistical view of pricelist rates
    /// </summary>
    public class RatesStatisticsViewModel
    {
        /// <summary>
        /// Compared against each pricelist's AppliedTo, so a value outside AppliesToValues matches
        /// no pricelist and yields an empty result.
        /// </summary>
        private string _appliesTo = "terminator";
        public string AppliesTo { get { return this._appliesTo; } set { this._appliesTo = value; } }

        public IEnumerable<string> AppliesToValues
        {
            get
            {
                return new string[] { "originator", "terminator" };
            }
        }

        /// <summary>
        /// Routing group ID, filter rates for selected routing group
        /// </summary>
        public string RoutingGroupId { get; set; }

        /// <summary>
        /// Prefix filter
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Max acceptable rate. The rows with higher minimal value will be filtered out.
        /// </summary>
        public decimal? MaxRate { get; set; }

        /// <summary>
        /// Get or set number of items to display
        /// </summary>
        public int NumberOfItemsToDisplay
        {
            get
            {
                return this._numberOfItemsToDisplay;
            }
            set
            {
                // Values outside 2..1999 are ignored silently, so setting 1 or 2000 keeps the
                // previous limit, which starts at 200.
                if (value > 1 && value < 2000)
                    this._numberOfItemsToDisplay = value;
            }
        }

        private int _numberOfItemsToDisplay = 200;

        /// <summary>
        /// Returns rates aggregated from all pricelists, plus "Pricelists" string showing source pricelitsts
        /// </summary>
        public IEnumerable<AggregateRateInfo> Rates
        {
            get
            {
                var pricelists = MainViewModel.Instance.Pricelists.PricelistsForAllTenants.Where(x => x.AppliedTo == this._appliesTo);
                // Non-admin users see only pricelists of their own tenant; admins see every
                // tenant's pricelists.
                if (!WebThreadContext.CurrentUserIsAdmin)
                    pricelists = pricelists.Where(x => x.TenantId == WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
                if (!string.IsNullOrEmpty(this.RoutingGroupId))
                {
                    var rg = MainViewModel.Instance.RoutingGroups.RoutingGroups.FirstOrDefault(x=>x.RoutingGroupId == this.RoutingGroupId);
                    // An unknown routing group id throws instead of yielding an empty list.
                    if(rg == null)
                        throw new Exception("Routing group is not found");
                    // Keeps a pricelist when any item of the routing group references its id.
                    pricelists = pricelists.Where(pricelist => rg.Items.Any(item => item.PricelistId == pricelist.PricelistId));
                }
                // Materialised once because it is enumerated again for every prefix below; a
                // deferred query would rerun all filters each time.
                var pricelistsList = pricelists.ToList();
                HashSet<string> prefixes = new HashSet<string>();
                foreach (var pricelist in pricelistsList)
                {
                    foreach (var rate in pricelist.RatesByPrefix.Values)
                    {
                        // The prefix filter is a leading match: with Prefix "44", rate prefixes
                        // "44" and "441" are kept but "4" is not.
                        if (!string.IsNullOrEmpty(this.Prefix))
                        {
                            if (!rate.Prefix.StartsWith(this.Prefix))
                                continue;
                        }

                        if (!prefixes.Contains(rate.Prefix))
                            prefixes.Add(rate.Prefix);
                    }
                }

                var v = new List<AggregateRateInfo>();
                
                foreach (var prefix in prefixes)
                {
                    var rates = new LinkedList<PricelistRateViewModel>();

                    foreach (var pricelist in pricelistsList)
                    {
                        // A pricelist that returns no rate for this prefix contributes nothing to
                        // the group.
                        var rate = pricelist.GetRate(prefix, true);
                        if (rate != null)
                            rates.AddLast(rate);
                    }

                    if (rates.Count > 0)
                    {
                        var x = new AggregateRateInfo(prefix, rates, this.MaxRate);
                        // A null RatesInfoHtml means every rate in the group lacked a current
                        // value or exceeded MaxRate.
                        if (x.RatesInfoHtml != null)
                            v.Add(x);
                    }
                }

                // Ascending by the cheapest accepted rate, then truncated, so the row limit drops
                // the most expensive prefixes.
                return v.OrderBy(x => x.MinRate).Take(this._numberOfItemsToDisplay);
            }
        }
    }

    /// <summary>
    /// Represents aggregate information about rate
    /// </summary>
    public class AggregateRateInfo : IDataElementForHtmlTable
    {
        public string Prefix { get; set; }
        public string Description { get; set; }
        public decimal MinRate { get; set; }
        public string RatesInfoHtml { get; set; }

        /// <summary>
        /// Example: current rates 0.02, 0.05 and 0.10 with a max of 0.06 give MinRate 0.02 and two
        /// links numbered LCR#1 and LCR#2. The 0.10 rate is skipped and n does not advance for it.
        /// Rates with no current value never enter the loop.
        /// </summary>
        public AggregateRateInfo(string prefix, LinkedList<PricelistRateViewModel> rates, decimal? filterMaxRate)
        {
            decimal? minRateForCurrentPrefix = null;
            var sb = new StringBuilder();
            int n = 1;
            // RatePerMinuteNow is read once per rate and reused for the null filter, the ascending
            // sort and the output.
            foreach (var x in rates.Select(r => new { r = r, ratePerMinuteNow = r.RatePerMinuteNow }).Where(a => a.ratePerMinuteNow != null).OrderBy(a => a.ratePerMinuteNow).Select(a => new { r = a.r, ratePerMinuteNow = a.ratePerMinuteNow }))
            {

                // Description is taken before the max-rate filter, so the last rate in sort order
                // with a description wins, even one that is later skipped.
                if (!string.IsNullOrEmpty(x.r.Description))
                    this.Description = x.r.Description;
                var ratePerMinuteNow = x.ratePerMinuteNow.Value;
                if (filterMaxRate != null && ratePerMinuteNow> filterMaxRate)
                    continue;

                if (minRateForCurrentPrefix == null || ratePerMinuteNow < minRateForCurrentPrefix.Value)
                    minRateForCurrentPrefix = ratePerMinuteNow;

                if (sb.Length != 0)
                    sb.Append(", ");


                // Pricelist id and URL are HTML-encoded; the rate is printed with four decimals,
                // for example 0.0200.
                sb.AppendFormat("<a href='{2}' title='LCR#{3}: {1}'>{1}</a>: {0:0.0000}", ratePerMinuteNow, HttpUtility.HtmlEncode(x.r._pricelist.PricelistId), HttpUtility.HtmlEncode(x.r._pricelist.Url), n);
                n++;
            }
            // On this early return Prefix and RatesInfoHtml stay null and MinRate stays 0, and the
            // caller relies on the null RatesInfoHtml to discard the object.
            if (minRateForCurrentPrefix == null)
                return;
            this.MinRate = minRateForCurrentPrefix.Value;
            this.RatesInfoHtml = sb.ToString();
            this.Prefix = prefix;
        }

        #region IDataElementForHtmlTable implementation

        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                return @"<tr><th>Prefix</th><th>Description</th><th>Rates</th></tr>";
            }
        }

        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                // RatesInfoHtml is inserted unencoded because it is already markup whose variable
                // parts were encoded when it was built.
                return string.Format(@"<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", HttpUtility.HtmlEncode(this.Prefix), HttpUtility.HtmlEncode(this.Description), this.RatesInfoHtml);
            }
        }

        string IDataElementForHtmlTable.Id
        {
            get
            {
                // Unique within one result, since prefixes come from a HashSet.
                return this.Prefix;
            }
        }

        #endregion
    }
}
