/*
 * Holds one tenant's notification configuration for a single event kind: an on/off flag, body and
 * subject templates with bracketed placeholders, an optional CC address and a numeric threshold.
 * Each public setter first checks web write access, then stores the backing field, then reports
 * the change to the shared MainViewModel notification settings through
 * OnNotificationSettingEdited. ResetToDefault2 writes per-event defaults straight into the backing
 * fields without checking or reporting. The ResetToDefault command wraps it with the access check
 * and a single change report. The object renders itself as an HTML table row of bound controls and
 * round-trips through a "notification" XML element, where FromXml fills the backing fields
 * directly so loading raises no edit reports.
 */
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System;
using System.Windows.Input;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Notification setting for a single event
    /// </summary>
    public class NotificationSettingViewModel : IDataElementForHtmlTable
    {

        public string TenantId { get; set; }
        /// <summary>
        /// EventId is matched against the constants below by ResetToDefault2 and
        /// ThresholdIsVisible, and it is also the row Id for the HTML table; a value outside the
        /// constants gets no defaults and a visible threshold.
        /// </summary>
        public string EventId { get; set; }

        /// <summary>
        /// These literal texts are what gets written to the eventId XML attribute and compared in
        /// the switches, so renaming one makes settings saved under the old text unrecognised by
        /// ResetToDefault2.
        /// </summary>
        public const string EventId_TenantExpirySoon = "tenant - registration expiry soon";
        public const string EventId_TenantExpired = "tenant - registration expired";

        public const string EventId_TerminatorLowASR = "terminator - low ASR";
        public const string EventId_TerminatorLowASR_BackToNormal = "terminator - low ASR - back to normal";
        public const string EventId_TerminatorLowACD = "terminator - low ACD";
        public const string EventId_TerminatorLowACD_BackToNormal = "terminator - low ACD - back to normal";

        public const string EventId_OriginatorLowASR = "originator - low ASR";
        public const string EventId_OriginatorLowASR_BackToNormal = "originator - low ASR - back to normal";
        public const string EventId_OriginatorLowACD = "originator - low ACD";
        public const string EventId_OriginatorLowACD_BackToNormal = "originator - low ACD - back to normal";

        public const string EventId_RamOverflow = "RAM overflow";
        public const string EventId_RamOverflow_BackToNormal = "RAM overflow - back to normal";
        public const string EventId_LowDiskSpace = "low disk space";
        public const string EventId_LowDiskSpace_BackToNormal = "low disk space - back to normal";

        public const string EventId_OriginatorBalanceIsLow = "originator - balance is low";
        public const string EventId_OriginatorOutOfCredit = "originator - balance out of credit";
        public const string EventId_OriginatorDisabledOnTimeout = "originator - disabled on timeout";

        /// <summary>
        /// Builds a new 17-element array on every read, so a caller may modify its copy freely; the
        /// balance events come before the RAM and disk events here, unlike their declaration order.
        /// </summary>
        public static string[] EventIds
        {
            get
            {
                return new string[]
                {
                    EventId_TenantExpirySoon,
                    EventId_TenantExpired,

                    EventId_TerminatorLowASR,
                    EventId_TerminatorLowASR_BackToNormal,
                    EventId_TerminatorLowACD,
                    EventId_TerminatorLowACD_BackToNormal,

                    EventId_OriginatorLowASR,
                    EventId_OriginatorLowASR_BackToNormal,
                    EventId_OriginatorLowACD,
                    EventId_OriginatorLowACD_BackToNormal,

                    EventId_OriginatorBalanceIsLow,
                    EventId_OriginatorOutOfCredit,
                    EventId_OriginatorDisabledOnTimeout,

                    EventId_RamOverflow,
                    EventId_RamOverflow_BackToNormal,
                    EventId_LowDiskSpace,
                    EventId_LowDiskSpace_BackToNormal,
                };
            }
        }

        /// <summary>
        /// Public so FromXml can set it without going through Enabled; the Enabled setter runs the
        /// write-access check before storing, so a rejected caller leaves the value unchanged, and
        /// only then reports the edit.
        /// </summary>
        public bool _enabled;

        /// <summary>
        /// Whether the event shold be sent
        /// </summary>
        public bool Enabled { get { return this._enabled; } set { WebThreadContext.AssertWriteAccessForWebAPI(); this._enabled = value; MainViewModel.Instance.NotificationSettings.OnNotificationSettingEdited(this); } }

        /// <summary>
        /// Body template backing field; FromXml leaves it null when the attribute is missing, and
        /// ToXml writes null back as an empty string.
        /// </summary>
        public string _templateString;

        /// <summary>
        /// Template string for message body
        /// </summary>
        public string TemplateString { get { return this._templateString; } set { WebThreadContext.AssertWriteAccessForWebAPI(); this._templateString = value; MainViewModel.Instance.NotificationSettings.OnNotificationSettingEdited(this); } }

        /// <summary>
        /// Subject template backing field, following the same null-to-empty rule in ToXml as the
        /// body template.
        /// </summary>
        public string _subjectTemplateString;

        /// <summary>
        /// Template string for message subject
        /// </summary>
        public string SubjectTemplateString { get { return this._subjectTemplateString; } set { WebThreadContext.AssertWriteAccessForWebAPI(); this._subjectTemplateString = value; MainViewModel.Instance.NotificationSettings.OnNotificationSettingEdited(this); } }

        /// <summary>
        /// Returns true when EventId is one of the known constants and false otherwise, including
        /// for null, which falls to default and leaves every field untouched. Subject and body
        /// always receive the same text. Threshold is assigned only for events that use one, so the
        /// tenant-expired and the three balance events keep whatever threshold they held. Nothing
        /// is checked or reported here, so callers must do both.
        /// </summary>
        public bool ResetToDefault2()
        {
            switch (this.EventId)
            {
                case EventId_TenantExpirySoon:
                    this._subjectTemplateString = this._templateString = "Warning: Your account will expire in [daysRemaining] days. Tenant ID: [tenantId]";
                    this._threshold = 3;
                    return true;
                case EventId_TenantExpired:
                    this._subjectTemplateString = this._templateString = "Warning: Your account is expired. Tenant ID: [tenantId]";
                    return true;
                case EventId_TerminatorLowASR:
                    this._subjectTemplateString = this._templateString = "Warning: Terminator [terminatorId] ASR dropped below [threshold]";
                    // The low and back-to-normal thresholds differ, leaving a gap: with the
                    // defaults, a warning reads "dropped below 5" while the recovery notice reads
                    // "is above 10".
                    this._threshold = 5;
                    return true;
                case EventId_TerminatorLowASR_BackToNormal:
                    this._subjectTemplateString = this._templateString = "Notification: Terminator [terminatorId] ASR is above [threshold]";
                    this._threshold = 10;
                    return true;
                case EventId_TerminatorLowACD:
                    this._subjectTemplateString = this._templateString = "Warning: Terminator [terminatorId] ACD dropped below [threshold]";
                    this._threshold = 1;
                    return true;
                case EventId_TerminatorLowACD_BackToNormal:
                    this._subjectTemplateString = this._templateString = "Notification: Terminator [terminatorId] ACD is above [threshold]";
                    this._threshold = 1.5;
                    return true;
                case EventId_OriginatorLowASR:
                    this._subjectTemplateString = this._templateString = "Warning: Originator [originatorId] ASR dropped below [threshold]";
                    this._threshold = 5;
                    return true;
                case EventId_OriginatorLowASR_BackToNormal:
                    this._subjectTemplateString = this._templateString = "Notification: Originator [originatorId] ASR is above [threshold]";
                    this._threshold = 10;
                    return true;
                case EventId_OriginatorLowACD:
                    this._subjectTemplateString = this._templateString = "Warning: Originator [originatorId] ACD dropped below [threshold]";
                    this._threshold = 1;
                    return true;
                case EventId_OriginatorLowACD_BackToNormal:
                    this._subjectTemplateString = this._templateString = "Notification: Originator [originatorId] ACD is above [threshold]";
                    this._threshold = 1.5;
                    return true;
                case EventId_RamOverflow:
                    this._subjectTemplateString = this._templateString = "Warning: consumed RAM size is above [threshold]MB";
                    // The RAM pair uses the same gap: the warning template says above 3000 MB and
                    // the recovery template says below 2000 MB.
                    this._threshold = 3000;
                    return true;
                case EventId_RamOverflow_BackToNormal:
                    this._subjectTemplateString = this._templateString = "Notification: consumed RAM size is below [threshold]MB";
                    this._threshold = 2000;
                    return true;
                case EventId_LowDiskSpace:
                    this._subjectTemplateString = this._templateString = "Warning: free disk space is below [threshold]MB";
                    // Here 100*1000 is 100000, in the MB unit the template text shows, against
                    // 200000 for the recovery notice.
                    this._threshold = 100*1000;
                    return true;
                case EventId_LowDiskSpace_BackToNormal:
                    this._subjectTemplateString = this._templateString = "Notification: free disk space is above [threshold]MB";
                    this._threshold = 200*1000;
                    return true;
                case EventId_OriginatorOutOfCredit:
                    this._subjectTemplateString = this._templateString = "Warning: Originator [originatorId] balance is out of credit. Please make a payment";
                    return true;
                case EventId_OriginatorBalanceIsLow:
                    this._subjectTemplateString = this._templateString = "Warning: Originator [originatorId] balance is low. Please make a payment";
                    return true;
                case EventId_OriginatorDisabledOnTimeout:
                    this._subjectTemplateString = this._templateString = "Warning: Originator [originatorId] is disabled on timeout. Please renew your subscription";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each read returns a new command. The access check runs before the reset, so a rejected
        /// call changes nothing. The edit is reported once after all fields change, and it is
        /// reported even when ResetToDefault2 returns false.
        /// </summary>
        public ICommand ResetToDefault
        {
            get
            {
                return new DelegateCommand(delegate
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    this.ResetToDefault2();
                    MainViewModel.Instance.NotificationSettings.OnNotificationSettingEdited(this);
                });
            }
        }


        /// <summary>
        /// Optional CC email
        /// </summary>
        public string OptionalCcEmail { get { return this._optionalCcEmail; } set { WebThreadContext.AssertWriteAccessForWebAPI(); this._optionalCcEmail = value; MainViewModel.Instance.NotificationSettings.OnNotificationSettingEdited(this); } }

        /// <summary>
        /// CC backing field, set directly by FromXml and written as an empty string by ToXml when
        /// null.
        /// </summary>
        public string _optionalCcEmail;

        /// <summary>
        /// Threshold value for the event
        /// </summary>
        public double? Threshold { get { return this._threshold; } set { WebThreadContext.AssertWriteAccessForWebAPI(); this._threshold = value; MainViewModel.Instance.NotificationSettings.OnNotificationSettingEdited(this); } }
        /// <summary>
        /// Nullable so events without a meaningful threshold can carry none.
        /// </summary>
        public double? _threshold;

        /// <summary>
        /// False only for the out-of-credit, disabled-on-timeout and balance-is-low events; every
        /// other id, unknown ones included, shows the threshold editor.
        /// </summary>
        public bool ThresholdIsVisible
        {
            get
            {
                switch (this.EventId)
                {
                    case EventId_OriginatorOutOfCredit:
                    case EventId_OriginatorDisabledOnTimeout:
                    case EventId_OriginatorBalanceIsLow:
                        return false;
                }
                return true;
            }
        }

        #region IDataElementForHtmlTable implementation

        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                // The six header cells must line up with the six cells emitted by HtmlTableRow.
                return "<tr><th>Event</th><th>Enabled</th><th>Threshold</th><th>Subject</th><th>Email text</th><th>CC email</th></tr>";
            }
        }

        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                // Controls bind to properties by name in the s3 tags, so renaming a property
                // silently breaks its cell. The only varying part is the threshold cell, which is
                // empty when ThresholdIsVisible is false. Because the markup passes through
                // string.Format with no arguments, any literal brace added later must be doubled.
                return string.Format("<tr><td><s3Text value='EventId' /> <s3Button command='ResetToDefault' text='r' tooltip='Reset to default' /></td><td><s3CheckBox value='Enabled' /></td><td>" + (this.ThresholdIsVisible ? "<s3EditText value='Threshold' width='60px'/>" : "") + "</td><td><s3EditText value='SubjectTemplateString' singleLine='false' width='300px'/></td><td><s3EditText value='TemplateString' singleLine='false' width='300px' /></td><td><s3EditText value='OptionalCcEmail' width='130px' /></td></tr>");
            }
        }

        string IDataElementForHtmlTable.Id
        {
            get
            {
                return this.EventId;
            }
        }

        #endregion

        #region xml load/save

        public XElement ToXml()
        {
            // EventId and TenantId are passed without a null fallback, and XAttribute rejects a
            // null value, so both must be set before saving. The three string fields fall back to
            // empty strings.
            return new XElement("notification",
                new XAttribute("eventId", this.EventId),
                new XAttribute("tenantId", this.TenantId),
                XmlHelper.ToXAttribute(this._enabled, "enabled"),
                XmlHelper.ToXAttribute(this._threshold, "threshold"),
                new XAttribute("templateString", this._templateString??""),
                new XAttribute("subjectTemplateString", this._subjectTemplateString ?? ""),
                new XAttribute("optionalCcEmail", this._optionalCcEmail ?? "")
            );
        }

        /// <summary>
        /// A missing string attribute casts to null. Assigning backing fields directly skips the
        /// access check and the change report, which would otherwise fire during loading.
        /// </summary>
        public static NotificationSettingViewModel FromXml(XElement e)
        {
            return new NotificationSettingViewModel()
            {
                EventId = (string)e.Attribute("eventId"),
                TenantId = (string)e.Attribute("tenantId"),
                _enabled = XmlHelper.ToBooleanDefaultFalse(e.Attribute("enabled")),
                _threshold = XmlHelper.ToDoubleNullable(e.Attribute("threshold")),
                _templateString = (string)e.Attribute("templateString"),
                _subjectTemplateString = (string)e.Attribute("subjectTemplateString"),
                _optionalCcEmail = (string)e.Attribute("optionalCcEmail"),
            };
        }

        #endregion

    }
}
