/*
 * Holds the settings of one SIM operator for one tenant: USSD codes and regular expressions for
 * balance and MSISDN queries, balance thresholds and request intervals, auto-recharging
 * parameters, blocked-SIM detection counts, and a nested set of rate limits in
 * SimOperatorHbsParameters. Each setter with a backing field first calls
 * WebThreadContext.AssertWriteAccessForWebAPI, then stores the value, then calls
 * OnSimOperatorEdited on the shared MainViewModel.Instance.SimOperators. ToXml and FromXml convert
 * one operator to and from a "simOperator" element, with the rate limits in a child "p" element.
 * FromXml and AutoConfigureFromId write the backing fields directly, so neither runs the access
 * check nor sends edit notifications.
 */
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Web;


namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Implements IDataElementForHtmlTable so an operator can be shown as one row of an HTML table;
    /// instances live in MainViewModel.Instance.SimOperators.SimOperatorsForAllTenants, which is
    /// the list Remove deletes from.
    /// </summary>
    public class SimOperatorViewModel : IDataElementForHtmlTable
    {
        /// <summary>
        /// Plain auto-property with no access check and no notification; FromXml turns a missing
        /// attribute into "" and ToXml writes "" for null, so after a round trip it is never null.
        /// </summary>
        public string TenantId { get; set; }
        /// <summary>
        /// Also selects the preset in AutoConfigureFromId and is URL-encoded into the details link
        /// of the HTML row; ToXml writes it without a null fallback, unlike the other string
        /// values.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// New instances start at 30, and FromXml also falls back to 30 when the attribute is
        /// missing, but FromXml stores the loaded number without the clamp that the setter applies.
        /// </summary>
        private int _keepUnusedSimsInDatabaseForXDays = 30;
        public int KeepUnusedSimsInDatabaseForXDays
        {
            get
            {
                return _keepUnusedSimsInDatabaseForXDays;
            }

            set
            {
                // This same check opens every setter with a backing field in this file, so every
                // edit of these settings goes through it before any state changes.
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Clamps to the range 2 to 10000: 0 becomes 2, 365 is kept, 50000 becomes 10000.
                if (value < 2)
                    value = 2;
                else if (value > 10000)
                    value = 10000;
                _keepUnusedSimsInDatabaseForXDays = value;

                // The notification runs after the field is stored, so the collection sees the new
                // value; it fires even when the new value equals the old one, because no
                // comparison is made.
                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        /// <summary>
        /// False for a new instance, and FromXml also reads a missing attribute as false.
        /// </summary>
        private bool _defaultEnabledValueForNewSims;
        public bool DefaultEnabledValueForNewSims
        {
            get
            {
                return _defaultEnabledValueForNewSims;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _defaultEnabledValueForNewSims = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        /// <summary>
        /// Each read builds a new DelegateCommand; running it removes this instance from the shared
        /// list of all tenants' operators and then notifies, the same way an edit does.
        /// </summary>
        public ICommand Remove
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();

                    MainViewModel.Instance.SimOperators.SimOperatorsForAllTenants.Remove(this);

                    MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
                });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically request MSISDN.
        /// </summary>
        /// <value><c>true</c> if automatically request MSISDN; otherwise, <c>false</c>.</value>
        private bool _automaticallyRequestMsisdn;
        /// <summary>
        /// Stored and serialized beside MsisdnUssd and MsisdnRegularExpression; FromXml reads a
        /// missing attribute as false.
        /// </summary>
        public bool AutomaticallyRequestMsisdn
        {
            get
            {
                return _automaticallyRequestMsisdn;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _automaticallyRequestMsisdn = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private bool _automaticallyRequestMsisdn_RequestForAllSimsInGateway;
        /// <summary>
        /// The field starts false for a new instance, but FromXml reads a missing attribute as
        /// true, so a fresh object and one loaded from XML without this attribute hold different
        /// values.
        /// </summary>
        public bool AutomaticallyRequestMsisdn_RequestForAllSimsInGateway
        {
            get
            {
                return _automaticallyRequestMsisdn_RequestForAllSimsInGateway;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _automaticallyRequestMsisdn_RequestForAllSimsInGateway = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _msisdnUssd;
        /// <summary>
        /// ToXml writes "" for null and FromXml reads a missing attribute as "", so a null value
        /// becomes "" after a round trip.
        /// </summary>
        public string MsisdnUssd
        {
            get
            {
                return _msisdnUssd;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _msisdnUssd = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _msisdnRegularExpression;
        /// <summary>
        /// Kept as plain text: nothing here compiles or checks the pattern, so any string is
        /// accepted and stored.
        /// </summary>
        public string MsisdnRegularExpression
        {
            get
            {
                return _msisdnRegularExpression;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _msisdnRegularExpression = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private string _balanceUssd;
        /// <summary>
        /// AutoConfigureFromId fills this in for every Id, either from a named case or from the
        /// default branch.
        /// </summary>
        public string BalanceUssd
        {
            get
            {
                return _balanceUssd;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balanceUssd = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _balanceRegularExpression;
        /// <summary>
        /// First of three balance patterns; each is serialized as its own attribute and loaded back
        /// as "" when missing.
        /// </summary>
        public string BalanceRegularExpression
        {
            get
            {
                return _balanceRegularExpression;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balanceRegularExpression = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _balance2RegularExpression;
        /// <summary>
        /// Only the two named cases in AutoConfigureFromId set this; the default branch leaves
        /// whatever value it already had.
        /// </summary>
        public string Balance2RegularExpression
        {
            get
            {
                return _balance2RegularExpression;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balance2RegularExpression = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _balance3RegularExpression;
        /// <summary>
        /// Set by the same two named cases as Balance2RegularExpression and likewise left unchanged
        /// by the default branch.
        /// </summary>
        public string Balance3RegularExpression
        {
            get
            {
                return _balance3RegularExpression;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balance3RegularExpression = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }



        private bool _getBalanceResultInSms;
        /// <summary>
        /// FromXml reads a missing attribute as false.
        /// </summary>
        public bool GetBalanceResultInSms
        {
            get
            {
                return _getBalanceResultInSms;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _getBalanceResultInSms = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private bool _automaticallyRequestBalance;
        /// <summary>
        /// When the "automaticallyRequestBalance" attribute is missing, FromXml takes the value
        /// from the combined attribute
        /// "automaticallyRequestBalanceAndDontMakeCallsWhenBalanceIsUnknown", and false if that is
        /// missing too.
        /// </summary>
        public bool AutomaticallyRequestBalance
        {
            get
            {
                return _automaticallyRequestBalance;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _automaticallyRequestBalance = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to dont make calls when balance is unknown.
        /// </summary>
        /// <value><c>true</c> if dont make calls when balance is unknown; otherwise, <c>false</c>.</value>
        private bool _dontMakeCallsWhenBalanceIsUnknown;
        /// <summary>
        /// Loaded with the same fallback as AutomaticallyRequestBalance, so both flags can come
        /// from the one combined attribute when their own attributes are absent.
        /// </summary>
        public bool DontMakeCallsWhenBalanceIsUnknown
        {
            get
            {
                return _dontMakeCallsWhenBalanceIsUnknown;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _dontMakeCallsWhenBalanceIsUnknown = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private bool _automaticallyRequestBalance_RequestForAllSimsInGateway;
        /// <summary>
        /// Like its MSISDN counterpart, false on a new instance but read as true by FromXml when
        /// the attribute is missing.
        /// </summary>
        public bool AutomaticallyRequestBalance_RequestForAllSimsInGateway
        {
            get
            {
                return _automaticallyRequestBalance_RequestForAllSimsInGateway;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _automaticallyRequestBalance_RequestForAllSimsInGateway = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private int? _balanceRequestIntervalM;
        /// <summary>
        /// Nullable, with null kept as null by FromXml; AutoConfigureFromId sets 60 only for the
        /// two named Ids.
        /// </summary>
        public int? BalanceRequestIntervalM
        {
            get
            {
                return _balanceRequestIntervalM;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balanceRequestIntervalM = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private int? _balanceRequestIntervalOnBilledTimeM;
        /// <summary>
        /// Nullable like BalanceRequestIntervalM; AutoConfigureFromId sets 30 only for the two
        /// named Ids.
        /// </summary>
        public int? BalanceRequestIntervalOnBilledTimeM
        {
            get
            {
                return _balanceRequestIntervalOnBilledTimeM;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balanceRequestIntervalOnBilledTimeM = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private decimal? _balanceThresholdToDisableSim;
        /// <summary>
        /// Nullable decimal; the two named cases in AutoConfigureFromId set it from the local
        /// minSimBalance, which is 100.
        /// </summary>
        public decimal? BalanceThresholdToDisableSim
        {
            get
            {
                return _balanceThresholdToDisableSim;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balanceThresholdToDisableSim = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private decimal? _balanceThresholdForAutoRecharging;
        /// <summary>
        /// AutoConfigureFromId never sets this; FromXml keeps null when the attribute is missing.
        /// </summary>
        public decimal? BalanceThresholdForAutoRecharging
        {
            get
            {
                return _balanceThresholdForAutoRecharging;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _balanceThresholdForAutoRecharging = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }


        private string _autoRechargingMethodId;
        /// <summary>
        /// The method id and the four parameters below are never set by AutoConfigureFromId; each
        /// is written as "" when null and read back as "" when missing.
        /// </summary>
        public string AutoRechargingMethodId
        {
            get
            {
                return _autoRechargingMethodId;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _autoRechargingMethodId = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _autoRechargingP1;
        public string AutoRechargingP1
        {
            get
            {
                return _autoRechargingP1;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _autoRechargingP1 = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private string _autoRechargingP2;
        public string AutoRechargingP2
        {
            get
            {
                return _autoRechargingP2;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _autoRechargingP2 = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _autoRechargingP3;
        public string AutoRechargingP3
        {
            get
            {
                return _autoRechargingP3;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _autoRechargingP3 = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private string _autoRechargingP4;
        public string AutoRechargingP4
        {
            get
            {
                return _autoRechargingP4;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _autoRechargingP4 = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        /// <summary>
        /// The default equals the first entry of DecimalSeparators, including its trailing space;
        /// ToXml and FromXml both fall back to this same ". " value.
        /// </summary>
        private string _decimalSeparator = ". ";
        public string DecimalSeparator
        {
            get
            {
                return _decimalSeparator;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _decimalSeparator = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        /// <summary>
        /// Returns a new two-element array on every read, so changing it has no effect on later
        /// reads.
        /// </summary>
        public string[] DecimalSeparators { get { return new string[] { ". ", ", " }; } }



        /// <summary>
        /// Zero on a new instance until AutoConfigureFromId sets 5; FromXml falls back to 5 when
        /// the attribute is missing.
        /// </summary>
        private int _blockedSimDetection_SerialShortCallsCount;
        public int BlockedSimDetection_SerialShortCallsCount
        {
            get
            {
                return _blockedSimDetection_SerialShortCallsCount;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _blockedSimDetection_SerialShortCallsCount = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        private double _blockedSimDetection_ShortCallDurationThresholdS;
        /// <summary>
        /// A double, so fractional thresholds survive; AutoConfigureFromId and FromXml both use 20
        /// as the preset and fallback.
        /// </summary>
        public double BlockedSimDetection_ShortCallDurationThresholdS
        {
            get
            {
                return _blockedSimDetection_ShortCallDurationThresholdS;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _blockedSimDetection_ShortCallDurationThresholdS = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private int _blockedSimDetection_Serial5xx6xxCallsCount;
        /// <summary>
        /// Preset 5 by AutoConfigureFromId and read as 5 by FromXml when missing.
        /// </summary>
        public int BlockedSimDetection_Serial5xx6xxCallsCount
        {
            get
            {
                return _blockedSimDetection_Serial5xx6xxCallsCount;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _blockedSimDetection_Serial5xx6xxCallsCount = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private int _blockedSimDetection_SerialFailedCallsCount;
        /// <summary>
        /// The preset in AutoConfigureFromId is 40, while FromXml falls back to 20 when the
        /// attribute is missing, so the two paths do not give the same value.
        /// </summary>
        public int BlockedSimDetection_SerialFailedCallsCount
        {
            get
            {
                return _blockedSimDetection_SerialFailedCallsCount;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _blockedSimDetection_SerialFailedCallsCount = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }


        /// <summary>
        /// Get-only: the reference is readonly and fixed in the constructor, but the object it
        /// points to is mutable and its own setters send the edit notifications.
        /// </summary>
        public SimOperatorHbsParameters HbsParameters { get { return _hbsParameters; } }
        private readonly SimOperatorHbsParameters _hbsParameters;

        /// <summary>
        /// Overwrites a fixed set of fields with presets chosen by Id, writing the fields directly,
        /// so no access check runs and OnSimOperatorEdited is not called; fields outside its
        /// assignments keep their current values.
        /// </summary>
        public void AutoConfigureFromId()
        {
            int minSimBalance = 100;
            // The string switch uses ordinal, case-sensitive equality, so only exact matches reach
            // the named cases; any other value, null included, goes to the default branch.
            switch (Id)
            {
                // Sets the balance USSD, all three balance patterns, the MSISDN USSD and pattern,
                // the disable threshold of 100, and intervals of 60 and 30.
                case "EMTS": _balanceUssd = "*200*1*1#"; _balanceRegularExpression = @"[0-9.]+"; _balance2RegularExpression = @"Promo:[0-9.]+"; _balance3RegularExpression = @"EasyFlex:[0-9.]+"; _msisdnUssd = "*248#"; _msisdnRegularExpression = @"[0-9]+"; _balanceThresholdToDisableSim = minSimBalance; _balanceRequestIntervalM = 60; _balanceRequestIntervalOnBilledTimeM = 30; break;
                case "Glo Mobile": _balanceUssd = "#122#"; _balanceRegularExpression = @"BIGGY:N[0-9]+"; _balance2RegularExpression = @"ETOP:N[0-9]+"; _balance3RegularExpression = @"BONUS:N[0-9]+"; _msisdnUssd = "777*#"; _msisdnRegularExpression = @"[0-9]+"; _balanceThresholdToDisableSim = minSimBalance; _balanceRequestIntervalM = 60; _balanceRequestIntervalOnBilledTimeM = 30; break;
                // Sets only the balance and MSISDN USSD codes and patterns; thresholds, intervals
                // and the second and third balance patterns are left unchanged.
                default: _balanceUssd = "*121#"; _balanceRegularExpression = "[digits_1]"; _msisdnUssd = "*245#"; _msisdnRegularExpression = "[digits_1]"; break;
            }


            // Runs for every Id; 1.0 / 6 is floating-point division, about 0.1667, which
            // MinTimeBetweenCallsS reports as 10, whereas integer 1 / 6 would give 0. These writes
            // use the public fields, so no notification is sent.
            _hbsParameters._minTimeBetweenUssdS = 20; _hbsParameters._minTimeBetweenCallsM = 1.0 / 6; _hbsParameters._maxCallsPerDayPerSim = 1000; _hbsParameters._minTimeBetweenAutoRechargeS = 60;

            // Runs for every Id, replacing the four blocked-SIM detection settings with 5, 5, 40
            // and 20.
            _blockedSimDetection_SerialShortCallsCount = 5; _blockedSimDetection_Serial5xx6xxCallsCount = 5; _blockedSimDetection_SerialFailedCallsCount = 40; _blockedSimDetection_ShortCallDurationThresholdS = 20;
        }


        /// <summary>
        /// With no argument, or with null, a new SimOperatorHbsParameters is created, so
        /// HbsParameters is never null after construction.
        /// </summary>
        public SimOperatorViewModel(SimOperatorHbsParameters hbsParameters = null)
        {
            _hbsParameters = hbsParameters ?? new SimOperatorHbsParameters();
        }

        /// <summary>
        /// Attribute names here must match those read in FromXml, including the "bsd_" prefix on
        /// the detection settings; null strings become "" so those attributes are always written,
        /// and the rate limits go into the child "p" element.
        /// </summary>
        public XElement ToXml()
        {
            return new XElement("simOperator",
                new XAttribute("id", Id),
                new XAttribute("tenantId", TenantId ?? ""),
                XmlHelper.ToXAttribute(_defaultEnabledValueForNewSims, "defaultEnabledValueForNewSims"),
                XmlHelper.ToXAttribute(_keepUnusedSimsInDatabaseForXDays, "keepUnusedSimsInDatabaseForXDays"),

                new XAttribute("balanceUssd", _balanceUssd ?? ""),
                new XAttribute("balanceRegularExpression", _balanceRegularExpression ?? ""),
                new XAttribute("balance2RegularExpression", _balance2RegularExpression ?? ""),
                new XAttribute("balance3RegularExpression", _balance3RegularExpression ?? ""),
                XmlHelper.ToXAttribute(_getBalanceResultInSms, "getBalanceResultInSms"),

                new XAttribute("decimalSeparator", _decimalSeparator ?? ". "),

                XmlHelper.ToXAttribute(_automaticallyRequestBalance, "automaticallyRequestBalance"),
                XmlHelper.ToXAttribute(_dontMakeCallsWhenBalanceIsUnknown, "dontMakeCallsWhenBalanceIsUnknown"),
                XmlHelper.ToXAttribute(_automaticallyRequestBalance_RequestForAllSimsInGateway, "automaticallyRequestBalance_RequestForAllSimsInGateway"),
                XmlHelper.ToXAttribute(_balanceRequestIntervalM, "balanceRequestIntervalM"),
                XmlHelper.ToXAttribute(_balanceRequestIntervalOnBilledTimeM, "balanceRequestIntervalOnBilledTimeM"),

                XmlHelper.ToXAttribute(_balanceThresholdToDisableSim, "balanceThresholdToDisableSim"),

                XmlHelper.ToXAttribute(_automaticallyRequestMsisdn, "automaticallyRequestMsisdn"),
                XmlHelper.ToXAttribute(_automaticallyRequestMsisdn_RequestForAllSimsInGateway, "automaticallyRequestMsisdn_RequestForAllSimsInGateway"),
                new XAttribute("msisdnUssd", _msisdnUssd ?? ""),
                new XAttribute("msisdnRegularExpression", _msisdnRegularExpression ?? ""),

                XmlHelper.ToXAttribute(_blockedSimDetection_SerialShortCallsCount, "bsd_SerialShortCallsCount"),
                XmlHelper.ToXAttribute(_blockedSimDetection_Serial5xx6xxCallsCount, "bsd_Serial5xx6xxCallsCount"),
                XmlHelper.ToXAttribute(_blockedSimDetection_SerialFailedCallsCount, "bsd_SerialFailedCallsCount"),
                XmlHelper.ToXAttribute(_blockedSimDetection_ShortCallDurationThresholdS, "bsd_ShortCallDurationThresholdS"),

                XmlHelper.ToXAttribute(_balanceThresholdForAutoRecharging, "balanceThresholdForAutoRecharging"),
                new XAttribute("autoRechargingMethodId", _autoRechargingMethodId ?? ""),
                new XAttribute("autoRechargingP1", _autoRechargingP1 ?? ""),
                new XAttribute("autoRechargingP2", _autoRechargingP2 ?? ""),
                new XAttribute("autoRechargingP3", _autoRechargingP3 ?? ""),
                new XAttribute("autoRechargingP4", _autoRechargingP4 ?? ""),

                _hbsParameters.ToXml());
        }

        /// <summary>
        /// The "p" child is read first, because the parameters object must be passed to the
        /// constructor, which sets the readonly field. The object initializer can assign private
        /// fields since this method is inside the class; that skips the setters, so loading
        /// performs no access check, sends no notifications, and does not clamp
        /// keepUnusedSimsInDatabaseForXDays.
        /// </summary>
        public static SimOperatorViewModel FromXml(XElement e)
        {
            SimOperatorViewModel simOperatorViewModel = new SimOperatorViewModel((SimOperatorHbsParameters.FromXml(e.Element("p"))))
            {
                Id = (string)e.Attribute("id"),
                TenantId = (string)e.Attribute("tenantId") ?? "",
                _keepUnusedSimsInDatabaseForXDays = XmlHelper.ToInt32Nullable(e.Attribute("keepUnusedSimsInDatabaseForXDays")) ?? 30,
                _defaultEnabledValueForNewSims = XmlHelper.ToBooleanDefaultFalse(e.Attribute("defaultEnabledValueForNewSims")),
                _balanceUssd = (string)e.Attribute("balanceUssd") ?? "",
                _decimalSeparator = (string)e.Attribute("decimalSeparator") ?? ". ",
                _balanceRegularExpression = (string)e.Attribute("balanceRegularExpression") ?? "",
                _balance2RegularExpression = (string)e.Attribute("balance2RegularExpression") ?? "",
                _balance3RegularExpression = (string)e.Attribute("balance3RegularExpression") ?? "",
                _automaticallyRequestBalance = XmlHelper.ToBooleanNullable(e.Attribute("automaticallyRequestBalance")) ?? XmlHelper.ToBooleanDefaultFalse(e.Attribute("automaticallyRequestBalanceAndDontMakeCallsWhenBalanceIsUnknown")),
                _dontMakeCallsWhenBalanceIsUnknown = XmlHelper.ToBooleanNullable(e.Attribute("dontMakeCallsWhenBalanceIsUnknown")) ?? XmlHelper.ToBooleanDefaultFalse(e.Attribute("automaticallyRequestBalanceAndDontMakeCallsWhenBalanceIsUnknown")),
                _automaticallyRequestBalance_RequestForAllSimsInGateway = XmlHelper.ToBooleanDefaultTrue(e.Attribute("automaticallyRequestBalance_RequestForAllSimsInGateway")),


                _getBalanceResultInSms = XmlHelper.ToBooleanDefaultFalse(e.Attribute("getBalanceResultInSms")),

                _balanceRequestIntervalM = XmlHelper.ToInt32Nullable(e.Attribute("balanceRequestIntervalM")),
                _balanceRequestIntervalOnBilledTimeM = XmlHelper.ToInt32Nullable(e.Attribute("balanceRequestIntervalOnBilledTimeM")),

                _balanceThresholdToDisableSim = XmlHelper.ToDecimalNullable(e.Attribute("balanceThresholdToDisableSim")),


                _automaticallyRequestMsisdn = XmlHelper.ToBooleanDefaultFalse(e.Attribute("automaticallyRequestMsisdn")),
                _automaticallyRequestMsisdn_RequestForAllSimsInGateway = XmlHelper.ToBooleanDefaultTrue(e.Attribute("automaticallyRequestMsisdn_RequestForAllSimsInGateway")),
                _msisdnUssd = (string)e.Attribute("msisdnUssd") ?? "",
                _msisdnRegularExpression = (string)e.Attribute("msisdnRegularExpression") ?? "",


                _blockedSimDetection_SerialShortCallsCount = XmlHelper.ToInt32Nullable(e.Attribute("bsd_SerialShortCallsCount")) ?? 5,
                _blockedSimDetection_Serial5xx6xxCallsCount = XmlHelper.ToInt32Nullable(e.Attribute("bsd_Serial5xx6xxCallsCount")) ?? 5,
                _blockedSimDetection_SerialFailedCallsCount = XmlHelper.ToInt32Nullable(e.Attribute("bsd_SerialFailedCallsCount")) ?? 20,
                _blockedSimDetection_ShortCallDurationThresholdS = XmlHelper.ToDoubleNullable(e.Attribute("bsd_ShortCallDurationThresholdS")) ?? 20,



                _balanceThresholdForAutoRecharging = XmlHelper.ToDecimalNullable(e.Attribute("balanceThresholdForAutoRecharging")),
                _autoRechargingMethodId = (string)e.Attribute("autoRechargingMethodId") ?? "",
                _autoRechargingP1 = (string)e.Attribute("autoRechargingP1") ?? "",
                _autoRechargingP2 = (string)e.Attribute("autoRechargingP2") ?? "",
                _autoRechargingP3 = (string)e.Attribute("autoRechargingP3") ?? "",
                _autoRechargingP4 = (string)e.Attribute("autoRechargingP4") ?? ""
            };


            // The returned instance has not been added to any collection; the caller decides where
            // it goes.
            return simOperatorViewModel;
        }


        // IDataElementForHtmlTable

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>ID</th><th></th></tr>";
        /// <summary>
        /// HttpUtility.UrlEncode escapes Id for the query string, so an Id of "A B" gives id=A+B;
        /// the cell text is an s3Text element referring to Id rather than the Id itself.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td><s3Text value='Id' /></td><td><a href='/SimOperatorDetails.html?id={0}'>details</a></td></tr>", HttpUtility.UrlEncode(Id));
        /// <summary>
        /// Explicit implementation returning the same Id as the public property.
        /// </summary>
        string IDataElementForHtmlTable.Id => Id;
    }



    /// <summary>
    /// Rate limits for one operator, nested inside SimOperatorViewModel and serialized as its "p"
    /// child. Several backing fields are public so AutoConfigureFromId can write them without
    /// setters; each setter with a backing field notifies the shared
    /// MainViewModel.Instance.SimOperators, not a specific owner.
    /// </summary>
    public class SimOperatorHbsParameters
    {
        /// <summary>
        /// Public field, written directly by AutoConfigureFromId with 20 and serialized under the
        /// attribute name "sms".
        /// </summary>
        public int _minTimeBetweenUssdS;

       



        public int MinTimeBetweenUssdS
        {
            get
            {
                return _minTimeBetweenUssdS;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _minTimeBetweenUssdS = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        public int _minTimeBetweenAutoRechargeS;
        /// <summary>
        /// Serialized as "mintime"; AutoConfigureFromId sets 60 and FromXml falls back to 4 * 60 =
        /// 240 when the attribute is missing.
        /// </summary>
        public int MinTimeBetweenAutoRechargeS
        {
            get
            {
                return _minTimeBetweenAutoRechargeS;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _minTimeBetweenAutoRechargeS = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        public double _minTimeBetweenCallsM;
        /// <summary>
        /// Stored in this unit and serialized as "inout"; MinTimeBetweenCallsS exposes the same
        /// value multiplied by 60.
        /// </summary>
        public double MinTimeBetweenCallsM
        {
            get
            {
                return _minTimeBetweenCallsM;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _minTimeBetweenCallsM = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }
        /// <summary>
        /// No field of its own: reads convert from MinTimeBetweenCallsM, so 0.5 reads as 30.
        /// </summary>
        public double MinTimeBetweenCallsS
        {
            get
            {
                return MinTimeBetweenCallsM * 60.0;
            }

            set
            {

                // Goes through the MinTimeBetweenCallsM setter, so the access check and
                // notification still happen; setting 10 stores 10 / 60, about 0.1667.
                MinTimeBetweenCallsM = value / 60.0;
            }
        }

        public int? _maxCallsPerDayPerSim;
        /// <summary>
        /// Nullable, serialized as "maxCallsPerDay"; AutoConfigureFromId sets 1000, and FromXml
        /// keeps null when the attribute is missing.
        /// </summary>
        public int? MaxCallsPerDayPerSim
        {
            get
            {
                return _maxCallsPerDayPerSim;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _maxCallsPerDayPerSim = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private int? _maxConnectedMinutesPerSim;
        /// <summary>
        /// Private, unlike most fields here, so only FromXml and this setter change it;
        /// AutoConfigureFromId does not touch it.
        /// </summary>
        public int? MaxConnectedMinutesPerSim
        {
            get
            {
                return _maxConnectedMinutesPerSim;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _maxConnectedMinutesPerSim = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        private bool _dontAllowDialingSameCldVia2Sims;
        /// <summary>
        /// False on a new instance, and FromXml reads a missing attribute as false.
        /// </summary>
        public bool DontAllowDialingSameCldVia2Sims
        {
            get
            {
                return _dontAllowDialingSameCldVia2Sims;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _dontAllowDialingSameCldVia2Sims = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }

        public int? _maxCldsPerWeekPerSim;
        /// <summary>
        /// Nullable like MaxCallsPerDayPerSim; AutoConfigureFromId leaves it unchanged.
        /// </summary>
        public int? MaxCldsPerWeekPerSim
        {
            get
            {
                return _maxCldsPerWeekPerSim;
            }

            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _maxCldsPerWeekPerSim = value;

                MainViewModel.Instance.SimOperators.OnSimOperatorEdited();
            }
        }




        /// <summary>
        /// The element name "p" must stay in step with the e.Element("p") lookup in
        /// SimOperatorViewModel.FromXml.
        /// </summary>
        public XElement ToXml()
        {
            return new XElement("p",
                XmlHelper.ToXAttribute(_minTimeBetweenUssdS, "sms"),
                XmlHelper.ToXAttribute(_minTimeBetweenCallsM, "inout"),
                XmlHelper.ToXAttribute(_maxCallsPerDayPerSim, "maxCallsPerDay"),
                XmlHelper.ToXAttribute(_minTimeBetweenAutoRechargeS, "mintime"),
                XmlHelper.ToXAttribute(_maxConnectedMinutesPerSim, "maxConnectedMinutesPerSim"),
                XmlHelper.ToXAttribute(_dontAllowDialingSameCldVia2Sims, "dontAllowDialingSameCldVia2Sims"),
                XmlHelper.ToXAttribute(_maxCldsPerWeekPerSim, "maxCldsPerWeekPerSim"));
        }

        /// <summary>
        /// Loads "sms" and "inout" through the non-nullable converters, unlike the other
        /// attributes, which use nullable converters or explicit fallbacks; the fields are set
        /// directly, so no notifications are sent.
        /// </summary>
        public static SimOperatorHbsParameters FromXml(XElement e)
        {
            SimOperatorHbsParameters parameters = new SimOperatorHbsParameters
            {
                _minTimeBetweenUssdS = XmlHelper.ToInt32(e.Attribute("sms")),
                _minTimeBetweenCallsM = XmlHelper.ToDouble(e.Attribute("inout")),

                _maxCallsPerDayPerSim = XmlHelper.ToInt32Nullable(e.Attribute("maxCallsPerDay")),

                _minTimeBetweenAutoRechargeS = XmlHelper.ToInt32Nullable(e.Attribute("mintime")) ?? 4 * 60,

                _maxConnectedMinutesPerSim = XmlHelper.ToInt32Nullable(e.Attribute("maxConnectedMinutesPerSim")),

                _dontAllowDialingSameCldVia2Sims = XmlHelper.ToBooleanDefaultFalse(e.Attribute("dontAllowDialingSameCldVia2Sims")),
                _maxCldsPerWeekPerSim = XmlHelper.ToInt32Nullable(e.Attribute("maxCldsPerWeekPerSim"))
            };

            return parameters;
        }
    }
}
