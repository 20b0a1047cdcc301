using System;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// One rate of a price list: a called number prefix with its rate per minute, priority, capacity,
    /// billing periods and the date it becomes effective.
    /// </summary>
    public class PricelistRateViewModel : IDataElementForHtmlTable
    {
        public readonly PricelistViewModel _pricelist;
        public string _prefix = "";
        public string _description;
        public decimal _ratePerMinute;
        public bool _enabled = true;
        public int? _priority;
        public int? _maxChannels;
        public int? _period1S;
        public int? _periodNS;
        public DateTime? _effectiveFrom;
        public int? _minNumberLength;
        public int? _maxNumberLength;

        public PricelistRateViewModel(PricelistViewModel pricelist)
        {
            _pricelist = pricelist;
        }

        void OnEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _pricelist?.OnRateEdited(this);
        }

        public string Prefix
        {
            get { return _prefix; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                value = (value ?? "").Trim();
                if (_pricelist != null) _pricelist.ChangeRatePrefix(this, value); else _prefix = value;
                OnEdited();
            }
        }
        public string Description { get { return _description; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _description = value; OnEdited(); } }
        public decimal RatePerMinute { get { return _ratePerMinute; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _ratePerMinute = value; OnEdited(); } }
        public bool Enabled { get { return _enabled; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _enabled = value; OnEdited(); } }
        public int? Priority { get { return _priority; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _priority = value; OnEdited(); } }
        public int? MaxChannels { get { return _maxChannels; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxChannels = value; OnEdited(); } }
        public int? Period1S { get { return _period1S; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _period1S = value; OnEdited(); } }
        public int? PeriodNS { get { return _periodNS; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _periodNS = value; OnEdited(); } }
        public DateTime? EffectiveFrom { get { return _effectiveFrom; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _effectiveFrom = value; OnEdited(); } }
        public int? MinNumberLength { get { return _minNumberLength; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _minNumberLength = value; OnEdited(); } }
        public int? MaxNumberLength { get { return _maxNumberLength; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxNumberLength = value; OnEdited(); } }

        bool EffectiveNow => _effectiveFrom == null || DateTime.Now >= _effectiveFrom.Value;

        /// <summary>
        /// The rate per minute in force now; null before the rate becomes effective.
        /// </summary>
        public decimal? RatePerMinuteNow => EffectiveNow ? (decimal?)_ratePerMinute : null;

        public bool EnabledNow => _enabled && EffectiveNow;

        /// <summary>
        /// Checks the called number against the rate's number length limits; a refusal is written to the
        /// call's routing log.
        /// </summary>
        public bool FilterNumber(SipCall callA, string calledId)
        {
            int len = (calledId ?? "").Length;
            if ((_minNumberLength != null && len < _minNumberLength.Value) || (_maxNumberLength != null && len > _maxNumberLength.Value))
            {
                callA?.WriteToRoutingBillingLog("rate (prefix = '{0}') does not accept CLD '{1}': length {2} is out of range {3}..{4}", _prefix, calledId, len, _minNumberLength, _maxNumberLength);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Billed seconds of an answered call by the rate's billing periods: at least Period1 seconds, then
        /// rounded up to whole PeriodN intervals (1 second when not set).
        /// </summary>
        public static int GetBilledDurationS(TimeSpan answeredDuration, PricelistRateViewModel rate)
        {
            double s = answeredDuration.TotalSeconds;
            if (s <= 0) return 0;
            int period1 = Math.Max(1, rate?._period1S ?? 1);
            int periodN = Math.Max(1, rate?._periodNS ?? 1);
            if (s <= period1) return period1;
            return period1 + (int)Math.Ceiling((s - period1) / periodN) * periodN;
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _pricelist.RemoveRate(this);
        });

        public XElement ToXml()
        {
            return new XElement("r",
                new XAttribute("prefix", _prefix ?? ""),
                new XAttribute("rate", _ratePerMinute),
                string.IsNullOrEmpty(_description) ? null : new XAttribute("description", _description),
                _enabled ? null : new XAttribute("enabled", false),
                _priority.ToXAttribute("priority"),
                _maxChannels.ToXAttribute("maxChannels"),
                _period1S.ToXAttribute("period1"),
                _periodNS.ToXAttribute("periodN"),
                _effectiveFrom.ToXAttribute("effectiveFrom"),
                _minNumberLength.ToXAttribute("minLength"),
                _maxNumberLength.ToXAttribute("maxLength"));
        }

        public static PricelistRateViewModel FromXml(PricelistViewModel pricelist, XElement e)
        {
            return new PricelistRateViewModel(pricelist)
            {
                _prefix = (string)e.Attribute("prefix") ?? "",
                _ratePerMinute = XmlHelper.ToDecimal(e.Attribute("rate")),
                _description = (string)e.Attribute("description"),
                _enabled = XmlHelper.ToBooleanDefaultTrue(e.Attribute("enabled")),
                _priority = XmlHelper.ToInt32Nullable(e.Attribute("priority")),
                _maxChannels = XmlHelper.ToInt32Nullable(e.Attribute("maxChannels")),
                _period1S = XmlHelper.ToInt32Nullable(e.Attribute("period1")),
                _periodNS = XmlHelper.ToInt32Nullable(e.Attribute("periodN")),
                _effectiveFrom = XmlHelper.ToDateTimeNullable(e.Attribute("effectiveFrom")),
                _minNumberLength = XmlHelper.ToInt32Nullable(e.Attribute("minLength")),
                _maxNumberLength = XmlHelper.ToInt32Nullable(e.Attribute("maxLength")),
            };
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Prefix</th><th>Description</th><th>Rate/min</th><th>Enabled</th><th>Priority</th><th>Max channels</th><th>Effective from</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow =>
            "<tr><td><s3EditText value='Prefix' width='70px' /></td><td><s3EditText value='Description' width='150px' /></td><td><s3EditText value='RatePerMinute' width='60px' /></td>" +
            "<td><s3CheckBox value='Enabled' /></td><td><s3EditText value='Priority' width='40px' /></td><td><s3EditText value='MaxChannels' width='40px' /></td><td><s3EditText value='EffectiveFrom' width='90px' /></td>" +
            "<td><s3Button text='delete' command='Remove' refreshTable='true' /></td></tr>";
        string IDataElementForHtmlTable.Id => _prefix;
    }
}
