using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using SeldaLix.SIP.Filtering;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// All dynamic blacklists of the current tenant: those of the originators' and terminators' filters and
    /// those that CallXML scripts create by ID (kept per tenant).
    /// </summary>
    public class DynamicBlacklists
    {
        readonly Dictionary<string, Dictionary<string, DynamicBlacklist>> _callxmlRecordsByTenantId = new Dictionary<string, Dictionary<string, DynamicBlacklist>>();

        /// <summary>
        /// The CallXML blacklists of the tenant by ID; the caller adds new ones to the dictionary.
        /// </summary>
        public Dictionary<string, DynamicBlacklist> GetCallxmlRecords(string tenantId)
        {
            lock (_callxmlRecordsByTenantId)
            {
                if (!_callxmlRecordsByTenantId.TryGetValue(tenantId ?? "", out Dictionary<string, DynamicBlacklist> d))
                {
                    d = new Dictionary<string, DynamicBlacklist>();
                    _callxmlRecordsByTenantId.Add(tenantId ?? "", d);
                }
                return d;
            }
        }

        public List<DynamicBlacklist> Items
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                var items = new List<DynamicBlacklist>();
                foreach (var o in MainViewModel.Instance.Originators.OriginatorsForAllTenants.Where(x => x.TenantId == tenantId).ToList())
                    items.AddRange(o.Filters.DynamicBlacklistRecords.Where(x => x.Enabled));
                foreach (var t in MainViewModel.Instance.Terminators.TerminatorsForAllTenants.Where(x => x.TenantId == tenantId).ToList())
                    items.AddRange(t.Filters.DynamicBlacklistRecords.Where(x => x.Enabled));
                var callxmlRecords = GetCallxmlRecords(tenantId);
                lock (callxmlRecords)
                    items.AddRange(callxmlRecords.Values);
                return items;
            }
        }

        /// <summary>
        /// The Blacklists page's "clear": clears every blacklist of the tenant.
        /// </summary>
        public ICommand BeginClear => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            foreach (var x in Items)
                x.Clear();
        });

        /// <summary>
        /// The Blacklists page's CSV download: each blacklist's CSV in turn.
        /// </summary>
        public string SaveAsCsv()
        {
            return string.Concat(Items.Select(x => x.AsCsv()));
        }
    }
}
