using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Routing groups of all tenants, stored in the settings file under &lt;routingGroups&gt;.
    /// </summary>
    public class RoutingGroupsViewModel : ISettingsModule
    {
        public readonly List<RoutingGroupViewModel> RoutingGroupsForAllTenants = new List<RoutingGroupViewModel>();

        public RoutingGroupsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }

        public IEnumerable<RoutingGroupViewModel> RoutingGroups
        {
            get
            {
                var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                lock (RoutingGroupsForAllTenants)
                    return RoutingGroupsForAllTenants.Where(x => (x.TenantId ?? "") == tenantId).OrderBy(x => x.RoutingGroupId).ToList();
            }
        }

        public IEnumerable<string> RoutingGroupIds => RoutingGroups.Select(x => x.RoutingGroupId);

        void LoadRoutingGroups(XElement e)
        {
            lock (RoutingGroupsForAllTenants)
            {
                RoutingGroupsForAllTenants.Clear();
                foreach (var x in e.Elements("routingGroup"))
                    RoutingGroupsForAllTenants.Add(RoutingGroupViewModel.FromXml(this, x));
            }
        }

        XElement ToXml()
        {
            var e = new XElement("routingGroups");
            lock (RoutingGroupsForAllTenants)
                foreach (var rg in RoutingGroupsForAllTenants)
                    e.Add(rg.ToXml());
            return e;
        }

        void ISettingsModule.Load(XDocument settings)
        {
            var e = settings.Root.Element("routingGroups");
            if (e != null)
                LoadRoutingGroups(e);
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            if (invokedOnTimer) // saved only when edited
                return;
            var e = settings.Root.Element("routingGroups");
            if (e != null)
                XmlHelper.RemoveWithNextWhitespace(e);
            settings.Root.Add(ToXml());
        }

        /// <summary>
        /// Takes the routing groups sent by the OSS/BSS server (a &lt;routingGroups&gt; element, as in the settings
        /// file); returns true when they differ from the current ones, which they then replace.
        /// </summary>
        public bool UpdateFromOssBss(XElement root)
        {
            var e = root.Name == "routingGroups" ? root : root.Element("routingGroups");
            if (e == null || XNode.DeepEquals(e, ToXml()))
                return false;
            LoadRoutingGroups(e);
            return true;
        }

        public void OnRoutingGroupEdited(RoutingGroupViewModel routingGroup)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        public RoutingGroupViewModel NewRoutingGroup => WebThreadContext.WebUserCommonFields.NewRoutingGroup;

        public ICommand AddNewRoutingGroup => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var id = NewRoutingGroup.RoutingGroupId;
            WebThreadContext.AssertValidId(id);
            var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            lock (RoutingGroupsForAllTenants)
            {
                if (RoutingGroupsForAllTenants.Any(x => (x.TenantId ?? "") == tenantId && x.RoutingGroupId == id))
                    throw new ArgumentException("Routing group ID must be unique");
                RoutingGroupsForAllTenants.Add(new RoutingGroupViewModel(this) { RoutingGroupId = id, TenantId = tenantId });
            }
            OnRoutingGroupEdited(null);
            NewRoutingGroup.RoutingGroupId = "";
            WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/RoutingGroupDetails.html?routingGroupId=" + HttpUtility.UrlEncode(id));
        });
    }
}
