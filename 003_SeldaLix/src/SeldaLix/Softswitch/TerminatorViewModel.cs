/*
 * Holds the settings and live counters of one SIP termination route and builds the target SIP URI
 * for an outgoing call leg from them. Property setters assert web write access and then call
 * OnTerminatorEdited on the owning TerminatorsViewModel. ToXml and FromXml persist the settings,
 * while SaveState and LoadState carry the filter and CDR statistics state. During routing,
 * GetTargetUriOrEnumerateNextTerminatorOrReject runs ApplyFilter, ApplyRoutingGroupItem, a margin
 * check and caller/called rewrites before GetTargetUri, and IsAvailableForCallRightNow gates use
 * by enabled state, channels, daily connected time and call spacing. OnCreatedCallLegB ties a new
 * leg B to this instance and hooks its end to update statistics, while OnTimer1S resets the daily
 * counter at each date change and recounts channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.RFC2327;
using SeldaLix.SIP.Filtering;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using SeldaLix.WebServer;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// GUI class
    /// </summary>
    public class TerminatorViewModel : BaseNotify, IDataElementForHtmlTable
    {
        #region persistent properties 
        /// <summary>
        /// Key of the terminator: written as the "id" XML attribute, used in HTML links and log
        /// lines, and matched against routing group items in Remove to refuse deleting a terminator
        /// that is still referenced.
        /// </summary>
        public string TerminatorId { get; set; }
        /// <summary>
        /// Null and empty are treated differently: only a null value lets Tenant fall back to the
        /// web request's tenant, and FromXml stores "" when the attribute is missing, so loaded
        /// terminators always resolve through the tenants collection.
        /// </summary>
        public string TenantId { get; set; }
        
        /// <summary>
        /// gets current tenant, retrieved from custom field or from web request context
        /// </summary>
        public TenantViewModel Tenant
        {
            get
            {
                // Inside a web request, a terminator without a tenant id resolves to the
                // requesting tenant; in every other case, including on kernel threads, the id is
                // looked up in MainViewModel's tenants.
                if (WebThreadContext.ProcessingRequestNow && TenantId == null)
                    return WebThreadContext.CurrentTenantCL;
                return MainViewModel.Instance.Tenants.GetTenantById(TenantId, false);
            }
        }
        /// <summary>
        /// Composite text used in log output (GetTargetUriOrEnumerateNextTerminatorOrReject formats
        /// this instance directly): tenant "t1" with terminator "gw" gives "t1_gw", while an empty
        /// or null tenant gives just "gw".
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(TenantId))
                return TerminatorId;
            return TenantId + "_" + TerminatorId;
        }

        public bool _enabled;
        /// <summary>
        /// Each setter in this class asserts write access before the field changes, then notifies
        /// the owner; _terminators is null for instances built with the parameterless constructor,
        /// and the null-checked setters then skip the notification.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _enabled = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Effective state used by IsAvailableForCallRightNow: false when disabled, or when
        /// EnabledUntil is set and the uninterrupted clock is already past it. The comparison is
        /// strict, so at exactly the EnabledUntil instant the terminator still counts as enabled.
        /// </summary>
        public bool EnabledNow
        {
            get
            {
                if (!_enabled) return false;
                if (_enabledUntil.HasValue && MainViewModel.Instance.DateTimeNowNonInterrupted > _enabledUntil.Value)
                    return false;
                return true;
            }
        }

        public string _supplierId;
        public string SupplierId
        {
            get { return _supplierId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _supplierId = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Resolves the supplier by matching both TenantId and SupplierId among the suppliers of
        /// all tenants. An empty id gives null, but a set id with no match throws, so callers see a
        /// stale id as an exception, not as null.
        /// </summary>
        public SupplierViewModel Supplier
        {
            get
            {
                if (string.IsNullOrEmpty(_supplierId)) return null;
                SupplierViewModel sup = MainViewModel.Instance.Suppliers.SuppliersForAllTenants.FirstOrDefault(x => x.TenantId == TenantId && x.SupplierId == SupplierId);
                if (sup == null) throw new Exception("Supplier is not found by ID " + SupplierId);
                return sup;
            }
        }
        /// <summary>
        /// Constant weight, so every terminator counts the same wherever this value is read.
        /// </summary>
        public double WeightInSupplierRouting
        {
            get { return 1.0; }
        }

        public string _originatorSupplierId;
        public string OriginatorSupplierId
        {
            get { return _originatorSupplierId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _originatorSupplierId = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Same lookup rule as Supplier, but over the originators collection: empty id gives null,
        /// an unknown id throws.
        /// </summary>
        public OriginatorViewModel OriginatorSupplier
        {
            get
            {
                if (string.IsNullOrEmpty(_originatorSupplierId)) return null;
                OriginatorViewModel sup = MainViewModel.Instance.Originators.Originators.FirstOrDefault(x => x.TenantId == TenantId && x.OriginatorId == _originatorSupplierId);
                if (sup == null) throw new Exception("Originator supplier is not found by ID " + _originatorSupplierId);
                return sup;
            }
        }


        public string _routeType;
        public string RouteType
        {
            get { return _routeType; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _routeType = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        public string[] RouteTypes
        {
            get
            {
                return RouteTypesS;
            }
        }
        /// <summary>
        /// A new array is built on every read. The trailing empty string is one of the offered
        /// values and matches the "" that FromXml stores when the routeType attribute is absent.
        /// </summary>
        public static string[] RouteTypesS
        {
            get
            {
                return new[] { RouteType_CLI, RouteType_NCLI, RouteType_CLINCLI, RouteType_CC, "" };
            }
        }
        public const string RouteType_CLI = "CLI";
        public const string RouteType_NCLI = "NCLI";
        public const string RouteType_CLINCLI = "CLI+NCLI";
        public const string RouteType_CC = "CC";

        /// <summary>
        /// Optional end of the enabled period; EnabledNow compares it with the uninterrupted clock,
        /// and null means no end.
        /// </summary>
        private DateTime? _enabledUntil;
        public DateTime? EnabledUntil
        {
            get { return _enabledUntil; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _enabledUntil = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Set when a leg B is created and again when it ends (OnCallEnded), and saved to and
        /// loaded from XML; null until the first call.
        /// </summary>
        private DateTime? _lastCallTime;
        /// <summary>
        /// Null until a call has been recorded; otherwise the difference between the uninterrupted
        /// clock and the last call time, which can be an end time if the last leg has already
        /// finished.
        /// </summary>
        private TimeSpan? TimeSinceLastCall
        {
            get
            {
                DateTime dateTimeNow = MainViewModel.Instance.DateTimeNowNonInterrupted;
                if (!_lastCallTime.HasValue) return null;
                return dateTimeNow - _lastCallTime.Value;
            }
        }
        private double? TimeSinceLastCallS
        {
            get
            {
                TimeSpan? ts = TimeSinceLastCall;
                if (!ts.HasValue) return null;
                return ts.Value.TotalSeconds;
            }
        }
        /// <summary>
        /// Formatted with one decimal, e.g. 12.34 seconds since the last call shows "12.3 seconds";
        /// "N/A" when no call has been recorded.
        /// </summary>
        public string TimeSinceLastCallStr
        {
            get
            {
                if (!TimeSinceLastCallS.HasValue)
                    return "N/A";
                return string.Format("{0:0.0} seconds", TimeSinceLastCallS);
            }
        }

        /// <summary>
        /// Spacing threshold in seconds for IsAvailableForCallRightNow; null turns the spacing
        /// check off.
        /// </summary>
        private int? _minTimeBetweenCallsS;
        public int? MinTimeBetweenCallsS
        {
            get { return _minTimeBetweenCallsS; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _minTimeBetweenCallsS = value;
                _terminators.OnTerminatorEdited(this);
            }
        }

        CdrStatisticsForStatus _cdrStatisticsForStatus = new CdrStatisticsForStatus();
        public CdrStatisticsForStatus CdrStatisticsForStatus { get { return _cdrStatisticsForStatus; } }
        /// <summary>
        /// Each read returns a new command. It swaps in a fresh statistics object instead of
        /// clearing the old one, so the ASR/ACD callback must be attached again, as the constructor
        /// and LoadState also do; without that, low ASR/ACD notifications would stop for this
        /// terminator.
        /// </summary>
        public ICommand ResetCdrStatisticsForStatus
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    _cdrStatisticsForStatus = new CdrStatisticsForStatus();
                    _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec;
                });
            }
        }
        /// <summary>
        /// Both alert flags are persisted in ToXml and FromXml; they are set and cleared outside
        /// this class.
        /// </summary>
        public bool LowAcdNotificationAlerted { get; set; }
        public bool LowAsrNotificationAlerted { get; set; }
        /// <summary>
        /// The three recording flags are plain settings here: stored, persisted and reported to the
        /// owner on change.
        /// </summary>
        public bool _recordCallsRX;
        public bool RecordCallsRX
        {
            get { return _recordCallsRX; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _recordCallsRX = value; if (_terminators != null) _terminators.OnTerminatorEdited(this); }
        }
        public bool _recordCallsTX;
        public bool RecordCallsTX
        {
            get { return _recordCallsTX; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _recordCallsTX = value; if (_terminators != null) _terminators.OnTerminatorEdited(this); }
        }
        public bool _recordCallsMixed;
        public bool RecordCallsMixed
        {
            get { return _recordCallsMixed; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _recordCallsMixed = value; if (_terminators != null) _terminators.OnTerminatorEdited(this); }
        }

        public string _ipAddress;
        public string IpAddress
        {
            get { return _ipAddress; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Trimmed so surrounding spaces do not end up in the host part of the URI that
                // GetTargetUri builds. After notifying the owner, the DID authentication cache is
                // reset, as Remove also does, so cached results do not outlast the address change.
                _ipAddress = value.Trim();
                if (_terminators != null)
                {
                    _terminators.OnTerminatorEdited(this);
                    MainViewModel.Instance.DIDs.ResetAuthenticationCache();
                }
            }
        }

        public int? _port;
        public int? Port
        {
            get { return _port; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _port = value;
                _terminators.OnTerminatorEdited(this);
            }
        }
        public bool _ipAddressIsDynamic;
        public bool IpAddressIsDynamic
        {
            get { return _ipAddressIsDynamic; }
            // Switching to a dynamic address fills an empty AuthUser or AuthPassword with an
            // 8-character random string, because IpAddressIsDynamic_RegisterStatusHtml treats
            // missing credentials as not ready. The fields are written directly, so the AuthUser
            // setter with its uniqueness assertion is not run.
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _ipAddressIsDynamic = value;
                if (value)
                {
                    if (string.IsNullOrEmpty(_authUser))
                        _authUser = WebThreadContext.RandomString(8);
                    if (string.IsNullOrEmpty(_authPassword))
                        _authPassword = WebThreadContext.RandomString(8);
                }
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        /// <summary>
        /// Defaults to "udp"; ToXml and FromXml fall back to the same value when it is null or
        /// missing. GetTargetUri copies any non-empty value onto the target URI.
        /// </summary>
        string _transport = "udp";
        public string Transport
        {
            get { return _transport; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _transport = value;
                _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Choices offered for Transport; a new array is built on every read.
        /// </summary>
        public string[] Transports
        {
            get
            {
                return new[] { "udp", "tcp", "tls" };
            }
        }

        public string _proxyIpAddress;
        public string ProxyIpAddress
        {
            get { return _proxyIpAddress; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Trimmed like IpAddress; a non-empty value makes GetTargetUri send through this
                // proxy.
                _proxyIpAddress = value.Trim();
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        public int? _proxyPort;
        public int? ProxyPort
        {
            get { return _proxyPort; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _proxyPort = value;
                _terminators.OnTerminatorEdited(this);
            }
        }


        /// <summary>
        /// For a dynamic terminator, shows the contact of an unexpired registration, or "[not
        /// registered]"; otherwise the configured static IP address.
        /// </summary>
        public string IpAddressForWebUiTable
        {
            get
            {
                if (IpAddressIsDynamic)
                {
                    if (IpAddressIsDynamic_RegistrationIsNotExpired)
                        return _ipAddressIsDynamic_RegisteredFromContact;
                    return "[not registered]";
                }
                return IpAddress;
            }
        }

        /// <summary>
        /// Checks credentials first, then registration, so a terminator missing a user name or
        /// password reports that even if an old registration is still valid. The registered contact
        /// is HTML-encoded because it comes from the REGISTER request.
        /// </summary>
        public string IpAddressIsDynamic_RegisterStatusHtml
        {
            get
            {
                if (string.IsNullOrEmpty(AuthPassword) || string.IsNullOrEmpty(AuthUser))
                    return "<span style='color: red'>enter auth. user name and password</span>";
                if (!IpAddressIsDynamic_RegistrationIsNotExpired)
                    return "<span style='color: red'>not registered. configure your terminator to send REGISTER to " +
                        MainViewModel.Instance.LocalIpAddress +
                        ":" + 
                        MainViewModel.Instance.LocalSipPortsStr +
                        ", insert SIMs into GSM gateway</span>";
                return "<span style='color: green'>registered from " + HttpUtility.HtmlEncode(_ipAddressIsDynamic_RegisteredFromContact) + "</span>";
            }
        }
        private DateTime? _ipAddressIsDynamic_RegistrationExpires; // null means never expires
        string _ipAddressIsDynamic_RegisteredFromContact;
        /// <summary>
        /// A missing expiry time counts as not registered. The registration stays valid only while
        /// the kernel clock (_ssk.DateTimeNow) is strictly before the expiry; note that this is the
        /// kernel clock, while EnabledNow uses the MainViewModel clock.
        /// </summary>
        private bool IpAddressIsDynamic_RegistrationIsNotExpired
        {
            get
            {
                if (!_ipAddressIsDynamic_RegistrationExpires.HasValue)
                    return false;
                return _ssk.DateTimeNow < _ipAddressIsDynamic_RegistrationExpires.Value;
            }
        }

        /// <summary>
        /// called by SoftswitchKernel when it finds out that dynamic IP address for this user cached in this.IpAddressIsDynamic_Contact is outdated
        /// </summary>
        public void OnUasUserRegisteredWithDynamicIpAddress(string contact, int expires, string lineReqUriHost, int lineReqUriPort)
        {
            // Registration data is kept only in memory: ToXml writes none of these fields, and no
            // edit notification is raised. Expiry is the kernel clock plus expires seconds, e.g.
            // 3600 gives one hour from now, while 0 makes the registration expire at once because
            // the check is strictly "now < expiry".
            if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, TerminatorId, LogLevel.Debug, ">> TerminatorViewModel.OnUasUserRegisteredWithDynamicIpAddress({0}) lineReqUriPort={1}", contact, lineReqUriPort);
            _ipAddressIsDynamic_RegisteredFromContact = contact;
            _ipAddressIsDynamic_RegistrationExpires = _ssk.DateTimeNow.AddSeconds(expires);
            // The local SIP port that received the REGISTER is kept so that calls to this
            // terminator can be sent from the same port.
            RegisteredAtLocalSipPort = lineReqUriPort;
        }
        public string _authUser;
        public string AuthUser
        {
            get { return _authUser; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Setting the same name again returns early, so it neither runs the
                // application-wide uniqueness assertion nor notifies the owner.
                if (_authUser == value)
                    return;
                MainViewModel.Instance.AssertUniqueSipAuthUser(value);
                _authUser = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        public string _authPassword;
        public string AuthPassword
        {
            get { return _authPassword; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // In GetTargetUri, AuthUser and AuthPassword take effect only when both are
                // non-empty; ToXml stores this value through
                // StaticObjects.EncryptDemoEventMessage.
                _authPassword = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        public bool SendRegister_unimpl { get; set; }

        public string _gatewayId;
        /// <summary>
        /// A non-empty gateway id changes the status cell to the SIM management text when no
        /// channels are active.
        /// </summary>
        public string GatewayId
        {
            get { return _gatewayId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _gatewayId = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private string _localSipAddress;
        /// <summary>
        /// used in SDP exchange
        /// </summary>
        public string LocalSipAddress
        {
            get {
                // An empty value falls back to the SDP address from SessionDescription. ToXml
                // writes the raw field, so the fallback is never saved. GetTargetUri uses this
                // address when UseLocalIpAddressInFromHeader wraps the caller ID.
                if (string.IsNullOrEmpty(_localSipAddress))
                    return SessionDescription.LocalIpAddressForSdp;
                return _localSipAddress; 
            }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _localSipAddress = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// used for SIP origination by SoftswitchKernel.CreateCallLegB()
        /// </summary>
        public int? RegisteredAtLocalSipPort { get; set; }

        private bool _useLocalIpAddressInFromHeader = false;
        /// <summary>
        /// When on, GetTargetUri turns the caller ID into
        /// "sip:&lt;caller&gt;@&lt;LocalSipAddress&gt;"; a later non-empty auth pair still replaces
        /// it.
        /// </summary>
        public bool UseLocalIpAddressInFromHeader
        {
            get { return _useLocalIpAddressInFromHeader; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _useLocalIpAddressInFromHeader = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        /// <summary>
        /// "All" is the text for PayloadType.Unknown in both codec settings: the getters return it
        /// for Unknown and the string setters map it back.
        /// </summary>
        private const string Codec_All = "All";
        /// <summary>
        /// for codec settings in WinPCap RTP Proxy
        /// </summary>
        public IEnumerable<string> CodecsStr
        {
            get {
                // Choices for the codec combo boxes: "All" first, then the names of the listed
                // payload types as produced by ToString, which the string setters parse back.
                return new[] { Codec_All, PayloadType.G711A.ToString(), PayloadType.G711U.ToString(), PayloadType.G723.ToString(), PayloadType.G729.ToString() };
            }
        }

        /// <summary>
        /// for codec settings in WinPCap RTP Proxy
        /// </summary>
        PayloadType _desiredCodec = PayloadType.Unknown;
        public PayloadType DesiredCodec
        {
            get { return _desiredCodec; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _desiredCodec = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// for codec settings in WinPCap RTP Proxy
        /// </summary>
        public string DesiredCodecStr
        {
            get
            {
                if (_desiredCodec != PayloadType.Unknown)
                    return _desiredCodec.ToString();
                return Codec_All;
            }
            // Goes through DesiredCodec, so the write-access check and notification apply: "All"
            // stores Unknown, while any other text such as "G729" is parsed by
            // PayloadTypeConverter.
            set { DesiredCodec = (value == Codec_All) ? PayloadType.Unknown : PayloadTypeConverter.StringToPayloadType(value); }
        }

        /// <summary>
        /// for codec settings in WinPCap RTP Proxy
        /// </summary>
        PayloadType _forcedCodec = PayloadType.Unknown;
        public PayloadType ForcedCodec
        {
            get { return _forcedCodec; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _forcedCodec = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// for codec settings in WinPCap RTP Proxy
        /// </summary>
        public string ForcedCodecStr
        {
            get
            {
                if (_forcedCodec != PayloadType.Unknown)
                    return _forcedCodec.ToString();
                return Codec_All;
            }
            // Same mapping as DesiredCodecStr, applied to the forced codec.
            set { ForcedCodec = (value == Codec_All) ? PayloadType.Unknown : PayloadTypeConverter.StringToPayloadType(value); }
        }

        private bool _enableTranscoding = true;
        /// <summary>
        /// Defaults to true; FromXml uses ToBooleanDefaultTrue so a missing attribute keeps that
        /// default.
        /// </summary>
        public bool EnableTranscoding
        {
            get { return _enableTranscoding; }
            set
            {
                _enableTranscoding = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        private bool _tryWithoutTranscoding = false;
        public bool TryWithoutTranscoding
        {
            get { return _tryWithoutTranscoding; }
            set
            {
                _tryWithoutTranscoding = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Stored as the display text of a mode; "default" unless set or loaded.
        /// </summary>
        private string _rtpProxyMode = RtpProxyMode_default;
        public string RtpProxyMode
        {
            get { return _rtpProxyMode; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _rtpProxyMode = value; 
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        public string[] RtpProxyModes
        {
            get
            {
                return RtpProxyModesS;
            }
        }
        /// <summary>
        /// The "fast RTP proxy" entry is offered only when the kernel has a WinpcapRtpProxyManager.
        /// The "transcoding" constant is never offered; FromXml replaces it with "via switch".
        /// </summary>
        public static string[] RtpProxyModesS
        {
            get
            {
                var list = new List<string>() { RtpProxyMode_default, RtpProxyMode_openRTP, RtpProxyMode_viaSwitch };
                if (MainViewModel.Instance.CallxmlEngine.SSK.WinpcapRtpProxyManager != null)
                    list.Add(RtpProxyMode_winpcapRtpProxy);
                return list.ToArray();
            }
        }
        public const string RtpProxyMode_default = "default";
        public const string RtpProxyMode_openRTP = "open RTP";
        public const string RtpProxyMode_winpcapRtpProxy = "fast RTP proxy";
        public const string RtpProxyMode_transcodingobs = "transcoding";
        public const string RtpProxyMode_viaSwitch = "via switch";

        private int? _18xtimeoutS = 30;
        /// <summary>
        /// Default 30 seconds; the setter clamps to 1..600, e.g. 0 becomes 1 and 900 becomes 600. A
        /// null value passes unchanged because lifted comparisons with null are false. FromXml
        /// bypasses the clamp, and a missing attribute loads as null, not 30.
        /// </summary>
        public int? _18xTimeoutS
        {
            get { return _18xtimeoutS; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 600) value = 600;
                _18xtimeoutS = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private int? _2xxtimeoutS = 90;
        /// <summary>
        /// Same clamping rules as _18xTimeoutS, with a default of 90 seconds.
        /// </summary>
        public int? _2xxTimeoutS
        {
            get { return _2xxtimeoutS; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 600) value = 600;
                _2xxtimeoutS = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private int? _maxConnectedTimeM = 120;
        /// <summary>
        /// Minutes, default 120, clamped to 1..3000 (60*50); null passes through unchanged.
        /// </summary>
        public int? MaxConnectedTimeM
        {
            get { return _maxConnectedTimeM; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 60*50) value = 60*50;
                _maxConnectedTimeM = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        public double? _antiFasConnectionDelayMs;
        /// <summary>
        /// Milliseconds, clamped to 1..60000; null leaves the delay unset.
        /// </summary>
        public double? AntiFasConnectionDelayMs
        {
            get { return _antiFasConnectionDelayMs; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                if (value > 60000) value = 60000;
                _antiFasConnectionDelayMs = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private string _antiFasRingingTimePeriodsMs;
        /// <summary>
        /// Free text stored as given; this class only persists it.
        /// </summary>
        public string AntiFasRingingTimePeriodsMs
        {
            get { return _antiFasRingingTimePeriodsMs; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _antiFasRingingTimePeriodsMs = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        public string _calledIdPrefixesToRemove;
        /// <summary>
        /// Semicolon-separated prefixes, consumed by GetTargetCalledId. Spaces are removed and null
        /// becomes "", so " 00; 44" is stored as "00;44".
        /// </summary>
        public string CalledIdPrefixesToRemove
        {
            get { return _calledIdPrefixesToRemove; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _calledIdPrefixesToRemove = (value ?? "").Replace(" ", "");
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private string _customCallerId;
        /// <summary>
        /// Same normalization as CalledIdPrefixesToRemove. GetTargetUri uses it only when no caller
        /// ID number list is configured.
        /// </summary>
        public string CustomCallerId
        {
            get { return _customCallerId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _customCallerId = (value ?? "").Replace(" ", "");
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private string _customCallerIdListId;
        /// <summary>
        /// Id of a number list in the tenant's NumberListsManager; when set, GetTargetUri takes the
        /// caller ID from that list and ignores CustomCallerId.
        /// </summary>
        public string CustomCallerIdListId
        {
            get { return _customCallerIdListId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _customCallerIdListId = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private string _customCalledId;
        /// <summary>
        /// When non-empty, GetTargetUri puts it into the URI user part after the prefix rules, so
        /// it replaces the translated called number entirely.
        /// </summary>
        public string CustomCalledId
        {
            get { return _customCalledId; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _customCalledId = (value ?? "").Replace(" ", "");
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        
        public string _calledIdPrefixToAdd;
        /// <summary>
        /// Stored as given, with no space stripping, and prepended by GetTargetCalledId after the
        /// prefixes have been removed.
        /// </summary>
        public string CalledIdPrefixToAdd
        {
            get { return _calledIdPrefixToAdd; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _calledIdPrefixToAdd = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private string _customRingbackTones;
        /// <summary>
        /// seconds; example: 1;2
        /// used for upstream 180 Ringing or 183 with silent media
        /// </summary>
        public string CustomRingbackTones
        {
            // GetRingbackTone hands out the entries of this list one after another.
            get { return _customRingbackTones; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _customRingbackTones = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        private int _numberOfTimesToRetryOn503 = 0; // 0 to 10
        /// <summary>
        /// Out-of-range values are rejected with ArgumentException rather than clamped like the
        /// timeouts. FromXml assigns the field directly and uses 0 when the attribute is missing.
        /// </summary>
        public int NumberOfTimesToRetryOn503
        {
            get { return _numberOfTimesToRetryOn503; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value > 10 || value < 0)
                    throw new ArgumentException("value is out of allowed range");
                _numberOfTimesToRetryOn503 = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        
        private bool _enable3xxRedirection;
        public bool Enable3xxRedirection
        {
            get { return _enable3xxRedirection; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _enable3xxRedirection = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        /// <summary>
        /// Created by the two-argument constructor with this instance as owner, and null for
        /// instances from the parameterless one; ApplyFilter throws and catches its own error in
        /// that case.
        /// </summary>
        readonly Filters _filters;
        public Filters Filters { get { return _filters; } }

        private string _callxmlElementName;
        /// <summary>
        /// used for originated SIP calls. such calls are injected into the call processing in the element <sip>, with return to specified elementName
        /// </summary>
        public string CallxmlElementName
        {
            // Persisted name of a CallXML element; this class only stores it.
            get { return _callxmlElementName; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callxmlElementName = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }

        /// <summary>
        /// Default 4 channels. IsAvailableForCallRightNow compares current channels against it, and
        /// a null limit makes that comparison false, so null means unlimited there.
        /// </summary>
        public int? _maxChannelsCount = 4;
        public int? MaxChannelsCount
        {
            get { return _maxChannelsCount; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Order of caps: lower bound 1, then the tenant limit, then the licence limit.
                // Example: 50 with tenant limit 20 and licence 10 gives 20, then 10. Null becomes
                // the tenant limit when the tenant has one; otherwise it stays null, since null >
                // licence is false. A missing tenant throws before anything is stored.
                if (value < 1) value = 1;

                var tenant = Tenant;
                if (tenant == null)
                    throw new Exception("Tenant is null");
                var maxChannelsCountForTenant = tenant.MaxChannelsCount;
                if (maxChannelsCountForTenant.HasValue)
                {
                    if (value.HasValue && value > maxChannelsCountForTenant.Value) value = maxChannelsCountForTenant.Value;  // tenant limits
                    if (!value.HasValue) value = maxChannelsCountForTenant.Value; // tenant limits
                }

                if (value > MainViewModel.Instance.LicensedMaxNumberOfParallelCallsInt) 
                    value = MainViewModel.Instance.LicensedMaxNumberOfParallelCallsInt; // software owner limits

                _maxChannelsCount = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        public int CurrentChannelsCountD;
        public int CurrentConnectedChannelsCountD;
        /// <summary>
        /// Refreshed by OnTimer1S from the kernel's call list, so between ticks it may not yet
        /// include calls just created.
        /// </summary>
        public int CurrentChannelsCount { get; set; }
        public int CurrentConnectedChannelsCount { get; set; }

        /// <summary>
        /// Thread-static, so a value set while serving one request thread does not change how
        /// tables render on other threads; threads that never set it see false.
        /// </summary>
        [ThreadStatic]
        public static bool DisplayModeIsStatus = false;

        /// <summary>
        /// Status cell rules, checked in order: active channels, then gateway mode, then static
        /// idle, then dynamic offline or online. For example, 2 connected of 5 gives "2/5" in the
        /// short form on the brighter green, while 0 of 3 uses the paler color.
        /// </summary>
        string GetStatusHtml(bool forShortStatus)
        {
            if (CurrentChannelsCount != 0)
            {
                // constant line count
                if (forShortStatus)
                    return string.Format(
                        "<span style='background-color: {2}' title='current channels count (connected / total)'>{0}/{1}</span>",
                        CurrentConnectedChannelsCount, 
                        CurrentChannelsCount,
                        CurrentConnectedChannelsCount != 0 ? "#7F7" : "#9EB"
                        );
                return string.Format("<span style='background-color: {2}'>{0} connected of {1}</span>", CurrentConnectedChannelsCount, CurrentChannelsCount, CurrentConnectedChannelsCount != 0 ? "#7F7" : "#9EB");
            }
            if (!string.IsNullOrEmpty(GatewayId))
                return "SIM man. mode: gateway " + GatewayId;
            if (!IpAddressIsDynamic)
                return "<span style='color: #777'>idle</span>"; // constant line count
            if (!IpAddressIsDynamic_RegistrationIsNotExpired)
                return "<span style='color: #777'>offline</span>";
            // The contact is attribute-encoded because it goes inside the title attribute rather
            // than element text.
            return "<span style='background-color: #BFB' title='registered from " + HttpUtility.HtmlAttributeEncode(_ipAddressIsDynamic_RegisteredFromContact) + "'>online</span>";
        }
        #endregion

        #region render html
        /// <summary>
        /// Three layouts: an originator sees a short row set about their own route, the admin table
        /// gets its header with placeholders rendered, and the status mode returns no header.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get {
                if (WebThreadContext.CurrentOriginator != null)
                    return "<tr><th>Route type</th><th>Your IP address</th><th>SIP port</th><th>Tech. prefix</th></tr>";
                if (!DisplayModeIsStatus)
                    return ClientSideBindingProcedures.RenderHtmlPlaceholders(
                        "<tr><th>Id</th><th>Enabled</th><th>Max channels<s3SstLink id='gui_terminators_maxchannels' showTooltip='true'/></th><th>Current channels</th><th>Destination IP</th><th></th></tr>",
                        null, true);
                return "";
            }
        }
        /// <summary>
        /// The s3 tags bind to the property names given in their value or command attributes, so
        /// renaming Enabled, MaxChannelsCount, Remove or the other bound properties breaks these
        /// rows. TerminatorId is HTML-encoded for display and URL-encoded for the link query
        /// string.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                if (WebThreadContext.CurrentOriginator != null)
                    return "<tr><td><s3Text value='RouteType' /></td><td><s3EditText value='IpAddress' width='80px' /></td><td><s3EditText value='Port' width='60px' /></td><td><s3EditText value='CalledIdPrefixToAdd' width='70px' /></td></tr>";
                if (DisplayModeIsStatus)
                    return string.Format(
                        "<tr><td><a href='/TerminatorDetails.html?terminatorId={1}'>{0}</a></td>" +
                        "<td>{2}</td><td>{3}</td>" +
                        "<td>{4}</td>" +
                        "<td><s3Button command='ResetCdrStatisticsForStatus' tooltip='Reset' text='R' refreshTable='true' /></td></tr>",
                        HttpUtility.HtmlEncode(TerminatorId),
                        HttpUtility.UrlEncode(TerminatorId),
                        GetStatusHtml(true),
                        _cdrStatisticsForStatus.AsrReportHtml,
                        _cdrStatisticsForStatus.AcdReportHtml
                        );
                return string.Format("<tr><td>{0}</td>" +
                    "<td><s3CheckBox value='Enabled' /></td><td><s3EditText  value='MaxChannelsCount' width='70px' /></td><td>{2}</td><td><s3Text value='IpAddressForWebUiTable' /></td>" +
                    "<td><a href='/TerminatorDetails.html?terminatorId={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true'  confirmation='Do you really want to delete the terminator?' /></td></tr>",
                    HttpUtility.HtmlEncode(TerminatorId),
                    HttpUtility.UrlEncode(TerminatorId),
                    GetStatusHtml(false)
                    );
            }
        }
        string IDataElementForHtmlTable.Id { get { return TerminatorId; } }

        int ThisDayTotalConnectedSeconds { get { return _thisDayConnectedSeconds_DC; } }
        /// <summary>
        /// Whole seconds converted to minutes with one decimal, e.g. 150 seconds shows "2.5".
        /// </summary>
        public string ThisDayTotalConnectedMinutesStr { get { return TimeSpan.FromSeconds(ThisDayTotalConnectedSeconds).TotalMinutes.ToString("0.0"); } }

        /// <summary>
        /// Clears the daily connected-seconds counter at once instead of waiting for OnTimer1S to
        /// reset it at the next date change.
        /// </summary>
        public ICommand ResetThisDayTotalConnectedTime { get { return new DelegateCommand(() => { WebThreadContext.AssertWriteAccessForWebAPI(); _thisDayConnectedSeconds_DC = 0; if (_terminators != null) _terminators.OnTerminatorEdited(this); }); } }
        public string MaxDailyTotalConnectedMinutesStr
        {
            // A null limit shows as "", since Nullable<int>.ToString returns an empty string for
            // no value.
            get { return _maxDailyTotalConnectedMinutes.ToString() ?? ""; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // An empty string clears the daily limit; negative numbers are raised to 0; text
                // that int.Parse rejects throws before the field changes.
                if (!string.IsNullOrEmpty(value))
                {
                    _maxDailyTotalConnectedMinutes = int.Parse(value);
                    if (_maxDailyTotalConnectedMinutes < 0) _maxDailyTotalConnectedMinutes = 0;
                }
                else
                    _maxDailyTotalConnectedMinutes = null;

                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        /// <summary>
        /// Seconds of answered call time today: added in OnCallEnded, compared in
        /// IsAvailableForCallRightNow against the limit times 60, and reset by OnTimer1S.
        /// </summary>
        int _thisDayConnectedSeconds_DC; // DSS 
        DateTime _thisDayConnectedSeconds_DC_LastDelimiterResetTime; // DSS 
        int? _maxDailyTotalConnectedMinutes; // DSS
        #endregion

        #region runtime (DSS) properties
        /// <summary>
        /// Kernel and owning collection: both are null when the parameterless constructor is used.
        /// </summary>
        readonly SoftswitchKernel _ssk;
        readonly TerminatorsViewModel _terminators;
        #endregion

        #region xml serialization
        /// <summary>
        /// Serializes the settings as attributes of a "terminator" element; nulls become "" or the
        /// field's default. The attribute names must match FromXml, e.g. CalledIdPrefixesToRemove
        /// is stored as "calledIdPrefixesToRemoveFirst". Runtime values such as the dynamic
        /// registration and channel counts are not written; the daily seconds and last call time
        /// are.
        /// </summary>
        public XElement ToXml()
        {
            XElement e = new XElement("terminator",
                new XAttribute("id", TerminatorId),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("supplierId", _supplierId ?? ""),
                new XAttribute("originatorSupplierId", _originatorSupplierId ?? ""),
                new XAttribute("routeType", _routeType ?? ""),
                new XAttribute("ipAddress", IpAddress ?? ""),
                new XAttribute("localSipAddress", _localSipAddress ?? ""),
                XmlHelper.ToXAttribute(_useLocalIpAddressInFromHeader, "useLocalIpAddressInFromHeader"),
                new XAttribute("transport", _transport ?? "udp"),
                new XAttribute("gatewayId", GatewayId ?? ""),
                XmlHelper.ToXAttribute(IpAddressIsDynamic, "ipAddressIsDynamic"),
                XmlHelper.ToXAttribute(Port, "port"),
                new XAttribute("proxyIpAddress", ProxyIpAddress ?? ""),
                XmlHelper.ToXAttribute(ProxyPort, "proxyPort"),
                new XAttribute("enabled", Enabled),
                new XAttribute("authUser", AuthUser ?? ""),
                new XAttribute("authPassword", StaticObjects.EncryptDemoEventMessage(AuthPassword) ?? ""),
                new XAttribute("calledIdPrefixToAdd", CalledIdPrefixToAdd ?? ""),
                new XAttribute("callxmlElementName", CallxmlElementName ?? ""),
                XmlHelper.ToXAttribute(MaxChannelsCount, "maxChannelsCount"),
                new XAttribute("calledIdPrefixesToRemoveFirst", _calledIdPrefixesToRemove ?? ""),
                new XAttribute("customCallerId", _customCallerId ?? ""),
                new XAttribute("customCallerIdListId", _customCallerIdListId ?? ""),
                new XAttribute("customCalledId", _customCalledId ?? ""),
                new XAttribute("forcedCodec", _forcedCodec.ToString()),
                new XAttribute("desiredCodec", _desiredCodec.ToString()),
                XmlHelper.ToXAttribute(_enableTranscoding, "enableTranscoding"),
                XmlHelper.ToXAttribute(_tryWithoutTranscoding, "tryWithoutTranscoding"),
                new XAttribute("rtpProxyMode", RtpProxyMode ?? RtpProxyMode_default),
                new XAttribute("customRingbackTones", _customRingbackTones ?? ""),
                XmlHelper.ToXAttribute(_enable3xxRedirection, "enable3xxRedirection"),
                XmlHelper.ToXAttribute(_numberOfTimesToRetryOn503, "numberOfTimesToRetryOn503"),
                
                XmlHelper.ToXAttribute(EnabledUntil, "enabledUntil"),
                XmlHelper.ToXAttribute(_lastCallTime, "lastCallTime"),
                XmlHelper.ToXAttribute(_minTimeBetweenCallsS, "minTimeBetweenCallsS"),
                XmlHelper.ToXAttribute(_18xtimeoutS, "_18xTimeoutS"),
                XmlHelper.ToXAttribute(_2xxtimeoutS, "_2xxTimeoutS"),
                XmlHelper.ToXAttribute(_maxConnectedTimeM, "maxConnectedTimeM"),
                new XAttribute("calledIdsForTestCall", _calledIdsForTestCall ?? ""),
                new XAttribute("callerIdForTestCall", _callerIdForTestCall ?? ""),
                XmlHelper.ToXAttribute(RecordCallsRX, "recordCallsRX"),
                XmlHelper.ToXAttribute(RecordCallsTX, "recordCallsTX"),
                XmlHelper.ToXAttribute(RecordCallsMixed, "recordCallsMixed"),
                XmlHelper.ToXAttribute(LowAcdNotificationAlerted, "lowAcdNotificationAlerted"),
                XmlHelper.ToXAttribute(LowAsrNotificationAlerted, "lowAsrNotificationAlerted"),
                new XAttribute("antiFasRingingTimePeriodsMs", _antiFasRingingTimePeriodsMs ?? ""),
                XmlHelper.ToXAttribute(_antiFasConnectionDelayMs, "antiFasConnectionDelayMs"),
                XmlHelper.ToXAttribute(_thisDayConnectedSeconds_DC, "thisDayConnectedSeconds_DC"),
                XmlHelper.ToXAttribute(_maxDailyTotalConnectedMinutes, "maxDailyTotalConnectedMinutes")
                );
            // The filters append their own content to the same element, and FromXml reads it back
            // from there after all attributes.
            Filters.ToXml(e);
            return e;
        }
        /// <summary>
        /// Builds an instance wired to its owner and kernel, so later edits notify the owner; the
        /// id is read here because the other overload leaves TerminatorId alone and can also be
        /// applied to an existing instance.
        /// </summary>
        public static TerminatorViewModel FromXml(TerminatorsViewModel terminators, SoftswitchKernel ssk, XElement e)
        {
            var r = new TerminatorViewModel(ssk, terminators);
            r.TerminatorId = (string)e.Attribute("id");
            FromXml(r, e);
            return r;
        }
        /// <summary>
        /// Assigns backing fields directly, so loading runs no write-access assertion, no clamping,
        /// no uniqueness check and no edit notification. Any error is rethrown as one exception
        /// carrying the whole XML element and the original message.
        /// </summary>
        public static void FromXml(TerminatorViewModel r, XElement e)
        {
            try
            {
                r.TenantId = (string)e.Attribute("tenantId") ?? "";
                r._supplierId = (string)e.Attribute("supplierId") ?? "";
                r._originatorSupplierId = (string)e.Attribute("originatorSupplierId") ?? "";
                r._routeType = (string)e.Attribute("routeType") ?? "";
                r._ipAddress = (string)e.Attribute("ipAddress");
                r._transport = (string)e.Attribute("transport") ?? "udp";
                r._localSipAddress = (string)e.Attribute("localSipAddress");
                r._useLocalIpAddressInFromHeader = XmlHelper.ToBooleanDefaultFalse(e.Attribute("useLocalIpAddressInFromHeader"));
                r._proxyIpAddress = (string)e.Attribute("proxyIpAddress");
                r._gatewayId = (string)e.Attribute("gatewayId") ?? "";
                r._ipAddressIsDynamic = XmlHelper.ToBooleanDefaultFalse(e.Attribute("ipAddressIsDynamic"));
                r._port = XmlHelper.ToInt32Nullable(e.Attribute("port"));
                r._proxyPort = XmlHelper.ToInt32Nullable(e.Attribute("proxyPort"));
                // The only attribute cast straight to bool, so an element without "enabled" fails
                // to load, while the others fall back to defaults.
                r._enabled = (bool)e.Attribute("enabled");
                r._authUser = (string)e.Attribute("authUser");
                // Reverses the StaticObjects.EncryptDemoEventMessage call that ToXml applies to
                // the password.
                r._authPassword = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("authPassword"));
                r._calledIdPrefixToAdd = (string)e.Attribute("calledIdPrefixToAdd");
                r._callxmlElementName = (string)e.Attribute("callxmlElementName");
                r._maxChannelsCount = XmlHelper.ToInt32Nullable(e.Attribute("maxChannelsCount"));
                r._calledIdPrefixesToRemove = (string)e.Attribute("calledIdPrefixesToRemoveFirst") ?? "";
                r._customCallerId = (string)e.Attribute("customCallerId");
                r._customCallerIdListId = (string)e.Attribute("customCallerIdListId");
                r._customCalledId = (string)e.Attribute("customCalledId");
                r._forcedCodec = PayloadTypeConverter.StringToPayloadType((string)e.Attribute("forcedCodec"));
                r._desiredCodec = PayloadTypeConverter.StringToPayloadType((string)e.Attribute("desiredCodec"));
                r._enableTranscoding = XmlHelper.ToBooleanDefaultTrue(e.Attribute("enableTranscoding"));
                r._tryWithoutTranscoding = XmlHelper.ToBooleanDefaultFalse(e.Attribute("tryWithoutTranscoding"));
                r._rtpProxyMode = (string)e.Attribute("rtpProxyMode");
                // A stored value equal to RtpProxyMode_transcodingobs, which RtpProxyModesS does
                // not offer, is replaced with "via switch".
                if (r._rtpProxyMode == RtpProxyMode_transcodingobs)
                    r._rtpProxyMode = RtpProxyMode_viaSwitch;
                r._customRingbackTones = (string)e.Attribute("customRingbackTones") ?? "";
                r._enable3xxRedirection = XmlHelper.ToBooleanDefaultFalse(e.Attribute("enable3xxRedirection"));
                r._numberOfTimesToRetryOn503 = XmlHelper.ToInt32Nullable(e.Attribute("numberOfTimesToRetryOn503")) ?? 0;
                
                r._enabledUntil = XmlHelper.ToDateTimeNullable(e.Attribute("enabledUntil"));
                r._lastCallTime = XmlHelper.ToDateTimeNullable(e.Attribute("lastCallTime"));
                r._minTimeBetweenCallsS = XmlHelper.ToInt32Nullable(e.Attribute("minTimeBetweenCallsS"));
                r._18xtimeoutS = XmlHelper.ToInt32Nullable(e.Attribute("_18xTimeoutS"));
                r._2xxtimeoutS = XmlHelper.ToInt32Nullable(e.Attribute("_2xxTimeoutS"));
                r._maxConnectedTimeM = XmlHelper.ToInt32Nullable(e.Attribute("maxConnectedTimeM"));
                // Missing test-call attributes get a built-in list of three called numbers and one
                // caller number.
                r._calledIdsForTestCall = (string)e.Attribute("calledIdsForTestCall") ?? "1234567890\r\n1234567891\r\n1234567892";
                r._callerIdForTestCall = (string)e.Attribute("callerIdForTestCall") ?? "1234567890";
                
                r._recordCallsRX = XmlHelper.ToBooleanDefaultFalse(e.Attribute("recordCallsRX"));
                r._recordCallsTX = XmlHelper.ToBooleanDefaultFalse(e.Attribute("recordCallsTX"));
                r._recordCallsMixed = XmlHelper.ToBooleanDefaultFalse(e.Attribute("recordCallsMixed"));
                r.LowAcdNotificationAlerted = XmlHelper.ToBooleanDefaultFalse(e.Attribute("lowAcdNotificationAlerted"));
                r.LowAsrNotificationAlerted = XmlHelper.ToBooleanDefaultFalse(e.Attribute("lowAsrNotificationAlerted"));
                r._antiFasRingingTimePeriodsMs = (string)e.Attribute("antiFasRingingTimePeriodsMs") ?? "";
                r._antiFasConnectionDelayMs = XmlHelper.ToDoubleNullable(e.Attribute("antiFasConnectionDelayMs"));
                r._thisDayConnectedSeconds_DC = XmlHelper.ToInt32Nullable(e.Attribute("thisDayConnectedSeconds_DC")) ?? 0;
                // The daily reset mark is set to the load time, so OnTimer1S keeps the loaded
                // daily seconds until the date changes.
                r._thisDayConnectedSeconds_DC_LastDelimiterResetTime = MainViewModel.Instance.DateTimeNowNonInterrupted;
                r._maxDailyTotalConnectedMinutes = XmlHelper.ToInt32Nullable(e.Attribute("maxDailyTotalConnectedMinutes"));
                
                r.Filters.FromXml(e);
            }
            catch (Exception exc)
            {
                throw new Exception(string.Format("can not load entity from XML {0}: {1}", e, exc.Message));
            }
        }

        // for state save/restore
        public void LoadState(XElement te)
        {
            // Both parts are optional, and a missing element leaves that part as it is. A restored
            // statistics object is a new instance, so the ASR/ACD callback is attached again, as
            // in the constructor.
            XElement filtersState = te.Element("filtersState");
            if (filtersState != null)
                _filters.LoadState(filtersState);
            var cdrStatisticsState = te.Element("cdrStatisticsState");
            if (cdrStatisticsState != null)
            {
                _cdrStatisticsForStatus = CdrStatisticsForStatus.LoadState(cdrStatisticsState);
                _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec;
            }
        }

        // for state save/restore
        public XElement SaveState()
        {
            // Element "t" carries the id so the stored state can be matched back to its
            // terminator; the filter and statistics objects produce their own child elements.
            XElement e = new XElement("t", new XAttribute("id", TerminatorId));
            e.Add(_filters.SaveState());
            e.Add(_cdrStatisticsForStatus.SaveState());
            return e;
        }
        #endregion

        #region actions
        /// <summary>
        /// Each read returns a new command. The routing-group check runs first, matching on
        /// TerminatorId, so a referenced terminator is left untouched and the error names the group
        /// that uses it.
        /// </summary>
        public ICommand Remove
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    foreach (RoutingGroupViewModel rg in MainViewModel.Instance.RoutingGroups.RoutingGroups)
                        foreach (var item in rg.Items)
                            if (item.TerminatorId == TerminatorId)
                                throw new ApplicationException(string.Format("terminator '{0}' is used in routing group '{1}'", TerminatorId, rg.RoutingGroupId));
                    // Removal from the shared collection is locked on the collection itself; the
                    // owner is then notified, and DIDs bound to this terminator are removed before
                    // the authentication cache is reset.
                    lock (_terminators.TerminatorsForAllTenants)
                        _terminators.TerminatorsForAllTenants.Remove(this);
                    _terminators.OnTerminatorEdited(this);
                    MainViewModel.Instance.DIDs.RemoveByTerminator(this);
                    MainViewModel.Instance.DIDs.ResetAuthenticationCache();
                });
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Filters get this instance as owner, and the statistics callback is attached so that
        /// ASR/ACD updates reach the notification settings.
        /// </summary>
        public TerminatorViewModel(SoftswitchKernel ssk, TerminatorsViewModel terminators)
        {
            _filters = new Filters(null, this);
            _terminators = terminators;
            _ssk = ssk;
            _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec;
        }

        /// <summary>
        /// Leaves filters, kernel and owner unset; setters with a null check then store values
        /// without notifying anyone.
        /// </summary>
        public TerminatorViewModel()
        {
        }


        #endregion
       
        #region business logic DSS
        /// <summary>
        /// Runs once per timer tick and does two jobs: reset the daily connected-seconds counter
        /// when the calendar date changes, and recount this terminator's channels from the kernel.
        /// </summary>
        public void OnTimer1S()
        {
            DateTime dtn = MainViewModel.Instance.DateTimeNowNonInterrupted;

            // temporary "connected seconds in this day" counter reset
            if (_thisDayConnectedSeconds_DC_LastDelimiterResetTime.AddHours(0).Date != dtn.AddHours(0).Date)
            {
                Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, "_thisDayConnectedSeconds_DC_LastDelimiterResetTime reset: _thisXxxConnectedSeconds_DC_DelimiterHour={0}, now={1}", 0, dtn);
                _thisDayConnectedSeconds_DC_LastDelimiterResetTime = dtn;
                _thisDayConnectedSeconds_DC = 0;
            }

            var ssk = _ssk;
            if (ssk != null)
            {
                // The list is taken once, so both counts come from the same snapshot; calls are
                // matched by the Terminator reference that OnCreatedCallLegB sets.
                var calls = ssk.Calls.Where(x => x.Terminator == this).ToList();
                CurrentChannelsCount = calls.Count;
                CurrentConnectedChannelsCount = calls.Count(x => x.CallIsAnswered);
            }
        }

        /// <summary>
        /// Forwards only the values that are present; null ASR or ACD skips that notification.
        /// </summary>
        void AsrAcdUpdated10Sec(float? asr, float? acd)
        {
            if (acd != null)
                MainViewModel.Instance.NotificationSettings.OnTerminatorAcdUpdated(this, acd.Value);
            if (asr != null)
                MainViewModel.Instance.NotificationSettings.OnTerminatorAsrUpdated(this, asr.Value);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first refusal, which is written to call A's
        /// routing log when the session has a SIP call.
        /// </summary>
        public bool IsAvailableForCallRightNow(CallXmlSession session)
        {
            var callA = session.SipCallNullable;

            if (!EnabledNow)
            {
                if (callA != null) callA.WriteToRoutingBillingLog("terminator '{0}' is not available right now: it is disabled now", TerminatorId);
                return false;
            }
            // A null MaxChannelsCount makes this comparison false, so there is no channel limit;
            // with 4 allowed, a fifth call is refused once 4 are counted.
            if (CurrentChannelsCount >= MaxChannelsCount)
            {
                if (callA != null) callA.WriteToRoutingBillingLog("terminator '{0}' is not available right now: current channel count = {1} is above max allowed channels count = {2}", TerminatorId, CurrentChannelsCount, MaxChannelsCount);
                return false;
            }
            // A null daily limit also compares false. With a 10-minute limit the threshold is 600
            // seconds, and the check is strict, so 600 passes while 601 refuses.
            if (_thisDayConnectedSeconds_DC > _maxDailyTotalConnectedMinutes * 60)
            {
                if (callA != null) callA.WriteToRoutingBillingLog("terminator '{0}' is not available right now: connected duration today = {1} minutes is above limit = {2} minutes", TerminatorId, _thisDayConnectedSeconds_DC / 60, _maxDailyTotalConnectedMinutes);
                return false;
            }
            
            // Spacing applies only when both a threshold and a previous call time exist. Example:
            // 3.2 seconds since the last call with a 5-second threshold refuses.
            if (_minTimeBetweenCallsS != null && TimeSinceLastCallS != null)
            {
                if (TimeSinceLastCallS < _minTimeBetweenCallsS)
                {
                    if (callA != null) callA.WriteToRoutingBillingLog("terminator '{0}' is not available right now: time since last call = {1:0.0} seconds is less than threshold = {2:0.0} seconds", TerminatorId, TimeSinceLastCallS, _minTimeBetweenCallsS);
                    return false;
                }
                // With spacing configured, any active channel also refuses, so such a terminator
                // carries at most one call at a time.
                if (CurrentChannelsCount >= 1)
                {
                    if (callA != null) callA.WriteToRoutingBillingLog("terminator '{0}' is not available right now: there is a current call", TerminatorId);
                    return false;
                }
            }


            return true;
        }

        public string TransferMode 
        {
            // Fixed transfer mode string, the same for every terminator.
            get { return "bridged;proxydtmf"; }
        }

        /// <summary>
        /// called by RoutingGroupItemViewModel
        /// </summary>
        public bool ApplyFilter(SipCall callA)
        {
            // Uses the called number after originator translations and the user part of the caller
            // URI, and stores the outcome on callA.BlockedByFilter, which the leg-end statistics
            // later receive. Any exception is logged and the call is let through.
            try
            {
                if (callA == null) throw new Exception("callA = null");
                if (_filters == null) throw new Exception("_filters = null");
                var calledId = callA.CalledIdWithOriginatorTranslations;
                string callerId = callA.CallerId.User;
                if (!_filters.PassCall(callerId, calledId, callA, TenantId))
                {
                    callA.BlockedByFilter = true;
                    return false;
                }
                else
                {
                    callA.BlockedByFilter = false;
                    return true;
                }
            }
            catch (Exception e)
            {
                Logs.OnException(e, callA, "applying filter", true);
                return true;
            }
        }

        /// <summary>
        /// called by RoutingGroupItemViewModel
        /// </summary>
        public bool ApplyRoutingGroupItem(SipCall callA, string calledId, RoutingGroupItemViewModel routingGroupItem, bool allowNoTerminatorRate)
        {
            if (routingGroupItem != null)
            {
                if (routingGroupItem.MaxChannelsCount != null)
                {
                    // Counts every current SIP call bound to this routing group item; at the limit
                    // the call is refused, e.g. max 3 with 3 active.
                    int cnt = _ssk.SipCalls.Values.Count(x => x.RoutingGroupItem == routingGroupItem);
                    if (cnt >= routingGroupItem.MaxChannelsCount.Value)
                    {
                        callA.WriteErrorToRoutingBillingLog("routing group '{0}' item capacity is overloaded for destination set '{1}': channels count = {2}", routingGroupItem.RoutingGroup.RoutingGroupId, routingGroupItem.PricelistId, cnt);
                        return false;  // fail to find => capacity overloaded
                    }
                }
                if (!routingGroupItem.Enabled)
                {
                    callA.WriteToRoutingBillingLog("routing group '{0}' item is disabled for destination set '{1}'", routingGroupItem.RoutingGroup.RoutingGroupId, routingGroupItem.PricelistId);
                    return false;
                }

                // Assigned before the rate lookup, so call A keeps this item even if a later rate
                // check returns false.
                callA.RoutingGroupItem = routingGroupItem;

                // The "[No billing]" destination set skips the rate lookup, leaving
                // callA.TerminatorRate unchanged, and only logs a NULL rate.
                if (routingGroupItem.PricelistId != "[No billing]")
                {
                    PricelistRateViewModel terminatorRate = _ssk.Pricelists.GetRate(TenantId, routingGroupItem.PricelistId, calledId, allowNoTerminatorRate);
                    if (terminatorRate == null)
                    {
                        callA.WriteToRoutingBillingLog("destination set = '{0}', rate = NULL for CLD '{1}'", routingGroupItem.PricelistId, calledId);
                        return true; // continue to next member of routing group
                    }
                    else
                    {
                        if (terminatorRate.MaxChannels != null)
                        {
                            // Counts current calls that use this exact rate object, so the limit
                            // is per rate prefix and not per item.
                            int cnt = _ssk.SipCalls.Values.Count(x => x.TerminatorRate == terminatorRate);
                            if (cnt >= terminatorRate.MaxChannels.Value)
                            {
                                callA.WriteErrorToRoutingBillingLog("rate (prefix = '{0}') capacity is overloaded in destination set '{1}': channels count = {2}",
                                    terminatorRate.Prefix, routingGroupItem.PricelistId, cnt);
                                return false;  // fail to find => capacity overloaded
                            }
                        }

                        // When the rate's number filter refuses, this returns false with no log
                        // line written here.
                        if (!terminatorRate.FilterNumber(callA, calledId))
                            return false;

                        // The rate is stored on call A before the enabled check, and the log line
                        // reads its per-minute price and prefix from that stored value.
                        callA.TerminatorRate = terminatorRate;
                        callA.WriteToRoutingBillingLog("destination set = '{0}', rate = {1} (prefix '{2}' '{3}' for CLD '{4}')", 
                            routingGroupItem.PricelistId, callA.TerminatorRate.RatePerMinuteNow, callA.TerminatorRate.Prefix, callA.TerminatorRate.Description, calledId);
                        if (!callA.TerminatorRate.EnabledNow)
                        {
                            callA.WriteErrorToRoutingBillingLog("route prefix '{0}' is disabled in destination set '{1}'", callA.TerminatorRate.Prefix, routingGroupItem.PricelistId);
                            return false;
                        }
                    }
                }
                else
                {
                    callA.WriteToRoutingBillingLog("destination set = '{0}', rate = NULL", routingGroupItem.PricelistId);
                }
            }

            return true;
        }

        /// <summary>
        /// returned null means that we already switched to the next terminator
        /// </summary>
        public SipCallUri? GetTargetUriOrEnumerateNextTerminatorOrReject(CallXmlSession session, RoutingGroupItemViewModel routingGroupItem, XElement e)
        {
            Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, ">> TerminatorViewModel.GetTargetUriOrEnumerateNextTerminatorOrReject() terminator = {0}", this);
            // A missing or disposed call A ends routing at once with null.
            SipCall callA = session.SipCallNullable;
            if (callA == null || callA.IsDisposed)
                return null;

            try
            {
                string calledId = callA.CalledIdWithOriginatorTranslations; // applied only if no overridden CalledIdToRewriteTo
                // The CallXML element's optional "value" attribute overrides the translated called
                // number for the rate lookup and the target URI.
                string calledIdToRewriteTo = session.GetOptionalAttribute(e, "value");
                if (!string.IsNullOrEmpty(calledIdToRewriteTo))
                {
                    callA.WriteToRoutingBillingLog("using CLD = '{0}' from CallXML script", calledIdToRewriteTo);
                    calledId = calledIdToRewriteTo;
                }
                string callerId = callA.CallerId.User;

                // Filter, then routing group item and rate: either refusal returns null so the
                // caller moves on to another terminator.
                if (!ApplyFilter(callA)) return null;
                if (!ApplyRoutingGroupItem(callA, calledId, routingGroupItem, false)) return null;
                // The margin check runs only when both rates are known and the routing group
                // forbids negative margin. It is strict: termination 0.05 against origination 0.04
                // refuses, while equal rates pass.
                if (callA.OriginatorRate != null && callA.TerminatorRate != null &&
                    routingGroupItem != null && !routingGroupItem.RoutingGroup.AllowNegativeMargin
                    )
                {
                    if ((callA.TerminatorRate.RatePerMinuteNow > callA.OriginatorRate.RatePerMinuteNow))
                    {
                        callA.WriteErrorToRoutingBillingLog("route prefix '{0}' is in destination set '{1}' is not used because of negative margin: termination rate = {2}, origination rate = {3}", 
                            callA.TerminatorRate.Prefix,
                            routingGroupItem.PricelistId,
                            callA.TerminatorRate.RatePerMinuteNow,
                            callA.OriginatorRate.RatePerMinuteNow);
                        return null;
                    }
                }

                // Caller ID priority: a custom caller ID on the authorized credential wins over
                // the originator's custom caller ID; GetTargetUri can replace the result again
                // with its own settings.
                if (callA.AuthorizedCredential  != null && !string.IsNullOrEmpty(callA.AuthorizedCredential.CustomCallerID))
                {
                    callA.WriteToRoutingBillingLog("replacing CLI '{0}' by '{1}' from originator auth user '{2}' settings",
                        callerId, callA.AuthorizedCredential.CustomCallerID, callA.AuthorizedCredential._user);
                    callerId = callA.AuthorizedCredential.CustomCallerID; 
                }
                else if (callA.Originator != null && !string.IsNullOrEmpty(callA.Originator.CustomCallerId))
                {
                    callA.WriteToRoutingBillingLog("replacing CLI '{0}' by '{1}' from originator settings", callerId, callA.Originator.CustomCallerId);
                    callerId = callA.Originator.CustomCallerId;
                }

                // The originator's custom called number replaces both the translated number and
                // any CallXML override.
                if (callA.Originator != null && !string.IsNullOrEmpty(callA.Originator.CustomCalledId))
                {
                    callA.WriteToRoutingBillingLog("replacing CLD '{0}' by '{1}' from originator settings", calledId, callA.Originator.CustomCalledId);
                    calledId = callA.Originator.CustomCalledId;
                }

                return GetTargetUri(callA, callerId, calledId);
            }
            catch (Exception ee)
            {
                // Any error, such as an unregistered dynamic address thrown by GetTargetUri, is
                // written to the routing log and the general log, and routing continues with null.
                callA.WriteErrorToRoutingBillingLog("error in terminator '{0}': {1}", TerminatorId, ee.Message);
                Logs.OnException(ee, session, "GetTargetUriOrEnumerateNextTerminatorOrReject", false);
                return null;
            }
        }

        /// <summary>
        /// called by SR code too
        /// </summary>
        public string GetTargetCalledId(string calledId)
        {
            // Prefixes are tried in list order, each at most once, and removals add up: with
            // "00;44", "0044123" becomes "44123" and then "123". An empty entry from a trailing
            // ';' matches every number but removes nothing.
            if (!string.IsNullOrEmpty(_calledIdPrefixesToRemove))
                foreach (string prefix in _calledIdPrefixesToRemove.Split(';'))
                    if (calledId.StartsWith(prefix))
                        calledId = calledId.Substring(prefix.Length);
            
            string prefixNew = "";
            if (CalledIdPrefixToAdd != null)
                prefixNew += CalledIdPrefixToAdd;
            
            // The configured prefix is added after removal: with CalledIdPrefixToAdd "9", "123"
            // becomes "9123".
            calledId = prefixNew + calledId;
            return calledId;
        }

        /// <summary>
        /// Builds the target URI: called number through the prefix rules, then the host, then
        /// caller ID, From-header form, credentials, proxy, custom called number and transport,
        /// each later step overriding the earlier ones where they touch the same field.
        /// </summary>
        public SipCallUri GetTargetUri(SipCall callAnullable, string callerId, string calledId)
        {
            calledId = GetTargetCalledId(calledId);

            SipCallUri targetCalledUri;
            if (IpAddressIsDynamic)
            {
                // A dynamic terminator without an unexpired registration throws rather than
                // returning null; GetTargetUriOrEnumerateNextTerminatorOrReject catches this and
                // logs it.
                if (!IpAddressIsDynamic_RegistrationIsNotExpired)
                    throw new ApplicationException(string.Format("terminator '{0}' dynamic IP address is not registered or expired. please check connection from terminator to the softswitch", TerminatorId));
                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "using dynamic IP address, contact '{0}'", this._ipAddressIsDynamic_RegisteredFromContact);
                // The host and parameters come from the registered contact URI, and only its user
                // part is replaced with the translated called number.
                targetCalledUri = SipCallUri.ParseUri(_ipAddressIsDynamic_RegisteredFromContact);
                targetCalledUri.User = calledId;
                if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "used dynamic IP address, destination = '{0}'", targetCalledUri);
            }
            else
            {
                // An empty static address throws; otherwise the URI is built from the address and
                // the optional Port.
                if (string.IsNullOrEmpty(IpAddress)) throw new ApplicationException("IP address is empty in terminator " + TerminatorId);
                targetCalledUri = new SipCallUri(calledId, IpAddress, Port, null, false, null);
            }

            // Caller ID priority here: a number list first, then CustomCallerId, then the caller
            // ID passed in.
            if (!string.IsNullOrEmpty(_customCallerIdListId))
            {
                if (callAnullable != null) callAnullable.WriteToRoutingBillingLog("using custom caller ID from number list '{0}'", _customCallerIdListId);
                targetCalledUri.CallerId = MainViewModel.Instance.NumberListsManager.ReadLine(TenantId, _customCallerIdListId, null);
                if (callAnullable != null) callAnullable.WriteToRoutingBillingLog("using custom caller ID '{0}'", targetCalledUri.CallerId);
            }
            else if (!string.IsNullOrEmpty(_customCallerId))
            {
                if (callAnullable != null) callAnullable.WriteToRoutingBillingLog("using custom caller ID '{0}'", _customCallerId);
                targetCalledUri.CallerId = _customCallerId;
            }
            else 
            {
                targetCalledUri.CallerId = callerId;
            }

            if (UseLocalIpAddressInFromHeader)
            {
                // For example, caller "123" becomes "sip:123@" followed by LocalSipAddress, which
                // falls back to the SDP address when not set.
                targetCalledUri.CallerId = "sip:" + targetCalledUri.CallerId + "@" + LocalSipAddress;
            }
            // When both credentials are set, the caller ID becomes AuthUser, replacing every
            // caller ID chosen above, including the From-header form.
            if (!string.IsNullOrEmpty(AuthUser) && !string.IsNullOrEmpty(AuthPassword))
            {
                targetCalledUri.CallerId = AuthUser;
                targetCalledUri.AuthUser = AuthUser;
                targetCalledUri.AuthPassword = AuthPassword;
            }

            // set proxy host:port
            if (!string.IsNullOrEmpty(ProxyIpAddress))
            {
                // Without a proxy port, 5060 is used, the standard SIP port.
                targetCalledUri.ProxyAddress = ProxyIpAddress;
                targetCalledUri.ProxyPort = ProxyPort ?? 5060;
            }
            // Applied after GetTargetCalledId, so prefix removal and addition have no effect on a
            // custom called number.
            if (!string.IsNullOrEmpty(_customCalledId))
            {
                targetCalledUri.User = _customCalledId;
            }
            if (!string.IsNullOrEmpty(_transport))
            {
                targetCalledUri.Transport = _transport;
            }
            return targetCalledUri;
        }

        /// <summary>
        /// Shared round-robin position for GetRingbackTone; it is only incremented and never reset.
        /// </summary>
        int _ringbackToneIndex = 0;
        /// <summary>
        /// seconds
        /// </summary>
        public string GetRingbackTone()
        {
            // Returns null when no list is set; otherwise hands out the entries in turn, e.g.
            // "1;2" yields "1", "2", "1", and so on across calls.
            if (string.IsNullOrEmpty(_customRingbackTones))
                return null;
            string [] arr = _customRingbackTones.Split(';');
            return arr[(_ringbackToneIndex++) % arr.Length];
        }

        /// <summary>
        /// Binds a new leg B to this terminator: the Terminator reference is what OnTimer1S counts,
        /// and the last call time set here feeds the spacing check straight away.
        /// </summary>
        public void OnCreatedCallLegB(SipCall callB, string cldOrigFromDialerCampaignCallxml)
        {
            if (callB.IsDisposed)
                return;
            callB.Terminator = this;
            _lastCallTime = MainViewModel.Instance.DateTimeNowNonInterrupted;
            // Runs when leg B is disposed. Answered time is measured on the kernel clock from the
            // answer moment and is null if the leg was never answered; it feeds the statistics
            // (with a 503 Service Unavailable flag), any dialer campaign and the daily counter.
            callB.Disposed += () =>
            {
                TimeSpan? answeredDuration = callB.DateAnsweredSskCpuTime == null ? null : (TimeSpan?)(_ssk.DateTimeNow - callB.DateAnsweredSskCpuTime);
                // The statistics field is read when the leg ends, so after a reset the result goes
                // into the new statistics object.
                _cdrStatisticsForStatus.OnCallEnded(callB.SipReleaseCause, answeredDuration, callB.SipReleaseCause == StatusCode.ServiceUnavailable, callB.BlockedByFilter, null);
                callB.DialerCampaign?.OnCallEnded(callB, callB.SipReleaseCause, answeredDuration, callB.CallXmlSession?.Variables);
                OnCallEnded(answeredDuration);
            };

            // CDR view model fields are linked here, on the kernel thread that writes the legs' CDR
            // rows when they end, so every row carries them. A failure is only logged, so call
            // setup is not affected.
            try
            {
                var avmb = callB.CallViewModel;
                if(avmb == null) throw new InvalidOperationException("CallB.CallViewModel is null 639");
                avmb.TerminatorId = this.TerminatorId;
                avmb.Terminator = this;
                // A called number passed in from a dialer campaign's CallXML replaces the one on
                // the leg B record.
                if (cldOrigFromDialerCampaignCallxml != null)
                    avmb.CalledId = cldOrigFromDialerCampaignCallxml;

                // copy some fields from leg A call
                try
                {
                    // Leg A is reached through leg B's CallXML session. This inner block has its
                    // own catch, so a failure here still keeps the leg B fields already set above.
                    var avma = callB.CallXmlSession.SipCall.CallViewModel;
                    if(avma == null) throw new InvalidOperationException("callAvm is null q752");
                    avma.TerminatorId = avmb.TerminatorId;
                    avma.Terminator = this;
                    avmb.TenantId = avma.TenantId;
                    avmb.OriginatorId = avma.OriginatorId;
                    avmb.CalledIdDescription = avma.CalledIdDescription;
                    avmb.CalledIdOrig = avma.CalledIdOrig;
                }
                catch (Exception ex)
                {
                    Logs.OnException(ex, callB, "linking CDR fields from leg A 345f6", true);
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, callB, "linking CDR fields of leg B", true);
            }
        }

        /// <param name="answeredDuration">if null, call was never answered</param>
        void OnCallEnded(TimeSpan? answeredDuration)
        {
            // Truncated to whole seconds, e.g. 59.9 seconds of answered time adds 59 to today's
            // counter.
            if (answeredDuration.HasValue)
            {
                int durationS = (int)answeredDuration.Value.TotalSeconds;
                _thisDayConnectedSeconds_DC += durationS;
            }

            // Overwrites the start time set in OnCreatedCallLegB, so the spacing check measures
            // from the end of the last call.
            _lastCallTime = MainViewModel.Instance.DateTimeNowNonInterrupted;
        }
        #endregion

        #region testsuite support
        private string _callerIdForTestCall;
        public string CallerIdForTestCall
        {
            get { return _callerIdForTestCall; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callerIdForTestCall = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        private string _calledIdsForTestCall;
        public string CalledIdsForTestCall
        {
            get { return _calledIdsForTestCall; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // CR and LF both split, and empty entries are dropped, so CRLF-separated lists
                // count each number once; more than 100 numbers throws before the field changes.
                if (value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Count() > 100)
                    throw new ApplicationException("too many numbers in list");
                _calledIdsForTestCall = value;
                if (_terminators != null)
                    _terminators.OnTerminatorEdited(this);
            }
        }
        int _maxDurationofTestCall = 10;
        /// <summary>
        /// Seconds, used as the loopback "maxtime" of each test call (10 becomes "10s"); not
        /// persisted and no edit notification.
        /// </summary>
        public int MaxDurationOfTestCall
        {
            get { return _maxDurationofTestCall; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _maxDurationofTestCall = value;
            }
        }
        int _numberOfChannelsForTestCalls = 1;
        public int NumberOfChannelsForTestCalls
        {
            get { return _numberOfChannelsForTestCalls; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Clamped to at least 1 and, when a channel limit exists, to at most
                // MaxChannelsCount.
                if (value < 1) value = 1;
                if (_maxChannelsCount != null && value > _maxChannelsCount)
                    value = _maxChannelsCount.Value;
                _numberOfChannelsForTestCalls = value;
            }
        }
        public string TestCallResult { get; set; }

        /// <summary>
        /// Each read returns a new command that places one test call per configured channel.
        /// </summary>
        public ICommand MakeTestCalls
        {
            get
            {
                return new DelegateCommand( () =>
                {
                    string[] calledIds = CalledIdsForTestCall.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < _numberOfChannelsForTestCalls; i++)
                    {
                        // Numbers are reused in turn: 3 channels with 2 numbers call the first,
                        // second, then first number again.
                        string calledId = calledIds[i % calledIds.Length];
                        // The CallXML places a call through this terminator by id with the chosen
                        // called and caller IDs, loops the received audio back for up to the
                        // configured seconds on answer, then exits.
                        XDocument callXml = new XDocument(
    new XElement("callxml",
    new XElement("call",
new XAttribute("logMessage", "created test call from terminator Web UI"),
new XAttribute("terminatorId", TerminatorId),
        new XAttribute("value", calledId),
        new XAttribute("callerId", CallerIdForTestCall)
        ),
    new XElement("on",
        new XAttribute("event", "answer"),
        new XElement("loopbackaudio", new XAttribute("maxtime", string.Format("{0}s", _maxDurationofTestCall))),
        new XElement("exit")
        )
        )
        );

                        MainViewModel.Instance.CreateSingleCall(callXml.Root, StaticObjects.BaseDirectory, true, null, TenantId, null, null);
                    }
                    // Reports the call count and the local hour and minute from the uninterrupted
                    // clock, e.g. "created 2 test calls at 09:05".
                    TestCallResult = string.Format("created {0} test calls at {1:D2}:{2:D2}",
                        _numberOfChannelsForTestCalls,
                        MainViewModel.Instance.DateTimeNowNonInterrupted.Hour,
                        MainViewModel.Instance.DateTimeNowNonInterrupted.Minute);
                });
            }
        }
        #endregion

     
    }
}
