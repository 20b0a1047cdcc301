using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.SIP.Filtering;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// An originator (customer) of the softswitch: how its calls are authenticated (IP address and tech prefix,
    /// caller ID, called ID and PIN, DID forwarding, SIP auth users, UAC registration, test calls), its routing
    /// group and service plan (directly or inherited from the parent originator), its balance and credit,
    /// and its limits. Stored under &lt;originators&gt;&lt;originator .../&gt;; runtime state in the tenant's state file.
    /// </summary>
    public class OriginatorViewModel : BaseNotify, IDataElementForHtmlTable
    {
        readonly SoftswitchKernel _ssk;
        readonly OriginatorsViewModel _originators;
        readonly WebUserCommonFields _webUserCommonFields;
        readonly Filters _filters;

        #region persistent fields
        public string TenantId { get; set; }
        public string _originatorId;
        public bool _enabled;
        public DateTime? _enabledUntil;
        public string _authIpAddresses = "";
        public string _techPrefix = "";
        public string _authCallerIds = "";
        public string _authCalledId;
        public string _authPIN;
        public string _uacRegistration_User;
        public string _testCallAuthId;
        public bool _authorizeByUserAndPassword;
        public int? _maxChannelsCount;
        public string _parentOriginatorId;
        public string _routingGroupId;
        public string _servicePlanId;
        public string _calledIdPrefixesToRemoveFirst = "";
        public string _customCallerId;
        public string _customCalledId;
        public string _customerName;
        public string _address;
        public string _email;
        public string _language;
        public string _webUiUserId;
        public string _webUiPassword;
        public decimal _maxCredit;
        decimal _balance;
        public string _routeType;
        public bool _recordCallsRX;
        public bool _recordCallsTX;
        public bool _recordCallsMixed;
        public XElement _callxmlScript;
        public string _callxmlScriptType;
        public int _originatorIdInt32;
        public readonly List<AuthUserCredential> AuthUsers = new List<AuthUserCredential>();
        public readonly List<DidForwardModeEntry> DidForwardModeEntries = new List<DidForwardModeEntry>();
        #endregion

        public OriginatorViewModel(SoftswitchKernel ssk, OriginatorsViewModel originators, bool createWebUserCommonFields)
        {
            _ssk = ssk;
            _originators = originators;
            if (createWebUserCommonFields)
                _webUserCommonFields = new WebUserCommonFields();
            _filters = new Filters(this, null);
            _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec;
        }

        public override string ToString() => string.IsNullOrEmpty(TenantId) ? _originatorId : TenantId + "_" + _originatorId;

        void OnEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _originators?.OnOriginatorEdited(this);
        }

        #region properties
        public string OriginatorId { get { return _originatorId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _originatorId = value; OnEdited(); } }

        /// <summary>
        /// A number unique across all tenants, given when first asked for.
        /// </summary>
        public int OriginatorIdInt32
        {
            get
            {
                if (_originatorIdInt32 == 0 && _originators != null)
                {
                    var list = _originators.OriginatorsForAllTenants;
                    lock (list)
                    {
                        var used = new HashSet<int>(list.Select(x => x._originatorIdInt32));
                        int i = 1;
                        while (used.Contains(i)) i++;
                        _originatorIdInt32 = i;
                    }
                }
                return _originatorIdInt32;
            }
        }

        public TenantViewModel Tenant
        {
            get
            {
                if (WebThreadContext.ProcessingRequestNow && TenantId == null)
                    return WebThreadContext.CurrentTenantCL;
                return MainViewModel.Instance.Tenants.GetTenantById(TenantId, false);
            }
        }

        public bool Enabled { get { return _enabled; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _enabled = value; OnEdited(); } }
        public DateTime? EnabledUntil { get { return _enabledUntil; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _enabledUntil = value; OnEdited(); } }

        public string AuthIpAddresses
        {
            get { return _authIpAddresses; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                value = value ?? "";
                _originators?.AssertAuthIpAddressIsNotUsedByOtherOriginator(SplitList(value), _techPrefix, this);
                _authIpAddresses = value;
                OnEdited();
            }
        }
        public string[] AuthIpAddressesArr => SplitList(_authIpAddresses);

        public string TechPrefix
        {
            get { return _techPrefix ?? ""; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                value = value ?? "";
                _originators?.AssertAuthIpAddressIsNotUsedByOtherOriginator(AuthIpAddressesArr, value, this);
                _techPrefix = value;
                OnEdited();
            }
        }

        public string AuthCallerIds
        {
            get { return _authCallerIds ?? ""; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                value = value ?? "";
                _originators?.AssertAuthCallerIdIsNotUsedByOtherOriginator(SplitList(value), this);
                _authCallerIds = value;
                OnEdited();
            }
        }
        public string[] AuthCallerIdsArr => SplitList(_authCallerIds);

        public string AuthCalledId
        {
            get { return _authCalledId; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _originators?.AssertAuthCalledIdIsNotUsedByOtherOriginator(value, this); _authCalledId = value; OnEdited(); }
        }
        public string AuthPIN
        {
            get { return _authPIN; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _originators?.AssertAuthPinIsNotUsedByOtherOriginator(value, this); _authPIN = value; OnEdited(); }
        }
        public string UacRegistration_User { get { return _uacRegistration_User; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _uacRegistration_User = value; OnEdited(); } }
        public string TestCallAuthId { get { return _testCallAuthId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _testCallAuthId = value; OnEdited(); } }
        public bool AuthorizeByUserAndPassword
        {
            get { return _authorizeByUserAndPassword; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _authorizeByUserAndPassword = value; _originators?.ResetCredentialsByUserNameCache(); OnEdited(); }
        }
        public int? MaxChannelsCount { get { return _maxChannelsCount; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxChannelsCount = value < 0 ? 0 : value; OnEdited(); } }
        public string ParentOriginatorId { get { return _parentOriginatorId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _parentOriginatorId = value; OnEdited(); } }
        public string RoutingGroupId { get { return _routingGroupId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _routingGroupId = value; OnEdited(); } }
        public string ServicePlanId { get { return _servicePlanId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _servicePlanId = value; OnEdited(); } }
        public string CalledIdPrefixesToRemoveFirst { get { return _calledIdPrefixesToRemoveFirst; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdPrefixesToRemoveFirst = value; OnEdited(); } }
        public string CustomCallerId { get { return _customCallerId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _customCallerId = value; OnEdited(); } }
        public string CustomCalledId { get { return _customCalledId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _customCalledId = value; OnEdited(); } }
        public string CustomerName { get { return _customerName; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _customerName = value; OnEdited(); } }
        public string Address { get { return _address; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _address = value; OnEdited(); } }
        public string Email { get { return _email; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _email = value; OnEdited(); } }
        public string Language { get { return _language; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _language = value; OnEdited(); } }
        public string WebUiUserId
        {
            get { return _webUiUserId; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); if (value != _webUiUserId) MainViewModel.Instance.AssertUniqueWebUiAuthUser(value); _webUiUserId = value; OnEdited(); }
        }
        public string WebUiPassword { get { return _webUiPassword; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _webUiPassword = value; OnEdited(); } }
        public decimal MaxCredit { get { return _maxCredit; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxCredit = value; OnEdited(); } }
        public string RouteType => _routeType;
        public bool RecordCallsRX { get { return _recordCallsRX; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _recordCallsRX = value; OnEdited(); } }
        public bool RecordCallsTX { get { return _recordCallsTX; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _recordCallsTX = value; OnEdited(); } }
        public bool RecordCallsMixed { get { return _recordCallsMixed; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _recordCallsMixed = value; OnEdited(); } }
        public string BalanceForWebUI => Balance.ToString("0.00", StaticObjects.CultureInfoEnUs);

        public XElement CallxmlScript => _callxmlScript;
        public string CallxmlScriptType => _callxmlScriptType;

        public string CallxmlScriptXml
        {
            get { return _callxmlScript?.ToString(); }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callxmlScript = string.IsNullOrWhiteSpace(value) ? null : XElement.Parse(value);
                _callxmlScriptType = _callxmlScript == null ? null : "custom";
                OnEdited();
            }
        }

        public Filters Filters => _filters;
        public WebUserCommonFields WebUserCommonFields => _webUserCommonFields;
        public IEnumerable<string> AuthUserIds => AuthUsers.Select(x => x._user);
        public IEnumerable<MoneyMovementViewModel> MoneyMovements => MainViewModel.Instance.MoneyMovements.Items.Where(x => x.ObjectType == "originator" && x.ObjectId == _originatorId && x.TenantId == (TenantId ?? "")).OrderByDescending(x => x.CreationTime);

        public OriginatorViewModel ParentOriginator =>
            string.IsNullOrEmpty(_parentOriginatorId) ? null : MainViewModel.Instance.Originators.GetById(_parentOriginatorId, TenantId);

        /// <summary>
        /// This originator and its child originators (the reseller tree below it).
        /// </summary>
        public IEnumerable<OriginatorViewModel> ThisAndChildOriginators
        {
            get
            {
                var result = new List<OriginatorViewModel> { this };
                List<OriginatorViewModel> all;
                lock (MainViewModel.Instance.Originators.OriginatorsForAllTenants)
                    all = MainViewModel.Instance.Originators.OriginatorsForAllTenants.Where(x => x.TenantId == TenantId).ToList();
                for (int i = 0; i < result.Count; i++)
                    foreach (var child in all.Where(x => x._parentOriginatorId == result[i]._originatorId && !result.Contains(x)))
                        result.Add(child);
                return result;
            }
        }

        /// <summary>
        /// The service plan of the originator (inherited from the parent when not set); null for "[No billing]".
        /// </summary>
        public ServicePlanViewModel ServicePlan => MainViewModel.Instance.ServicePlans.GetServicePlanForOriginator(this);

        static string[] SplitList(string s) => (s ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        #endregion

        #region balance
        public decimal Balance
        {
            get { lock (AuthUsers) return _balance; }
            set { lock (AuthUsers) _balance = value; }
        }

        /// <summary>
        /// Adds the amount (negative to debit) to the balance, saves, and returns the new balance; notifies when
        /// the balance falls to zero or below.
        /// </summary>
        public decimal AddBalance(decimal amount)
        {
            decimal before, after;
            lock (AuthUsers)
            {
                before = _balance;
                _balance += amount;
                after = _balance;
            }
            if (_originators != null)
                StaticObjects.InvokeSaveSettingsModule(_originators);
            if (before > 0 && after <= 0)
                MainViewModel.Instance.NotificationSettings.OnOriginatorOutOfBalance(this);
            // the tenant's "balance is low" threshold: crossed downwards, the originator is told
            var notifications = MainViewModel.Instance.NotificationSettings.NotificationsSettingsForAllTenants;
            double? lowBalance = null;
            lock (notifications)
                if (notifications.TryGetValue(TenantId ?? "", out var forTenant) && forTenant.TryGetValue(NotificationSettingViewModel.EventId_OriginatorBalanceIsLow, out var n))
                    lowBalance = n.Threshold;
            if (lowBalance != null && before >= (decimal)lowBalance.Value && after < (decimal)lowBalance.Value)
                MainViewModel.Instance.NotificationSettings.OnOriginatorLowBalance(this);
            return after;
        }

        #endregion

        #region authentication and calls
        public void AddNewAuthUser(string userPrefix, int firstIndex)
        {
            int i = firstIndex;
            while (MainViewModel.Instance.Originators.AuthUserExists(userPrefix + i) || AuthUsers.Any(x => x._user == userPrefix + i))
                i++;
            AuthUsers.Add(new AuthUserCredential(this, userPrefix + i, WebThreadContext.RandomString(8), ""));
            _originators?.ResetCredentialsByUserNameCache();
        }

        public void OnAuthUserCredentialEdited(AuthUserCredential credential)
        {
            _originators?.ResetCredentialsByUserNameCache();
            OnEdited();
        }

        /// <summary>
        /// The first SIP auth user (the originator's own web page shows one).
        /// </summary>
        public string AuthUser
        {
            get { return AuthUsers.FirstOrDefault()?._user; }
            set { var u = AuthUsers.FirstOrDefault(); if (u == null) throw new InvalidOperationException("there is no auth user"); u.User = value; }
        }
        public string AuthPassword
        {
            get { return AuthUsers.FirstOrDefault()?.Password; }
            set { var u = AuthUsers.FirstOrDefault(); if (u == null) throw new InvalidOperationException("there is no auth user"); u.Password = value; }
        }

        public int AddNewAuthUsers_Count { get; set; } = 1;
        public string AddNewAuthUsers_UserPrefix { get; set; } = "user_";

        public ICommand AddNewAuthUsers => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            for (int i = 0; i < AddNewAuthUsers_Count; i++)
                AddNewAuthUser(AddNewAuthUsers_UserPrefix ?? "", 1);
            OnEdited();
        });

        public ICommand DeleteAllAuthUsers => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            AuthUsers.Clear();
            _originators?.ResetCredentialsByUserNameCache();
            OnEdited();
        });

        public int CurrentChannelsCount { get; set; }
        public int CurrentConnectedChannelsCount { get; set; }

        /// <summary>
        /// True when an auth user of the originator has a registration that has not expired.
        /// </summary>
        public bool RegistrationIsNotExpired => AuthUsers.Any(x => x.RegistrationIsNotExpired);

        bool EnabledNow => _enabled && (_enabledUntil == null || MainViewModel.Instance.DateTimeNowNonInterrupted <= _enabledUntil.Value);

        /// <summary>
        /// Checks that the originator may take the new call now: enabled, below its channel limit, and (unless
        /// its plan is "[No billing]") with money: balance plus max credit above zero. A refusal for money
        /// sets tryToPlaySomeIvrOnLowBalance.
        /// </summary>
        public bool IsAvailableForCallRightNow(SipCall sipCall, CallXmlSession session, out bool tryToPlaySomeIvrOnLowBalance)
        {
            tryToPlaySomeIvrOnLowBalance = false;
            if (!EnabledNow)
            {
                sipCall?.WriteToRoutingBillingLog("originator '{0}' is not available: it is disabled", _originatorId);
                return false;
            }
            if (_maxChannelsCount != null && CurrentChannelsCount >= _maxChannelsCount.Value)
            {
                sipCall?.WriteToRoutingBillingLog("originator '{0}' is not available: current channels count = {1} reached max channels count = {2}", _originatorId, CurrentChannelsCount, _maxChannelsCount);
                return false;
            }
            if (ServicePlan != null && Balance + _maxCredit <= 0)
            {
                sipCall?.WriteToRoutingBillingLog("originator '{0}' is not available: balance = {1}, max credit = {2}", _originatorId, Balance, _maxCredit);
                tryToPlaySomeIvrOnLowBalance = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Links the call to the originator, applies the originator's number translations to the called number
        /// (a custom destination from the calling card IVR, tech prefix, the first matching prefix of
        /// CalledIdPrefixesToRemoveFirst, CustomCalledId) and assigns the rate of the originator's tariff.
        /// When the call ends, its billed duration is debited from the balance. Returns false when the originator's filters refuse the call or the tariff
        /// has no enabled rate for the number.
        /// </summary>
        public bool OnAuthenticatedCall_ApplyNumberTranslationsAndAssignRate(SipCall sipCall, string customDestinationNumberFromCallingCardIVR, bool didForwardingMode, out ServicePlanViewModel servicePlan)
        {
            servicePlan = null;
            sipCall.Originator = this;

            string calledId = !string.IsNullOrEmpty(customDestinationNumberFromCallingCardIVR) ? customDestinationNumberFromCallingCardIVR : sipCall.CalledId.User ?? "";
            if (string.IsNullOrEmpty(customDestinationNumberFromCallingCardIVR) && !didForwardingMode)
            {
                if (!string.IsNullOrEmpty(_techPrefix) && calledId.StartsWith(_techPrefix))
                    calledId = calledId.Substring(_techPrefix.Length);
                foreach (var prefix in SplitList(_calledIdPrefixesToRemoveFirst))
                    if (calledId.StartsWith(prefix))
                    {
                        calledId = calledId.Substring(prefix.Length);
                        break;
                    }
            }
            if (!string.IsNullOrEmpty(_customCalledId))
                calledId = _customCalledId;
            sipCall.CalledIdWithOriginatorTranslations = calledId;
            sipCall.WriteToRoutingBillingLog("originator '{0}': CLD after translations = '{1}'", _originatorId, calledId);
            sipCall.CallViewModel.TenantId = TenantId;
            sipCall.CallViewModel.OriginatorId = _originatorId;
            sipCall.BlockedByFilter = !_filters.PassCall(sipCall.CallerId.User ?? "", calledId, sipCall, TenantId);
            if (sipCall.BlockedByFilter)
                return false;

            servicePlan = ServicePlan;
            if (servicePlan != null)
            {
                var rate = (_ssk ?? sipCall.SSK).Pricelists.GetRate(TenantId, servicePlan.PricelistId, calledId, true);
                if (rate == null)
                {
                    sipCall.WriteErrorToRoutingBillingLog("tariff '{0}' has no rate for CLD '{1}'", servicePlan.PricelistId, calledId);
                    return false;
                }
                if (!rate.EnabledNow)
                {
                    sipCall.WriteErrorToRoutingBillingLog("tariff '{0}' rate for prefix '{1}' is disabled", servicePlan.PricelistId, rate.Prefix);
                    return false;
                }
                sipCall.OriginatorRate = rate;
                sipCall.WriteToRoutingBillingLog("tariff = '{0}', rate = {1} (prefix '{2}' '{3}')", servicePlan.PricelistId, rate.RatePerMinuteNow, rate.Prefix, rate.Description);
            }

            sipCall.Disposed += () => OnCallEnded(sipCall);
            return true;
        }

        void OnCallEnded(SipCall sipCall)
        {
            TimeSpan? answeredDuration = sipCall.AnsweredDuration;
            _cdrStatisticsForStatus.OnCallEnded(sipCall.SipReleaseCause, answeredDuration, sipCall.SipReleaseCause == StatusCode.ServiceUnavailable, sipCall.BlockedByFilter, null);
            // The call's CDR holds the billed duration and rate (SipCall, when disposed).
            decimal cost = sipCall.CallViewModel.BilledDurationInMinutes * sipCall.CallViewModel.BilledRatePerMinute;
            if (cost != 0)
                AddBalance(-cost);
        }

        public void OnRejectingCall(SipCall sipCall)
        {
            _cdrStatisticsForStatus.OnCallEnded(StatusCode.ServiceUnavailable, null, true, sipCall?.BlockedByFilter ?? false, null);
        }

        /// <summary>
        /// A test call sent on behalf of this originator (CallXML &lt;call testCallFromOriginatorId&gt;).
        /// </summary>
        public void OnCreatedTestCall(SipCall call)
        {
            call.Originator = this;
            call.WriteToRoutingBillingLog("test call from originator '{0}'", _originatorId);
        }
        #endregion

        #region status
        CdrStatisticsForStatus _cdrStatisticsForStatus = new CdrStatisticsForStatus();
        public CdrStatisticsForStatus CdrStatisticsForStatus => _cdrStatisticsForStatus;
        public bool LowAcdNotificationAlerted { get; set; }
        public bool LowAsrNotificationAlerted { get; set; }

        [ThreadStatic]
        public static bool DisplayModeIsStatus;

        public ICommand ResetCdrStatisticsForStatus => new DelegateCommand(() =>
        {
            _cdrStatisticsForStatus = new CdrStatisticsForStatus { AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec };
        });

        void AsrAcdUpdated10Sec(float? asr, float? acd)
        {
            if (acd != null)
                MainViewModel.Instance.NotificationSettings.OnOriginatorAcdUpdated(this, acd.Value);
            if (asr != null)
                MainViewModel.Instance.NotificationSettings.OnOriginatorAsrUpdated(this, asr.Value);
        }

        public void OnTimer1S()
        {
            var ssk = _ssk;
            if (ssk != null)
            {
                var calls = ssk.Calls.Where(x => x.Originator == this).ToList();
                CurrentChannelsCount = calls.Count;
                CurrentConnectedChannelsCount = calls.Count(x => x.CallIsAnswered);
            }
        }

        /// <summary>
        /// Disables the originator when its EnabledUntil time has passed, and notifies.
        /// </summary>
        public void OnTimer10M()
        {
            if (_enabled && _enabledUntil != null && MainViewModel.Instance.DateTimeNowNonInterrupted > _enabledUntil.Value)
            {
                _enabled = false;
                if (_originators != null)
                    StaticObjects.InvokeSaveSettingsModule(_originators);
                MainViewModel.Instance.NotificationSettings.OnOriginatorDisabledOnTimeout(this);
            }
        }

        public void LoadState(XElement e)
        {
            var filtersState = e.Element("filtersState");
            if (filtersState != null)
                _filters.LoadState(filtersState);
            var cdrStatisticsState = e.Element("cdrStatisticsState");
            if (cdrStatisticsState != null)
            {
                _cdrStatisticsForStatus = CdrStatisticsForStatus.LoadState(cdrStatisticsState);
                _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec;
            }
        }

        public XElement SaveState()
        {
            var e = new XElement("o", new XAttribute("id", _originatorId ?? ""));
            e.Add(_filters.SaveState());
            e.Add(_cdrStatisticsForStatus.SaveState());
            return e;
        }

        public string HowToMakeCallInstructionsHtmlForOriginatorWebUi
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat("SIP server: {0}:{1}<br/>", HttpUtility.HtmlEncode(MainViewModel.Instance.LocalIpAddress), HttpUtility.HtmlEncode(MainViewModel.Instance.LocalSipPortsStr));
                if (AuthIpAddressesArr.Length != 0)
                    sb.AppendFormat("Calls from IP address(es) {0}{1}<br/>", HttpUtility.HtmlEncode(string.Join(", ", AuthIpAddressesArr)),
                        string.IsNullOrEmpty(_techPrefix) ? "" : ", called number starting with tech. prefix " + HttpUtility.HtmlEncode(_techPrefix));
                if (_authorizeByUserAndPassword)
                    foreach (var u in AuthUsers)
                        sb.AppendFormat("SIP user: {0}<br/>", HttpUtility.HtmlEncode(u._user));
                return sb.ToString();
            }
        }
        #endregion

        #region PayPal
        /// <summary>
        /// The token of the PayPal payment in progress; null when there is none.
        /// </summary>
        public string PaypalApiCurrentToken { get; set; }
        public decimal? PayWithPaypal_Amount { get; set; }

        /// <summary>
        /// Starts a PayPal express checkout (SetExpressCheckout) of PayWithPaypal_Amount and sends the browser to
        /// PayPal to approve it; PayPal sends it back to /OriginatorPaypalConfirmation.html.
        /// </summary>
        public ICommand PayWithPaypal => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            decimal amount = PayWithPaypal_Amount ?? 0;
            AssertPaymentAmount(amount);
            string webUi = WebThreadContext.CurrentRequest.Uri.GetLeftPart(UriPartial.Authority);
            var r = PaypalApiRequest("SetExpressCheckout", "PAYMENTREQUEST_0_AMT", PaypalAmount(amount),
                "PAYMENTREQUEST_0_CURRENCYCODE", Tenant.BaseCurrency, "PAYMENTREQUEST_0_PAYMENTACTION", "Sale",
                "PAYMENTREQUEST_0_DESC", "balance of " + _originatorId,
                "RETURNURL", webUi + "/OriginatorPaypalConfirmation.html", "CANCELURL", webUi + "/");
            PaypalApiCurrentToken = r["TOKEN"];
            WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.PaypalCheckoutUrl,
                Tenant.PaypalSandboxOrLive ? "https://www.sandbox.paypal.com/cgi-bin/webscr?cmd=_express-checkout&token=" : "https://www.paypal.com/cgi-bin/webscr?cmd=_express-checkout&token=")
                + HttpUtility.UrlEncode(PaypalApiCurrentToken));
        });

        public ICommand PayWithPaypal_Cancel => new DelegateCommand(() => { PaypalApiCurrentToken = null; });

        public void ConfirmPaypalPayment_GetExpressCheckoutDetails_DoExpressCheckoutPayment(out decimal amountGross, out decimal amountFee, out string currency)
        {
            if (string.IsNullOrEmpty(PaypalApiCurrentToken))
                throw new InvalidOperationException("there is no payment in progress");
            string token = PaypalApiCurrentToken;
            var d = PaypalApiRequest("GetExpressCheckoutDetails", "TOKEN", token);
            if (string.IsNullOrEmpty(d["PAYERID"]))
                throw new ApplicationException("not paid: the payment is not approved at PayPal (" + d["CHECKOUTSTATUS"] + ")");
            var p = PaypalApiRequest("DoExpressCheckoutPayment", "TOKEN", token, "PAYERID", d["PAYERID"],
                "PAYMENTREQUEST_0_AMT", d["PAYMENTREQUEST_0_AMT"], "PAYMENTREQUEST_0_CURRENCYCODE", d["PAYMENTREQUEST_0_CURRENCYCODE"],
                "PAYMENTREQUEST_0_PAYMENTACTION", "Sale");
            if (p["PAYMENTINFO_0_PAYMENTSTATUS"] != "Completed")
                throw new ApplicationException("not paid: payment status is " + p["PAYMENTINFO_0_PAYMENTSTATUS"]);
            amountGross = decimal.Parse(p["PAYMENTINFO_0_AMT"], System.Globalization.CultureInfo.InvariantCulture);
            amountFee = decimal.Parse(p["PAYMENTINFO_0_FEEAMT"] ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            currency = p["PAYMENTINFO_0_CURRENCYCODE"];
            PaypalApiCurrentToken = null;
            OnPaidToPaypal(amountGross, "PayPal " + p["PAYMENTINFO_0_TRANSACTIONID"]);
        }

        /// <summary>
        /// Confirms a payment in progress when the originator's page opens; an unconfirmed payment stays in progress.
        /// </summary>
        public void ConfirmPaypalPayment_GetExpressCheckoutDetails_DoExpressCheckoutPayment_IfPaymentIsStillInProgress()
        {
            if (string.IsNullOrEmpty(PaypalApiCurrentToken))
                return;
            try
            {
                ConfirmPaypalPayment_GetExpressCheckoutDetails_DoExpressCheckoutPayment(out decimal _, out decimal _, out string _);
            }
            catch (Exception ex)
            {
                Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, "PayPal payment is not confirmed: {0}", ex.Message);
            }
        }

        void AssertPaymentAmount(decimal amount)
        {
            if (amount <= 0 || amount < Tenant.OriginatorMinPaymentAmount)
                throw new ArgumentException(string.Format("amount must be at least {0} and greater than zero", Tenant.OriginatorMinPaymentAmount));
        }

        static string PaypalAmount(decimal amount) => amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The paid amount rises the balance as a paid payment of the originator.
        /// </summary>
        void OnPaidToPaypal(decimal amount, string description)
        {
            MainViewModel.Instance.MoneyMovements.AddNewOriginatorPayment2(this,
                new MoneyMovementViewModel(null) { _amount = amount, _paymentDescription = description }, true);
        }

        /// <summary>
        /// One call of the PayPal NVP API (setting PaypalApiUrl; else PayPal's sandbox or live API as the tenant
        /// chooses) with the tenant's API credentials; returns the answer's fields, throws when ACK is not success.
        /// </summary>
        System.Collections.Specialized.NameValueCollection PaypalApiRequest(string method, params string[] namesAndValues)
        {
            var t = Tenant;
            var q = HttpUtility.ParseQueryString("");
            q["METHOD"] = method;
            q["VERSION"] = "124.0";
            q["USER"] = t.PaypalApiUserName ?? "";
            q["PWD"] = t.PaypalApiPassword ?? "";
            q["SIGNATURE"] = t.PaypalApiSignature ?? "";
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                q[namesAndValues[i]] = namesAndValues[i + 1] ?? "";
            string url = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.PaypalApiUrl,
                t.PaypalSandboxOrLive ? "https://api-3t.sandbox.paypal.com/nvp" : "https://api-3t.paypal.com/nvp");
            string answer;
            using (var wc = new System.Net.WebClient())
            {
                wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                answer = wc.UploadString(url, q.ToString());
            }
            var r = HttpUtility.ParseQueryString(answer);
            Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, "PayPal {0}: {1}", method, r["ACK"]);
            if (r["ACK"] != "Success" && r["ACK"] != "SuccessWithWarning")
                throw new ApplicationException(string.Format("PayPal {0} failed: {1}", method, r["L_LONGMESSAGE0"] ?? r["ACK"]));
            return r;
        }

        public string PayWithCreditCard_CardNumber { get; set; }
        public string PayWithCreditCard_Expiry_Year { get; set; }
        public IEnumerable<string> PayWithCreditCard_Expiry_Years => Enumerable.Range(DateTime.Now.Year, 11).Select(x => x.ToString());
        public string PayWithCreditCard_Expiry_Month { get; set; }
        public IEnumerable<string> PayWithCreditCard_Expiry_Months => Enumerable.Range(1, 12).Select(x => x.ToString("00"));
        public string PayWithCreditCard_Expiry_CVV { get; set; }
        public string PayWithCreditCard_FirstName { get; set; }
        public string PayWithCreditCard_LastName { get; set; }
        public string PayWithCreditCard_Street { get; set; }
        public string PayWithCreditCard_Street2 { get; set; }
        public string PayWithCreditCard_City { get; set; }
        public string PayWithCreditCard_State { get; set; }
        public string PayWithCreditCard_Country { get; set; }
        public IEnumerable<string> PayWithCreditCard_Countries => System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures)
            .Select(c => { try { return new System.Globalization.RegionInfo(c.Name).TwoLetterISORegionName; } catch (ArgumentException) { return null; } })
            .Where(x => x != null && x.Length == 2).Distinct().OrderBy(x => x);
        public string PayWithCreditCard_ZIP { get; set; }
        public decimal? PayWithCreditCard_AmountUsd { get; set; }
        public string PayWithCreditCard_Status { get; set; }

        /// <summary>
        /// Pays PayWithCreditCard_AmountUsd from the card of the form through PayPal (DoDirectPayment); the outcome
        /// goes to PayWithCreditCard_Status, the paid amount to the balance.
        /// </summary>
        public ICommand PayWithCreditCardToPaypal => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            decimal amount = PayWithCreditCard_AmountUsd ?? 0;
            AssertPaymentAmount(amount);
            try
            {
                var r = PaypalApiRequest("DoDirectPayment", "PAYMENTACTION", "Sale", "AMT", PaypalAmount(amount), "CURRENCYCODE", Tenant.BaseCurrency,
                    "ACCT", PayWithCreditCard_CardNumber, "EXPDATE", PayWithCreditCard_Expiry_Month + PayWithCreditCard_Expiry_Year,
                    "CVV2", PayWithCreditCard_Expiry_CVV, "FIRSTNAME", PayWithCreditCard_FirstName, "LASTNAME", PayWithCreditCard_LastName,
                    "STREET", PayWithCreditCard_Street, "STREET2", PayWithCreditCard_Street2, "CITY", PayWithCreditCard_City,
                    "STATE", PayWithCreditCard_State, "COUNTRYCODE", PayWithCreditCard_Country, "ZIP", PayWithCreditCard_ZIP,
                    "IPADDRESS", WebThreadContext.CurrentRequest.RemoteEndPoint.Address.ToString());
                decimal paid = decimal.Parse(r["AMT"], System.Globalization.CultureInfo.InvariantCulture);
                OnPaidToPaypal(paid, "PayPal credit card " + r["TRANSACTIONID"]);
                PayWithCreditCard_Status = string.Format("paid {0} {1}, transaction {2}", r["AMT"], r["CURRENCYCODE"] ?? Tenant.BaseCurrency, r["TRANSACTIONID"]);
            }
            catch (Exception ex)
            {
                PayWithCreditCard_Status = "not paid: " + ex.Message;
            }
        });
        #endregion

        #region xml
        public XElement ToXml()
        {
            var e = new XElement("originator",
                new XAttribute("id", _originatorId ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("idInt32", OriginatorIdInt32),
                new XAttribute("enabled", _enabled),
                _enabledUntil.ToXAttribute("enabledUntil"),
                new XAttribute("authIpAddresses", _authIpAddresses ?? ""),
                new XAttribute("techPrefix", _techPrefix ?? ""),
                new XAttribute("authCallerIds", _authCallerIds ?? ""),
                new XAttribute("authCalledId", _authCalledId ?? ""),
                new XAttribute("authPIN", _authPIN ?? ""),
                new XAttribute("uacRegistrationUser", _uacRegistration_User ?? ""),
                new XAttribute("testCallAuthId", _testCallAuthId ?? ""),
                new XAttribute("authorizeByUserAndPassword", _authorizeByUserAndPassword),
                _maxChannelsCount.ToXAttribute("maxChannelsCount"),
                new XAttribute("parentOriginatorId", _parentOriginatorId ?? ""),
                new XAttribute("routingGroupId", _routingGroupId ?? ""),
                new XAttribute("servicePlanId", _servicePlanId ?? ""),
                new XAttribute("calledIdPrefixesToRemoveFirst", _calledIdPrefixesToRemoveFirst ?? ""),
                new XAttribute("customCallerId", _customCallerId ?? ""),
                new XAttribute("customCalledId", _customCalledId ?? ""),
                new XAttribute("customerName", _customerName ?? ""),
                new XAttribute("address", _address ?? ""),
                new XAttribute("email", _email ?? ""),
                new XAttribute("language", _language ?? ""),
                new XAttribute("webUiUserId", _webUiUserId ?? ""),
                new XAttribute("webUiPassword", StaticObjects.EncryptDemoEventMessage(_webUiPassword ?? "")),
                new XAttribute("balance", Balance),
                new XAttribute("maxCredit", _maxCredit),
                string.IsNullOrEmpty(_routeType) ? null : new XAttribute("routeType", _routeType),
                new XAttribute("recordCallsRX", _recordCallsRX),
                new XAttribute("recordCallsTX", _recordCallsTX),
                new XAttribute("recordCallsMixed", _recordCallsMixed));
            _filters.ToXml(e);
            foreach (var u in AuthUsers)
                e.Add(new XElement("authUser", new XAttribute("user", u._user ?? ""), new XAttribute("password", StaticObjects.EncryptDemoEventMessage(u.Password ?? "")), new XAttribute("customCallerId", u._customCallerId ?? "")));
            foreach (var d in DidForwardModeEntries)
                e.Add(new XElement("didForward", new XAttribute("authCalledId", d.AuthCalledId ?? "")));
            if (_callxmlScript != null)
                e.Add(new XElement("script", _callxmlScriptType == null ? null : new XAttribute("type", _callxmlScriptType), new XElement(_callxmlScript)));
            return e;
        }

        static string Str(XElement e, string name) => (string)e.Attribute(name);

        public static OriginatorViewModel FromXml(OriginatorsViewModel originators, SoftswitchKernel ssk, XElement e)
        {
            var o = new OriginatorViewModel(ssk, originators, true)
            {
                _originatorId = Str(e, "id"),
                TenantId = Str(e, "tenantId") ?? "",
                _originatorIdInt32 = XmlHelper.ToInt32Nullable(e.Attribute("idInt32")) ?? 0,
                _enabled = XmlHelper.ToBooleanDefaultTrue(e.Attribute("enabled")),
                _enabledUntil = XmlHelper.ToDateTimeNullable(e.Attribute("enabledUntil")),
                _authIpAddresses = Str(e, "authIpAddresses") ?? "",
                _techPrefix = Str(e, "techPrefix") ?? "",
                _authCallerIds = Str(e, "authCallerIds") ?? "",
                _authCalledId = Str(e, "authCalledId"),
                _authPIN = Str(e, "authPIN"),
                _uacRegistration_User = Str(e, "uacRegistrationUser"),
                _testCallAuthId = Str(e, "testCallAuthId"),
                _authorizeByUserAndPassword = XmlHelper.ToBooleanDefaultFalse(e.Attribute("authorizeByUserAndPassword")),
                _maxChannelsCount = XmlHelper.ToInt32Nullable(e.Attribute("maxChannelsCount")),
                _parentOriginatorId = Str(e, "parentOriginatorId"),
                _routingGroupId = Str(e, "routingGroupId"),
                _servicePlanId = Str(e, "servicePlanId"),
                _calledIdPrefixesToRemoveFirst = Str(e, "calledIdPrefixesToRemoveFirst") ?? "",
                _customCallerId = Str(e, "customCallerId"),
                _customCalledId = Str(e, "customCalledId"),
                _customerName = Str(e, "customerName"),
                _address = Str(e, "address"),
                _email = Str(e, "email"),
                _language = Str(e, "language"),
                _webUiUserId = Str(e, "webUiUserId"),
                _webUiPassword = StaticObjects.DecryptDemoEventMessage(Str(e, "webUiPassword") ?? ""),
                _balance = XmlHelper.ToDecimalNullable(e.Attribute("balance")) ?? 0,
                _maxCredit = XmlHelper.ToDecimalNullable(e.Attribute("maxCredit")) ?? 0,
                _routeType = Str(e, "routeType"),
                _recordCallsRX = XmlHelper.ToBooleanDefaultFalse(e.Attribute("recordCallsRX")),
                _recordCallsTX = XmlHelper.ToBooleanDefaultFalse(e.Attribute("recordCallsTX")),
                _recordCallsMixed = XmlHelper.ToBooleanDefaultFalse(e.Attribute("recordCallsMixed")),
            };
            o._filters.FromXml(e);
            foreach (var u in e.Elements("authUser"))
                o.AuthUsers.Add(new AuthUserCredential(o, Str(u, "user"), StaticObjects.DecryptDemoEventMessage(Str(u, "password") ?? ""), Str(u, "customCallerId")));
            foreach (var d in e.Elements("didForward"))
                o.DidForwardModeEntries.Add(new DidForwardModeEntry(o) { AuthCalledId = Str(d, "authCalledId") });
            var script = e.Element("script");
            if (script != null)
            {
                o._callxmlScriptType = Str(script, "type");
                o._callxmlScript = script.Elements().FirstOrDefault();
            }
            return o;
        }
        #endregion

        #region web UI
        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            if (MainViewModel.Instance.Originators.OriginatorsForAllTenants.Any(x => x.TenantId == TenantId && x._parentOriginatorId == _originatorId))
                throw new ApplicationException(string.Format("originator '{0}' is the parent of other originators", _originatorId));
            lock (_originators.OriginatorsForAllTenants)
                _originators.OriginatorsForAllTenants.Remove(this);
            _originators.ResetCredentialsByUserNameCache();
            _originators.OnOriginatorEdited(this);
            MainViewModel.Instance.DIDs.ResetAuthenticationCache();
        });

        string IDataElementForHtmlTable.HtmlTableHeader => DisplayModeIsStatus
            ? "<tr><th>Id</th><th>Channels</th><th>ASR</th><th>ACD</th><th></th></tr>"
            : "<tr><th>Id</th><th>Enabled</th><th>Max channels</th><th>Auth. IP addresses</th><th>Balance</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => DisplayModeIsStatus
            ? string.Format("<tr><td><a href='/OriginatorDetails.html?originatorId={1}'>{0}</a></td><td>{2}/{3}</td><td>{4}</td><td>{5}</td><td><s3Button command='ResetCdrStatisticsForStatus' tooltip='Reset' text='R' refreshTable='true' /></td></tr>",
                HttpUtility.HtmlEncode(_originatorId), HttpUtility.UrlEncode(_originatorId), CurrentConnectedChannelsCount, CurrentChannelsCount, _cdrStatisticsForStatus.AsrReportHtml, _cdrStatisticsForStatus.AcdReportHtml)
            : string.Format("<tr><td>{0}</td><td><s3CheckBox value='Enabled' /></td><td><s3EditText value='MaxChannelsCount' width='70px' /></td><td><s3EditText value='AuthIpAddresses' width='120px' /></td><td>{2}</td>" +
                "<td><a href='/OriginatorDetails.html?originatorId={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the originator?' /></td></tr>",
                HttpUtility.HtmlEncode(_originatorId), HttpUtility.UrlEncode(_originatorId), Balance.ToString("0.00", StaticObjects.CultureInfoEnUs));
        string IDataElementForHtmlTable.Id => _originatorId;
        #endregion
    }

    /// <summary>
    /// A called number by which the originator's incoming calls are authenticated in DID forwarding mode.
    /// </summary>
    public class DidForwardModeEntry : IDataElementForHtmlTable
    {
        readonly OriginatorViewModel _originator;
        public string AuthCalledId { get; set; }
        public DidForwardModeEntry(OriginatorViewModel originator) { _originator = originator; }
        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Number</th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td></tr>", HttpUtility.HtmlEncode(AuthCalledId));
        string IDataElementForHtmlTable.Id => AuthCalledId;
    }
}
