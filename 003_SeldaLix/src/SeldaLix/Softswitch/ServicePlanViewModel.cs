using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A service plan: the tariff (price list) that rates an originator's calls and the IVR options of its calls.
    /// </summary>
    public class ServicePlanViewModel : IDataElementForHtmlTable
    {
        readonly ServicePlansViewModel _servicePlans;
        public string ServicePlanId { get; set; }
        public string TenantId { get; set; }
        public string _pricelistId;
        public bool _playBalanceIVR;
        public bool _playRemainingTimeIVR;
        public bool _playOutOfBalanceIVR;
        public bool _playBusyIVR;
        public bool _enableFreeCallsBetweenOriginators;

        public ServicePlanViewModel(ServicePlansViewModel servicePlans)
        {
            _servicePlans = servicePlans;
        }

        void OnEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _servicePlans?.OnServicePlanEdited(this);
        }

        public string PricelistId { get { return _pricelistId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _pricelistId = value; OnEdited(); } }
        public bool PlayBalanceIVR { get { return _playBalanceIVR; } set { _playBalanceIVR = value; OnEdited(); } }
        public bool PlayRemainingTimeIVR { get { return _playRemainingTimeIVR; } set { _playRemainingTimeIVR = value; OnEdited(); } }
        public bool PlayOutOfBalanceIVR { get { return _playOutOfBalanceIVR; } set { _playOutOfBalanceIVR = value; OnEdited(); } }
        public bool PlayBusyIVR { get { return _playBusyIVR; } set { _playBusyIVR = value; OnEdited(); } }
        public bool EnableFreeCallsBetweenOriginators { get { return _enableFreeCallsBetweenOriginators; } set { _enableFreeCallsBetweenOriginators = value; OnEdited(); } }

        /// <summary>
        /// The tariff of the plan, looked up among the price lists of the plan's tenant; null when not found.
        /// </summary>
        public PricelistViewModel Pricelist => MainViewModel.Instance.Pricelists.PricelistsForAllTenants.FirstOrDefault(x => x.TenantId == (TenantId ?? "") && x.PricelistId == _pricelistId);

        public override string ToString() => ServicePlanId;

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            foreach (var o in MainViewModel.Instance.Originators.OriginatorsForAllTenants)
                if (o.TenantId == TenantId && o.ServicePlanId == ServicePlanId)
                    throw new System.ApplicationException(string.Format("service plan '{0}' is used by originator '{1}'", ServicePlanId, o.OriginatorId));
            _servicePlans.ServicePlansForAllTenants.Remove(this);
            _servicePlans.OnServicePlanEdited(this);
        });

        public XElement ToXml()
        {
            return new XElement("servicePlan",
                new XAttribute("id", ServicePlanId ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("pricelistId", _pricelistId ?? ""),
                new XAttribute("playBalanceIVR", _playBalanceIVR),
                new XAttribute("playRemainingTimeIVR", _playRemainingTimeIVR),
                new XAttribute("playOutOfBalanceIVR", _playOutOfBalanceIVR),
                new XAttribute("playBusyIVR", _playBusyIVR),
                new XAttribute("enableFreeCallsBetweenOriginators", _enableFreeCallsBetweenOriginators));
        }

        public static ServicePlanViewModel FromXml(ServicePlansViewModel servicePlans, XElement e)
        {
            return new ServicePlanViewModel(servicePlans)
            {
                ServicePlanId = (string)e.Attribute("id"),
                TenantId = (string)e.Attribute("tenantId") ?? "",
                _pricelistId = (string)e.Attribute("pricelistId"),
                _playBalanceIVR = XmlHelper.ToBooleanDefaultFalse(e.Attribute("playBalanceIVR")),
                _playRemainingTimeIVR = XmlHelper.ToBooleanDefaultFalse(e.Attribute("playRemainingTimeIVR")),
                _playOutOfBalanceIVR = XmlHelper.ToBooleanDefaultFalse(e.Attribute("playOutOfBalanceIVR")),
                _playBusyIVR = XmlHelper.ToBooleanDefaultFalse(e.Attribute("playBusyIVR")),
                _enableFreeCallsBetweenOriginators = XmlHelper.ToBooleanDefaultFalse(e.Attribute("enableFreeCallsBetweenOriginators")),
            };
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th>Tariff</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format(
            "<tr><td>{0}</td><td>{2}</td><td><a href='/ServicePlanDetails.html?servicePlanId={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the service plan?' /></td></tr>",
            HttpUtility.HtmlEncode(ServicePlanId), HttpUtility.UrlEncode(ServicePlanId), HttpUtility.HtmlEncode(_pricelistId));
        string IDataElementForHtmlTable.Id => ServicePlanId;
    }
}
