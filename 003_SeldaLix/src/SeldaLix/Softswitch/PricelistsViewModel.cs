using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Price lists of all tenants: tariffs (AppliedTo "originator", used by service plans) and destination sets
    /// (AppliedTo "terminator", used by routing group items). Stored in the settings file under &lt;pricelists&gt;.
    /// </summary>
    public class PricelistsViewModel : ISettingsModule
    {
        public const string AppliedTo_Originator = "originator";
        public const string AppliedTo_Terminator = "terminator";
        public const string PricelistId_NoBilling = "[No billing]";

        public readonly List<PricelistViewModel> PricelistsForAllTenants = new List<PricelistViewModel>();

        public PricelistsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }

        IEnumerable<PricelistViewModel> GetPricelists(string appliedTo)
        {
            var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            lock (PricelistsForAllTenants)
                return PricelistsForAllTenants.Where(x => x.TenantId == tenantId && x.AppliedTo == appliedTo).OrderBy(x => x.PricelistId).ToList();
        }

        public IEnumerable<PricelistViewModel> Tariffs => GetPricelists(AppliedTo_Originator);
        public IEnumerable<PricelistViewModel> DestinationSets => GetPricelists(AppliedTo_Terminator);
        public IEnumerable<string> TariffIds => Tariffs.Select(x => x.PricelistId);
        public IEnumerable<string> DestinationSetIds => DestinationSets.Select(x => x.PricelistId);
        public IEnumerable<string> DestinationSetIds_AndNoBilling => DestinationSetIds.Union(new[] { PricelistId_NoBilling });

        /// <summary>
        /// The rate of the longest prefix of cld in the price list; null when the list has none and
        /// allowNoRate is set, else it throws. An unknown price list throws.
        /// </summary>
        public PricelistRateViewModel GetRate(string tenantId, string pricelistId, string cld, bool allowNoRate)
        {
            PricelistViewModel pricelist;
            lock (PricelistsForAllTenants)
                pricelist = PricelistsForAllTenants.FirstOrDefault(x => x.TenantId == (tenantId ?? "") && x.PricelistId == pricelistId);
            if (pricelist == null)
                throw new InvalidOperationException(string.Format("Price list is not found by ID '{0}'", pricelistId));
            return pricelist.GetRate(cld, allowNoRate);
        }

        void ISettingsModule.Load(XDocument settings)
        {
            var e = settings.Root.Element("pricelists");
            if (e == null) return;
            lock (PricelistsForAllTenants)
            {
                PricelistsForAllTenants.Clear();
                foreach (var x in e.Elements("pricelist"))
                    PricelistsForAllTenants.Add(PricelistViewModel.FromXml(this, x));
            }
        }

        XElement ToXml()
        {
            var e = new XElement("pricelists");
            lock (PricelistsForAllTenants)
                foreach (var p in PricelistsForAllTenants)
                    e.Add(p.ToXml());
            return e;
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            if (invokedOnTimer) // saved only when edited
                return;
            var e = settings.Root.Element("pricelists");
            if (e != null)
                XmlHelper.RemoveWithNextWhitespace(e);
            settings.Root.Add(ToXml());
        }

        /// <summary>
        /// Takes the price lists from the OSS/BSS server (GetPricelists, the same &lt;pricelists&gt; element as
        /// the settings file) and returns true when they differ from the current ones, which they then replace.
        /// </summary>
        public bool UpdateFromOssBssInternal3()
        {
            string baseUrl = OssBssConnectionManager.OssBssServerUrl;
            if (string.IsNullOrEmpty(baseUrl))
                return false;
            try
            {
                var wc = new WebClient();
                var root = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetPricelists")).Root;
                var e = root.Name == "pricelists" ? root : root.Element("pricelists");
                if (e == null || XNode.DeepEquals(e, ToXml()))
                    return false;
                lock (PricelistsForAllTenants)
                {
                    PricelistsForAllTenants.Clear();
                    foreach (var x in e.Elements("pricelist"))
                        PricelistsForAllTenants.Add(PricelistViewModel.FromXml(this, x));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, null, "updating price lists from OSS/BSS");
                return false;
            }
        }

        public void OnPricelistEdited(PricelistViewModel pricelist)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        internal void RemovePricelist(PricelistViewModel pricelist)
        {
            lock (PricelistsForAllTenants)
                PricelistsForAllTenants.Remove(pricelist);
            OnPricelistEdited(pricelist);
        }

        public PricelistViewModel NewTariff => WebThreadContext.WebUserCommonFields.NewTariff;
        public PricelistViewModel NewDestinationSet => WebThreadContext.WebUserCommonFields.NewDestinationSet;

        void AddNew(PricelistViewModel template, string appliedTo, string detailsPage)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var id = template.PricelistId;
            WebThreadContext.AssertValidId(id);
            var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            lock (PricelistsForAllTenants)
            {
                if (PricelistsForAllTenants.Any(x => x.TenantId == tenantId && x.PricelistId == id))
                    throw new ArgumentException("Price list ID must be unique");
                PricelistsForAllTenants.Add(new PricelistViewModel(this) { PricelistId = id, TenantId = tenantId, AppliedTo = appliedTo });
            }
            StaticObjects.InvokeSaveSettingsModule(this);
            template.PricelistId = "";
            WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", detailsPage + "?id=" + HttpUtility.UrlEncode(id));
        }

        public ICommand AddNewTariff => new DelegateCommand(() => AddNew(NewTariff, AppliedTo_Originator, "/TariffDetails.html"));
        public ICommand AddNewDestinationSet => new DelegateCommand(() => AddNew(NewDestinationSet, AppliedTo_Terminator, "/DestinationSetDetails.html"));
    }
}
