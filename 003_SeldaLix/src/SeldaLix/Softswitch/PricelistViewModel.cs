using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A price list (tariff or destination set): rates keyed by called number prefix. A number is rated by
    /// the rate of its longest matching prefix.
    /// </summary>
    public class PricelistViewModel : IDataElementForHtmlTable
    {
        readonly PricelistsViewModel _pricelists;
        public string PricelistId { get; set; }
        public string TenantId { get; set; }
        /// <summary>
        /// "originator" for tariffs, "terminator" for destination sets.
        /// </summary>
        public string AppliedTo { get; set; } = PricelistsViewModel.AppliedTo_Terminator;

        public readonly Dictionary<string, PricelistRateViewModel> RatesByPrefix = new Dictionary<string, PricelistRateViewModel>();

        public PricelistViewModel(PricelistsViewModel pricelists)
        {
            _pricelists = pricelists;
        }

        public bool IsTariff => AppliedTo == PricelistsViewModel.AppliedTo_Originator;

        public string Url => (IsTariff ? "/TariffDetails.html?id=" : "/DestinationSetDetails.html?id=") + HttpUtility.UrlEncode(PricelistId);

        public override string ToString() => PricelistId;

        /// <summary>
        /// The rate of the longest prefix of cld; null when there is none and allowNoRate is set, else it throws.
        /// </summary>
        public PricelistRateViewModel GetRate(string cld, bool allowNoRate)
        {
            cld = cld ?? "";
            lock (RatesByPrefix)
            {
                for (int len = cld.Length; len >= 0; len--)
                {
                    if (RatesByPrefix.TryGetValue(cld.Substring(0, len), out PricelistRateViewModel rate))
                        return rate;
                }
            }
            if (allowNoRate)
                return null;
            throw new InvalidOperationException(string.Format("no rate for CLD '{0}' in price list '{1}'", cld, PricelistId));
        }

        void OnEdited()
        {
            _pricelists?.OnPricelistEdited(this);
        }

        internal void OnRateEdited(PricelistRateViewModel rate)
        {
            OnEdited();
        }

        internal void ChangeRatePrefix(PricelistRateViewModel rate, string newPrefix)
        {
            lock (RatesByPrefix)
            {
                if (RatesByPrefix.ContainsKey(newPrefix))
                    throw new ArgumentException(string.Format("rate with prefix '{0}' already exists", newPrefix));
                RatesByPrefix.Remove(rate._prefix);
                rate._prefix = newPrefix;
                RatesByPrefix.Add(newPrefix, rate);
            }
        }

        internal void RemoveRate(PricelistRateViewModel rate)
        {
            lock (RatesByPrefix)
                RatesByPrefix.Remove(rate._prefix);
            OnEdited();
        }

        #region xml
        public XElement ToXml()
        {
            var e = new XElement("pricelist",
                new XAttribute("id", PricelistId ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("appliedTo", AppliedTo ?? ""));
            lock (RatesByPrefix)
                foreach (var r in RatesByPrefix.Values.OrderBy(x => x._prefix))
                    e.Add(r.ToXml());
            return e;
        }

        public static PricelistViewModel FromXml(PricelistsViewModel pricelists, XElement e)
        {
            var p = new PricelistViewModel(pricelists)
            {
                PricelistId = (string)e.Attribute("id"),
                TenantId = (string)e.Attribute("tenantId") ?? "",
                AppliedTo = (string)e.Attribute("appliedTo") ?? PricelistsViewModel.AppliedTo_Terminator,
            };
            foreach (var x in e.Elements("r"))
            {
                var r = PricelistRateViewModel.FromXml(p, x);
                p.RatesByPrefix[r._prefix] = r;
            }
            return p;
        }
        #endregion

        #region web UI
        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            // A price list used by a routing group item or a service plan is not deleted.
            if (MainViewModel.Instance.RoutingGroups.RoutingGroupsForAllTenants.Any(rg => rg.TenantId == TenantId && rg.Items.Any(i => i.PricelistId == PricelistId)))
                throw new ApplicationException(string.Format("price list '{0}' is used in a routing group", PricelistId));
            if (MainViewModel.Instance.ServicePlans.ServicePlansForAllTenants.Any(sp => sp.TenantId == TenantId && sp.PricelistId == PricelistId))
                throw new ApplicationException(string.Format("price list '{0}' is used in a service plan", PricelistId));
            _pricelists.RemovePricelist(this);
        });

        readonly PricelistRateViewModel _newRate = new PricelistRateViewModel(null);
        public PricelistRateViewModel NewRate => _newRate;

        public ICommand AddNewRate => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var prefix = (_newRate._prefix ?? "").Trim();
            lock (RatesByPrefix)
            {
                if (RatesByPrefix.ContainsKey(prefix))
                    throw new ArgumentException(string.Format("rate with prefix '{0}' already exists", prefix));
                RatesByPrefix.Add(prefix, new PricelistRateViewModel(this) { _prefix = prefix, _description = _newRate._description, _ratePerMinute = _newRate._ratePerMinute, _enabled = true });
            }
            OnEdited();
            _newRate._prefix = "";
            _newRate._description = "";
        });

        public ICommand DeleteAllRates => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            lock (RatesByPrefix)
                RatesByPrefix.Clear();
            OnEdited();
        });

        public int RatesCount { get { lock (RatesByPrefix) return RatesByPrefix.Count; } }
        public int RatesForWebUi_DisplayCount { get; set; } = 100;
        public string RatesForWebUi_FilterPrefix { get; set; }
        public string RatesForWebUi_FilterDescription { get; set; }

        IEnumerable<PricelistRateViewModel> FilteredRates
        {
            get
            {
                List<PricelistRateViewModel> rates;
                lock (RatesByPrefix)
                    rates = RatesByPrefix.Values.ToList();
                IEnumerable<PricelistRateViewModel> r = rates;
                if (!string.IsNullOrEmpty(RatesForWebUi_FilterPrefix))
                    r = r.Where(x => x._prefix.StartsWith(RatesForWebUi_FilterPrefix));
                if (!string.IsNullOrEmpty(RatesForWebUi_FilterDescription))
                    r = r.Where(x => (x._description ?? "").IndexOf(RatesForWebUi_FilterDescription, StringComparison.OrdinalIgnoreCase) >= 0);
                return r.OrderBy(x => x._prefix);
            }
        }

        public IEnumerable<PricelistRateViewModel> RatesForWebUi => FilteredRates.Take(RatesForWebUi_DisplayCount).ToList();

        public decimal? ModifyFilteredRates_AddAbsolute { get; set; }
        public decimal? ModifyFilteredRates_AddPercents { get; set; }

        /// <summary>
        /// Adds the absolute value and then the percents to the rates the filters select.
        /// </summary>
        public ICommand ModifyFilteredRates => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            foreach (var r in FilteredRates)
            {
                var v = r._ratePerMinute + (ModifyFilteredRates_AddAbsolute ?? 0);
                v = v * (1 + (ModifyFilteredRates_AddPercents ?? 0) / 100);
                r._ratePerMinute = v;
            }
            OnEdited();
        });

        /// <summary>
        /// The rates as CSV: prefix, description, rate per minute, enabled, effective from (yyMMdd).
        /// </summary>
        public string RatesCsvData()
        {
            var delim = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, ",");
            var sb = new StringBuilder();
            sb.AppendFormat("Prefix{0}Description{0}Rate per minute{0}Enabled{0}Effective from\r\n", delim);
            List<PricelistRateViewModel> rates;
            lock (RatesByPrefix)
                rates = RatesByPrefix.Values.OrderBy(x => x._prefix).ToList();
            foreach (var r in rates)
                sb.AppendFormat("{1}{0}{2}{0}{3}{0}{4}{0}{5}\r\n", delim, r._prefix, (r._description ?? "").Replace(delim, " "),
                    r._ratePerMinute.ToString(StaticObjects.CultureInfoEnUs), r._enabled ? "1" : "0",
                    r._effectiveFrom?.ToString("yyMMdd", StaticObjects.CultureInfoEnUs) ?? "");
            return sb.ToString();
        }

        public bool UploadRatesCsvFile_SkipHeaders { get; set; } = true;
        public bool UploadRatesCsvFile_OverwritePeriodX { get; set; }
        public string UploadRatesCsvFile_PrefixColumnIndex { get; set; } = "1";
        public string UploadRatesCsvFile_RateColumnIndex { get; set; } = "2";
        public string UploadRatesCsvFile_DescriptionColumnIndex { get; set; } = "";
        public string UploadRatesCsvFile_EnabledColumnIndex { get; set; } = "";
        public string UploadRatesCsvFile_Period1ColumnIndex { get; set; } = "";
        public string UploadRatesCsvFile_PeriodNColumnIndex { get; set; } = "";
        public string UploadRatesCsvFile_EffectiveFromColumnIndex { get; set; } = "";
        public IEnumerable<string> UploadRatesCsvFile_Prefixes => Enumerable.Range(1, 20).Select(x => x.ToString());
        public IEnumerable<string> UploadRatesCsvFile_OptionalPrefixes => new[] { "" }.Concat(UploadRatesCsvFile_Prefixes);

        static int? ColumnIndex(string s) => string.IsNullOrEmpty(s) ? (int?)null : int.Parse(s) - 1;

        /// <summary>
        /// Imports rates from a CSV file (delimiter ';' or ','), the columns chosen by the 1-based indexes;
        /// a rate of an existing prefix is replaced.
        /// </summary>
        public void UploadRatesCsvFile(string fileName, byte[] data)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var lines = Encoding.UTF8.GetString(data).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) throw new ApplicationException("the file is empty");
            char delimiter = lines[0].Contains(";") ? ';' : ',';
            int prefixIndex = ColumnIndex(UploadRatesCsvFile_PrefixColumnIndex) ?? throw new ApplicationException("please select prefix column");
            int rateIndex = ColumnIndex(UploadRatesCsvFile_RateColumnIndex) ?? throw new ApplicationException("please select rate column");
            int? descriptionIndex = ColumnIndex(UploadRatesCsvFile_DescriptionColumnIndex);
            int? enabledIndex = ColumnIndex(UploadRatesCsvFile_EnabledColumnIndex);
            int? period1Index = ColumnIndex(UploadRatesCsvFile_Period1ColumnIndex);
            int? periodNIndex = ColumnIndex(UploadRatesCsvFile_PeriodNColumnIndex);
            int? effectiveFromIndex = ColumnIndex(UploadRatesCsvFile_EffectiveFromColumnIndex);
            lock (RatesByPrefix)
            {
                for (int i = UploadRatesCsvFile_SkipHeaders ? 1 : 0; i < lines.Length; i++)
                {
                    var cells = ParseCsvLine(lines[i], delimiter);
                    string Cell(int? index) => index != null && index.Value < cells.Length ? cells[index.Value].Trim() : null;
                    var prefix = Cell(prefixIndex);
                    var rateStr = Cell(rateIndex);
                    if (prefix == null || string.IsNullOrEmpty(rateStr)) continue;
                    RatesByPrefix.TryGetValue(prefix, out PricelistRateViewModel old);
                    var r = new PricelistRateViewModel(this)
                    {
                        _prefix = prefix,
                        _ratePerMinute = decimal.Parse(rateStr.Replace(',', '.'), NumberStyles.Float, StaticObjects.CultureInfoEnUs),
                        _description = Cell(descriptionIndex) ?? old?._description,
                        _enabled = enabledIndex == null ? (old?._enabled ?? true) : !(Cell(enabledIndex) == "0" || string.Equals(Cell(enabledIndex), "false", StringComparison.OrdinalIgnoreCase)),
                        _priority = old?._priority,
                        _maxChannels = old?._maxChannels,
                        _period1S = old?._period1S,
                        _periodNS = old?._periodNS,
                        _effectiveFrom = effectiveFromIndex == null || string.IsNullOrEmpty(Cell(effectiveFromIndex)) ? old?._effectiveFrom
                            : DateTime.ParseExact(Cell(effectiveFromIndex), "yyMMdd", StaticObjects.CultureInfoEnUs),
                    };
                    if (UploadRatesCsvFile_OverwritePeriodX || old == null)
                    {
                        if (!string.IsNullOrEmpty(Cell(period1Index))) r._period1S = int.Parse(Cell(period1Index));
                        if (!string.IsNullOrEmpty(Cell(periodNIndex))) r._periodNS = int.Parse(Cell(periodNIndex));
                    }
                    RatesByPrefix[prefix] = r;
                }
            }
            OnEdited();
        }

        /// <summary>
        /// Splits a CSV line by the delimiter; a field in double quotes may hold the delimiter, and "" in it is a quote.
        /// </summary>
        public static string[] ParseCsvLine(string line, char delimiter)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else quoted = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == delimiter) { cells.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            cells.Add(sb.ToString());
            return cells.ToArray();
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th>Rates count</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format(
            "<tr><td>{0}</td><td>{2}</td><td><a href='{1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the price list?' /></td></tr>",
            HttpUtility.HtmlEncode(PricelistId), HttpUtility.HtmlAttributeEncode(Url), RatesCount);
        string IDataElementForHtmlTable.Id => PricelistId;
        #endregion
    }
}
