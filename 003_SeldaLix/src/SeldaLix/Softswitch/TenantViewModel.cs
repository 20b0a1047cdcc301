/*
 * Holds one softswitch tenant's account limits, contact and billing details, web UI branding and
 * CDR column preferences, saves them to XML and runs the tenant's periodic expiry handling. Most
 * setters first assert web API write access and then report the change to the owning
 * TenantsViewModel through OnTenantEdited. ToXml and FromXml use matching attribute names, and
 * FromXml fills backing fields directly, so loading neither clamps values nor raises edit
 * notifications. A ten-minute timer compares the trial limit with the days since registration: it
 * cuts channels to zero and sends notifications, and as the overdue period grows it deletes the
 * tenant folder and then the tenant record. Runtime state of the tenant's originators and
 * terminators goes to state.xml in the tenant folder through a verified temporary file, and
 * LoadState reads it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;

namespace SeldaLix.Softswitch
{
	public class TenantViewModel : IDataElementForHtmlTable
	{
		/// <summary>
		/// Runs on the ten-minute timer. Example with a 30-day trial registered 40 days ago:
		/// LicensedDaysRemaining is -10. If channels are above zero and notification settings
		/// exist, the count drops to 0 and the expired notification fires. On later ticks the count
		/// is 0, so the else branch runs and does nothing until -63, which deletes only the tenant
		/// folder, and -121, which also removes the tenant record. The else branch is also taken
		/// when the count is null or notification settings are missing.
		/// </summary>
		public void OnTimer10M()
		{
			if (LicensedDaysRemaining != null)
			{
				if (_maxChannelsCount > 0 && MainViewModel.Instance.NotificationSettings != null)
				{
					if (LicensedDaysRemaining <= 0)
					{
						// Zeroing the channel limit is what moves later ticks into the removal
						// branch, because the first condition needs a count above zero.
						_maxChannelsCount = 0;

						if (_tenants != null)
						{
							_tenants.OnTenantEdited(this, false);
						}

						MainViewModel.Instance.NotificationSettings.OnTenantAccountExpired(this);
					}
					else
					{
						// While days remain and channels are allowed, this notification is
						// requested on every tick with the current remaining count; any limiting
						// of repeats happens in the notification settings.
						MainViewModel.Instance.NotificationSettings.OnTenantAccountIsAboutToExpire(this, LicensedDaysRemaining.Value);
					}
				}
				else
				{
					// The -120 check must come before the -62 check, because any value below -120
					// also satisfies the second condition and would otherwise only delete the
					// folder.
					if (LicensedDaysRemaining < -120)
					{
						// The return skips the CDR statistics tick, since the tenant record is
						// being removed.
						RemoveInternal(false);
						return;
					}

					if (LicensedDaysRemaining < -62)
					{
						RemoveInternal(true);
						return;
					}
				}
			}

			// Reached for tenants without a trial limit and for every tick that did not remove the
			// tenant.
			CdrStatistics.OnTimer_10min();
		}

		/// <summary>
		/// Persists originator and terminator runtime state every ten minutes. The name indicates
		/// it is called on the GUI thread, separate from OnTimer10M.
		/// </summary>
		public void OnTimer10m_guithread()
		{
			SaveState();
		}

		public string TenantId { get; set; }

		public override string ToString() => TenantId;

		public string RegistrationInfo { get; set; }

		private string _password;

		/// <summary>
		/// Setters of this kind assert web API write access before changing anything and then call
		/// OnTenantEdited with false, meaning the tenant was edited rather than removed. The null
		/// check lets an instance built by the parameterless constructor accept values.
		/// </summary>
		public string Password
		{
			get { return _password; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_password = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private int? _maxChannelsCount;

		/// <summary>
		/// Clamped to the range 1..10000: setting 0 stores 1 and setting 20000 stores 10000. A null
		/// value fails both comparisons and is stored as null. OnTimer10M writes the backing field
		/// directly, so it can still hold 0 after expiry.
		/// </summary>
		public int? MaxChannelsCount
		{
			get { return _maxChannelsCount; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				if (value < 1)
				{
					value = 1;
				}

				if (value > 10000)
				{
					value = 10000;
				}

				_maxChannelsCount = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private double? _maxCps;

		/// <summary>
		/// Clamped to the range 0.001..1000: 0 becomes 0.001 and 5000 becomes 1000. Null passes
		/// through unchanged because lifted comparisons with null are false.
		/// </summary>
		public double? MaxCps
		{
			get { return _maxCps; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				if (value < 0.001)
				{
					value = 0.001;
				}

				if (value > 1000)
				{
					value = 1000;
				}

				_maxCps = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		public int? MaxMps;

		private int? _minNumberListItemLengthInclusive;

		/// <summary>
		/// This setter calls _tenants without a null check, so it needs an instance created with a
		/// tenants collection. Many setters below follow the same pattern.
		/// </summary>
		public int? MinNumberListItemLengthInclusive
		{
			get { return _minNumberListItemLengthInclusive; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_minNumberListItemLengthInclusive = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public int CurrentChannelsCount { get; set; }
        
		public int CurrentChannelsCountD;

		public CdrStatisticsViewModel CdrStatistics => _cdrStatistics;

		public bool RamOverflowNotificationAlerted { get; set; }

		public bool LowDiskSpaceNotificationAlerted { get; set; }

		public DateTime? LastWebLoginTime { get; set; }
		/// <summary>
		/// Formats the date as yyyyMMdd and then the whole days elapsed, truncated. A login 3.9
		/// days ago shows "(-3d)". It returns an empty string when no login is recorded.
		/// </summary>
		public string LastWebLoginTimeStr =>
			LastWebLoginTime == null ? "" : $"{LastWebLoginTime:yyyyMMdd} (-{(int) (DateTime.Now - LastWebLoginTime.Value).TotalDays}d)";

		public string LastWebLoginIpAddress { get; set; }

		public DateTime? LastCallTime { get; set; }
		public string LastCallTimeStr =>
			LastCallTime == null ? "" : $"{LastCallTime:yyyyMMdd} (-{(int) (DateTime.Now - LastCallTime.Value).TotalDays}d)";

		public DateTime RegisteredTime { get; set; }
		/// <summary>
		/// The getters of LicensedDaysRemaining and TrialIsExpired read this value. Null means the
		/// tenant has no trial limit.
		/// </summary>
		public int? _maxTrialDaysAfterRegistration;

		public int? MaxTrialDaysAfterRegistration
		{
			get { return _maxTrialDaysAfterRegistration; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_maxTrialDaysAfterRegistration = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		/// <summary>
		/// Both sides are cut to their date, so the result counts calendar-day boundaries rather
		/// than 24-hour periods. A registration late yesterday already counts as 1 day. It uses
		/// DateTimeNowNonInterrupted from the main view model, not DateTime.Now.
		/// </summary>
		public int CurrentDaysAfterRegistration => (int) (MainViewModel.Instance.DateTimeNowNonInterrupted.Date - RegisteredTime.Date).TotalDays;

		/// <summary>
		/// Limit minus elapsed days. With a 14-day limit, day 10 gives 4 and day 20 gives -6. It is
		/// null when no limit is set, which makes OnTimer10M skip all expiry handling.
		/// </summary>
		public int? LicensedDaysRemaining
		{
			get
			{
				int? maxTrialDaysAfterRegistration = MaxTrialDaysAfterRegistration;
				int currentDaysAfterRegistration = CurrentDaysAfterRegistration;

				if (maxTrialDaysAfterRegistration == null)
				{
					return null;
				}

				return maxTrialDaysAfterRegistration.Value - currentDaysAfterRegistration;
			}
		}

		/// <summary>
		/// Uses a strict greater-than. On the day where elapsed days equal the limit, this returns
		/// false while LicensedDaysRemaining returns 0.
		/// </summary>
		public bool TrialIsExpired
		{
			get
			{
				var record = this;
				return record.MaxTrialDaysAfterRegistration != null && record.CurrentDaysAfterRegistration > record.MaxTrialDaysAfterRegistration;
			}
		}
        
		private bool _hasPurchased;

		public bool HasPurchased
		{
			get { return _hasPurchased; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_hasPurchased = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		/// <summary>
		/// Always formatted, even for a default DateTime, because RegisteredTime is not nullable.
		/// </summary>
		public string RegisteredTimeStr => $"{RegisteredTime:yyyyMMdd}";

		public string RegisteredFromIpAddress { get; set; }
		/// <summary>
		/// Adds the " from ..." prefix only when an address exists, so the table cell reads cleanly
		/// with or without one.
		/// </summary>
		public string RegisteredFromIpAddressStr => String.IsNullOrEmpty(RegisteredFromIpAddress) ? "" : $" from {RegisteredFromIpAddress}";

		private string _commentsForAdmin;

		public string CommentsForAdmin
		{
			get { return _commentsForAdmin; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_commentsForAdmin = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _emailsCsv;

		public string EmailsCsv
		{
			get { return _emailsCsv; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_emailsCsv = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _address;

		public string Address
		{
			get { return _address; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_address = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _customerName;

		public string CustomerName
		{
			get { return _customerName; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_customerName = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _companyBankAccountDetails_Name;

		public string CompanyBankAccountDetails_Name
		{
			get { return _companyBankAccountDetails_Name; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_companyBankAccountDetails_Name = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _companyBankAccountDetails_Address;

		public string CompanyBankAccountDetails_Address
		{
			get { return _companyBankAccountDetails_Address; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_companyBankAccountDetails_Address = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _companyBankAccountDetails_SwiftCode;

		public string CompanyBankAccountDetails_SwiftCode
		{
			get { return _companyBankAccountDetails_SwiftCode; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_companyBankAccountDetails_SwiftCode = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _companyBankAccountDetails_AccountName;

		public string CompanyBankAccountDetails_AccountName
		{
			get { return _companyBankAccountDetails_AccountName; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_companyBankAccountDetails_AccountName = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _companyBankAccountDetails_AccountNumber;

		public string CompanyBankAccountDetails_AccountNumber
		{
			get { return _companyBankAccountDetails_AccountNumber; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_companyBankAccountDetails_AccountNumber = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _contactPersonName;

		public string ContactPersonName
		{
			get { return _contactPersonName; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_contactPersonName = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _contactPersonSkype;

		public string ContactPersonSkype
		{
			get { return _contactPersonSkype; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_contactPersonSkype = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _contactPersonPhone;

		public string ContactPersonPhone
		{
			get { return _contactPersonPhone; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_contactPersonPhone = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		/// <summary>
		/// The backing field is readonly and created inline, so this property never returns null.
		/// </summary>
		public WebUserCommonFields WebUserCommonFields => _webuserCommonFields;

		readonly WebUserCommonFields _webuserCommonFields = new WebUserCommonFields();

		public string DemoFromAllIpsExceptThisIpPrefixesList { get; set; }

		private XElement _script;

		public XElement Script
		{
			get { return _script; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_script = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		/// <summary>
		/// Saved with XmlHelper.ToXAttribute and read back with XmlHelper.ToDecimal in FromXml.
		/// </summary>
		decimal _originatorMinPaymentAmount;

		public decimal OriginatorMinPaymentAmount
		{
			get { return _originatorMinPaymentAmount; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_originatorMinPaymentAmount = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		private string _originatorAndSupplierWebInterfaceAppTitlePrefix;

		public string OriginatorAndSupplierWebInterfaceAppTitlePrefix
		{
			get { return _originatorAndSupplierWebInterfaceAppTitlePrefix; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_originatorAndSupplierWebInterfaceAppTitlePrefix = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		private string _webUiLogoImageFileNameInTenantFolder;

		/// <summary>
		/// With no custom file name it returns the embedded top.jpg resource. Otherwise it reads
		/// from BaseDirectory joined with the tenant of the current web request, which is empty for
		/// the admin, and not from this instance's TenantId. Unlike the top panel variant, read
		/// errors propagate to the caller.
		/// </summary>
		public byte[] WebUiLogoImageData
		{
			get
			{
				if (String.IsNullOrEmpty(_webUiLogoImageFileNameInTenantFolder))
				{
					return WebServer.WebServer.GetResourceData("top.jpg");
				}
				else
				{
					return File.ReadAllBytes(Path.Combine(Path.Combine(StaticObjects.BaseDirectory, WebThreadContext.GetCurrentTenantIdOrEmptyStringForAdmin(false) ?? ""),
						_webUiLogoImageFileNameInTenantFolder));
				}
			}
		}

		private string _webUiTopPanelLogoImageFileNameInTenantFolder;

		/// <summary>
		/// Same lookup as WebUiLogoImageData, but a missing file is logged as a warning and yields
		/// null instead of throwing.
		/// </summary>
		public byte[] WebUiTopPanelLogoImageData
		{
			get
			{
				try
				{
					if (String.IsNullOrEmpty(_webUiTopPanelLogoImageFileNameInTenantFolder))
					{
						return WebServer.WebServer.GetResourceData("top.jpg");
					}
					else
					{
						return File.ReadAllBytes(Path.Combine(Path.Combine(StaticObjects.BaseDirectory, WebThreadContext.GetCurrentTenantIdOrEmptyStringForAdmin(false) ?? ""),
							_webUiTopPanelLogoImageFileNameInTenantFolder));
					}
				}
				catch (FileNotFoundException exc)
				{
					Logs.WriteToLog(LogModule.web, null, LogLevel.Warning, "can not read logo image file: {0}", exc);
					return null;
				}
			}
		}

		/// <summary>
		/// Reports "top.jpg" when no custom name is set, which matches the resource name the data
		/// getters fall back to.
		/// </summary>
		public string WebUiLogoImageFileNameInTenantFolder
		{
			get
			{
				if (!String.IsNullOrEmpty(_webUiLogoImageFileNameInTenantFolder))
				{
					return _webUiLogoImageFileNameInTenantFolder;
				}
				else
				{
					return "top.jpg";
				}
			}
		}

		public string WebUiTopPanelLogoImageFileNameInTenantFolder
		{
			get
			{
				if (!String.IsNullOrEmpty(_webUiTopPanelLogoImageFileNameInTenantFolder))
				{
					return _webUiTopPanelLogoImageFileNameInTenantFolder;
				}
				else
				{
					return "top.jpg";
				}
			}
		}

		/// <summary>
		/// Writes the upload into the current request's tenant folder, creating it if needed, or
		/// into BaseDirectory for the admin. The stored name changes only after File.WriteAllBytes
		/// succeeds, so a failed write keeps the previous logo. GetLogoFilePathInFolder rejects
		/// names that resolve outside that folder.
		/// </summary>
		public void ReplaceWebUiLogoImage(string fileName, byte[] data)
		{
			WebThreadContext.AssertWriteAccessForWebAPI();

			if (String.IsNullOrEmpty(fileName))
			{
				throw new Exception("file name is required to upload logo file");
			}

			string directoryName = StaticObjects.BaseDirectory;

			// An empty tenant id from the web context means the admin, whose files sit directly in
			// BaseDirectory.
			if (!String.IsNullOrEmpty(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin))
			{
				directoryName = Path.Combine(directoryName, WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
				if (!Directory.Exists(directoryName))
				{
					Directory.CreateDirectory(directoryName);
				}
			}

			File.WriteAllBytes(GetLogoFilePathInFolder(directoryName, fileName), data);

			_webUiLogoImageFileNameInTenantFolder = fileName;

			if (_tenants != null)
			{
				_tenants.OnTenantEdited(this, false);
			}
		}

		/// <summary>
		/// Same steps as ReplaceWebUiLogoImage, but for the top panel logo field.
		/// </summary>
		public void ReplaceWebUiTopPanelLogoImage(string fileName, byte[] data)
		{
			WebThreadContext.AssertWriteAccessForWebAPI();

			if (String.IsNullOrEmpty(fileName))
			{
				throw new Exception("file name is required to upload logo file");
			}

			string directoryName = StaticObjects.BaseDirectory;

			if (!String.IsNullOrEmpty(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin))
			{
				directoryName = Path.Combine(directoryName, WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
				if (!Directory.Exists(directoryName))
				{
					Directory.CreateDirectory(directoryName);
				}
			}

			File.WriteAllBytes(GetLogoFilePathInFolder(directoryName, fileName), data);

			_webUiTopPanelLogoImageFileNameInTenantFolder = fileName;

			if (_tenants != null)
			{
				_tenants.OnTenantEdited(this, false);
			}
		}

		/// <summary>
		/// Resolves the file name against the folder and requires the full result to stay inside
		/// it. For example, "..\x.jpg" resolves to the parent folder and throws. An empty directory
		/// name means the current directory.
		/// </summary>
		private static string GetLogoFilePathInFolder(string directoryName, string fileName)
		{
			string baseFullPath = Path.GetFullPath(String.IsNullOrEmpty(directoryName) ? "." : directoryName);
			string fullPath = Path.GetFullPath(Path.Combine(baseFullPath, fileName));

			// The trailing separator prevents a sibling folder that shares the name prefix, such
			// as base2 beside base, from passing the StartsWith test.
			if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseFullPath += Path.DirectorySeparatorChar;
			}

			// The comparison ignores case, so paths that differ only in letter case count as the
			// same folder.
			if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
			{
				throw new Exception("invalid logo file name");
			}

			return fullPath;
		}

		public string _customHtmlToInsertIntoWebUI;

		public string CustomHtmlToInsertIntoWebUI
		{
			get { return _customHtmlToInsertIntoWebUI; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_customHtmlToInsertIntoWebUI = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public RamTables RamTables { get; set; } = new RamTables();

		private int _topMenuMarginLeftPx = 100;

		/// <summary>
		/// Defaults to 100. FromXml also falls back to 100 when the attribute is missing.
		/// </summary>
		public int TopMenuMarginLeftPx
		{
			get { return _topMenuMarginLeftPx; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_topMenuMarginLeftPx = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		public string _baseCurrency;

		public string BaseCurrency
		{
			// An empty or null stored value reads as "USD", so ToXml always writes a non-empty
			// currency.
			get { return String.IsNullOrEmpty(_baseCurrency) ? "USD" : _baseCurrency; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_baseCurrency = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		/// <summary>
		/// Starts as true, and FromXml uses ToBooleanDefaultTrue, so a missing attribute keeps it
		/// enabled.
		/// </summary>
		private bool _enableOriginatorServicePlanNoBilling = true;

		public bool EnableOriginatorServicePlanNoBilling
		{
			get { return _enableOriginatorServicePlanNoBilling; }

			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_enableOriginatorServicePlanNoBilling = value;
				_tenants.OnTenantEdited(this, false);
			}
		}

		/// <summary>
		/// The column order here must match the cells in HtmlTableRow.
		/// </summary>
		string IDataElementForHtmlTable.HtmlTableHeader =>
			"<tr><th>ID</th><th>Password</th><th>Channels</th><th>Max CPS</th><th>Registered</th><th>Last web login</th><th>Last call</th><th>Comments</th><th>Registration info</th><th>Purchased</th><th>Email(s) (csv)</th><th></th></tr>";

		/// <summary>
		/// Each s3 tag names a property of this class by its value attribute, and the delete button
		/// names the Remove command. Only TenantId is embedded as text, so only it is HTML-encoded
		/// here.
		/// </summary>
		string IDataElementForHtmlTable.HtmlTableRow =>
			$"<tr><td>{System.Web.HttpUtility.HtmlEncode(TenantId)}</td>" +
			$"<td><s3EditText value='Password' width='100px' /></td>" +
			$"<td><s3Text value='CurrentChannelsCount' /> of max. <s3EditText value='MaxChannelsCount' width='40px' /></td>" +
			$"<td><s3EditText value='MaxCps' width='60px' /></td>" +
			$"<td><s3Text value='RegisteredTimeStr' /><s3Text value='RegisteredFromIpAddressStr' /> (<s3Text value='CurrentDaysAfterRegistration' /> days / max. <s3EditText value='MaxTrialDaysAfterRegistration' width='30px' />)</td>" +
			$"<td><s3Text value='LastWebLoginTimeStr' /> from <s3Text value='LastWebLoginIpAddress' /></td>" +
			$"<td><s3Text value='LastCallTimeStr' /></td>" +
			$"<td><s3EditText value='CommentsForAdmin' width='200px' /></td>" +
			$"<td><s3Text value='RegistrationInfo' width='200px' /></td>" +
			$"<td><s3CheckBox value='HasPurchased' /></td>" +
			$"<td><s3EditText value='EmailsCsv' width='150px' /></td>" +
			$"<td><s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the tenant?' /></td></tr>";

		/// <summary>
		/// Replaces '+', space, tab and '.' with underscores, so "a.b c" becomes "a_b_c". A null
		/// TenantId gives an empty id.
		/// </summary>
		string IDataElementForHtmlTable.Id => (TenantId ?? "").Replace('+', '_').Replace(' ', '_').Replace('\t', '_').Replace('.', '_');

		/// <summary>
		/// Guarded by locking on the dictionary itself in ToXml, IsCdrColumnVisible and
		/// SetCdrColumnVisible. FromXml replaces the whole instance instead.
		/// </summary>
		private Dictionary<string, bool> _cdrColumnVisibilities = new Dictionary<string, bool>();

		private readonly CdrStatisticsViewModel _cdrStatistics = new CdrStatisticsViewModel();

		/// <summary>
		/// Leaves _tenants and _simRechargeCodes null, so setters that call _tenants without a null
		/// check throw on such an instance.
		/// </summary>
		public TenantViewModel()
		{
		}

		public TenantViewModel(TenantsViewModel tenants, string tenantId)
		{
			TenantId = tenantId;
			_simRechargeCodes = new SimRechargeCodesViewModel(tenantId);
			_tenants = tenants;
		}

		private readonly TenantsViewModel _tenants;

		public DateTime? Notification_TenantExpirySoon_SentDate { get; set; }

		/// <summary>
		/// Counts CDR reader tasks that are queued or running for this tenant. Dispose polls it
		/// until it reaches zero.
		/// </summary>
		private int _executingOrPendingCdrReaderTasksCount;

		/// <summary>
		/// Returns false without queuing while a previous task is pending or running. Otherwise it
		/// raises the counter before enqueuing, and the finally block lowers it even if the task
		/// throws, so a failing task does not block later ones.
		/// </summary>
		public bool TryInvokeCdrReaderTask(Action task)
		{
			if (_executingOrPendingCdrReaderTasksCount != 0)
			{
				return false;
			}

			Interlocked.Increment(ref _executingOrPendingCdrReaderTasksCount);

			MainViewModel.Instance.CallxmlEngine.SSK.SoftswitchCdrReaderProcessor.Enqueue(() =>
			{
				try
				{
					task();
				}
				finally
				{
					Interlocked.Decrement(ref _executingOrPendingCdrReaderTasksCount);
				}
			}, false);

			return true;
		}

		public bool IsDisposing { get; private set; }

		/// <summary>
		/// Sets IsDisposing, then waits in 100 ms steps for queued CDR reader tasks to finish.
		/// After 30 seconds it logs an error and stops waiting, and it saves state in either case.
		/// Exceptions are logged, not rethrown.
		/// </summary>
		public void Dispose()
		{
			try
			{
				IsDisposing = true;

				// wait until CDR file download is finished
				Stopwatch stopWatch = Stopwatch.StartNew();
				while (_executingOrPendingCdrReaderTasksCount != 0)
				{
					Thread.Sleep(100);

					if (stopWatch.Elapsed.TotalMilliseconds > 30 * 1000)
					{
						Logs.WriteToLog(LogModule.ssk, this, LogLevel.Error, "can't dispose tenant: CDR reader thread does not exit");
						break;
					}
				}

				SaveState();
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, null);
			}
		}

		/// <summary>
		/// Builds the tenant element from backing fields and properties. Some attribute names
		/// differ from their property names, such as "email" for EmailsCsv and "maxCPS" for MaxCps,
		/// and FromXml must use the same names. Null strings become empty attributes.
		/// </summary>
		public XElement ToXml()
		{
			var tenantElement = new XElement("tenant",
				new XAttribute("id", TenantId),
				XmlHelper.ToXAttribute(HasPurchased, "hasPurchased"),
				new XAttribute("registrationInfo", RegistrationInfo ?? ""),
				new XAttribute("password", StaticObjects.EncryptDemoEventMessage(Password) ?? ""),
				XmlHelper.ToXAttribute(MaxChannelsCount, "maxChannelsCount"),
				XmlHelper.ToXAttribute(MaxCps, "maxCPS"),
				XmlHelper.ToXAttribute(LastWebLoginTime, "lastWebLoginTime"),
				new XAttribute("lastWebLoginIpAddress", LastWebLoginIpAddress ?? ""),
				XmlHelper.ToXAttribute(LastCallTime, "lastCallTime"),
				XmlHelper.ToXAttribute(RegisteredTime, "registeredTime"),
				XmlHelper.ToXAttribute(_maxTrialDaysAfterRegistration, "maxTrialDaysAfterRegistration"),
				new XAttribute("registeredFromIpAddress", RegisteredFromIpAddress ?? ""),
				new XAttribute("commentsForAdmin", CommentsForAdmin ?? ""),
				new XAttribute("demoFromAllIpsExceptThisIpPrefixesList", DemoFromAllIpsExceptThisIpPrefixesList ?? ""),
				new XAttribute("originatorWebUiLogoImageFileNameInTenantFolder", _webUiLogoImageFileNameInTenantFolder ?? ""),
				new XAttribute("webUiTopPanelLogoImageFileNameInTenantFolder", _webUiTopPanelLogoImageFileNameInTenantFolder ?? ""),
				new XAttribute("topMenuMarginLeftPx", _topMenuMarginLeftPx),
				new XAttribute("paypalApiUserName", _paypalApiUserName ?? ""),
				new XAttribute("paypalApiPassword", StaticObjects.EncryptDemoEventMessage(_paypalApiPassword) ?? ""),
				new XAttribute("paypalApiSignature", StaticObjects.EncryptDemoEventMessage(_paypalApiSignature) ?? ""),
				XmlHelper.ToXAttribute(_paypalSandboxOrLive, "paypalSandboxOrLive"),
				XmlHelper.ToXAttribute(_paypalApiEnableForOriginators, "paypalApiEnableForOriginators"),
				XmlHelper.ToXAttribute(_paypalApiEnableCreditCardPaymentsForOriginators, "paypalApiEnableCreditCardPaymentsForOriginators"),
				XmlHelper.ToXAttribute(_originatorMinPaymentAmount, "originatorMinPaymentAmount"),
				new XAttribute("originatorWebInterfaceAppTitlePrefix", _originatorAndSupplierWebInterfaceAppTitlePrefix ?? ""),
				new XAttribute("customHtmlToInsertIntoWebUI", _customHtmlToInsertIntoWebUI ?? ""),
				new XAttribute("baseCurrency", BaseCurrency),
				XmlHelper.ToXAttribute(Notification_TenantExpirySoon_SentDate, "notification_TenantExpirySoon_SentDate"),
				new XAttribute("email", _emailsCsv ?? ""),
				new XAttribute("address", _address ?? ""),
				new XAttribute("customerName", _customerName ?? ""),
				new XAttribute("companyBankAccountDetails_Name", _companyBankAccountDetails_Name ?? ""),
				new XAttribute("companyBankAccountDetails_Address", _companyBankAccountDetails_Address ?? ""),
				new XAttribute("companyBankAccountDetails_SwiftCode", _companyBankAccountDetails_SwiftCode ?? ""),
				new XAttribute("companyBankAccountDetails_AccountName", _companyBankAccountDetails_AccountName ?? ""),
				new XAttribute("companyBankAccountDetails_AccountNumber", _companyBankAccountDetails_AccountNumber ?? ""),
				new XAttribute("contactPersonName", _contactPersonName ?? ""),
				new XAttribute("contactPersonSkype", _contactPersonSkype ?? ""),
				new XAttribute("contactPersonPhone", _contactPersonPhone ?? ""),
				XmlHelper.ToXAttribute(RamOverflowNotificationAlerted, "ramOverflowNotificationAlerted"),
				XmlHelper.ToXAttribute(LowDiskSpaceNotificationAlerted, "lowDiskSpaceNotificationAlerted"),
				XmlHelper.ToXAttribute(_enableOriginatorServicePlanNoBilling, "EnableOriginatorServicePlanNoBilling"),
				XmlHelper.ToXAttribute(_minNumberListItemLengthInclusive, "minNumberListItemLengthInclusive")
				);

			// The script is stored as the only child of a wrapper element named script, which
			// FromXml unwraps again.
			if (_script != null)
			{
				tenantElement.Add(new XElement("script", _script));
			}

			// One cdrColumnVisibility child per entry, written under the dictionary lock so
			// concurrent SetCdrColumnVisible calls cannot change it mid-iteration.
			lock (_cdrColumnVisibilities)
			{
				foreach (var columnVisibility in _cdrColumnVisibilities)
				{
					tenantElement.Add(new XElement("cdrColumnVisibility",
						new XAttribute("userFriendlyName", columnVisibility.Key),
						new XAttribute("visible", columnVisibility.Value)));
				}
			}

			return tenantElement;
		}

		/// <summary>
		/// Creates the tenant with its id and owning collection first, so later setter calls can
		/// notify the collection, and then fills the remaining fields.
		/// </summary>
		public static TenantViewModel FromXml(TenantsViewModel tenants, XElement e)
		{
			string tenantId = (string) e.Attribute("id");

			var tenant = new TenantViewModel(tenants, tenantId);
			FromXml(tenant, e);

			return tenant;
		}

		/// <summary>
		/// Writes backing fields directly, so loading skips the write-access assertion, the
		/// clamping in the MaxChannelsCount and MaxCps setters, and all OnTenantEdited calls.
		/// Missing attributes fall back to the defaults given in each line.
		/// </summary>
		private static void FromXml(TenantViewModel r, XElement e)
		{
			r._hasPurchased = XmlHelper.ToBooleanDefaultFalse(e.Attribute("hasPurchased"));
			r.RegistrationInfo = (string) e.Attribute("registrationInfo") ?? "";
			r._password = StaticObjects.DecryptDemoEventMessage((string) e.Attribute("password"));
			r._maxChannelsCount = XmlHelper.ToInt32Nullable(e.Attribute("maxChannelsCount"));
			r._maxCps = XmlHelper.ToDoubleNullable(e.Attribute("maxCPS"));
			r.LastWebLoginTime = XmlHelper.ToDateTimeNullable(e.Attribute("lastWebLoginTime"));
			r.LastWebLoginIpAddress = (string) e.Attribute("lastWebLoginIpAddress");
			r.LastCallTime = XmlHelper.ToDateTimeNullable(e.Attribute("lastCallTime"));
			r.RegisteredTime = XmlHelper.ToDateTime(e.Attribute("registeredTime"));
			r.RegisteredFromIpAddress = (string) e.Attribute("registeredFromIpAddress");
			r._maxTrialDaysAfterRegistration = XmlHelper.ToInt32Nullable(e.Attribute("maxTrialDaysAfterRegistration"));
			r._commentsForAdmin = (string) e.Attribute("commentsForAdmin");
			r.DemoFromAllIpsExceptThisIpPrefixesList = (string) e.Attribute("demoFromAllIpsExceptThisIpPrefixesList");
			r._webUiLogoImageFileNameInTenantFolder = (string) e.Attribute("originatorWebUiLogoImageFileNameInTenantFolder");
			r._webUiTopPanelLogoImageFileNameInTenantFolder = (string) e.Attribute("webUiTopPanelLogoImageFileNameInTenantFolder");
			r._topMenuMarginLeftPx = XmlHelper.ToInt32Nullable(e.Attribute("topMenuMarginLeftPx")) ?? 100;
			r._paypalApiUserName = (string) e.Attribute("paypalApiUserName") ?? "";
			r._paypalApiPassword = StaticObjects.DecryptDemoEventMessage((string) e.Attribute("paypalApiPassword"));
			r._paypalApiSignature = StaticObjects.DecryptDemoEventMessage((string) e.Attribute("paypalApiSignature"));
			r._paypalSandboxOrLive = XmlHelper.ToBooleanDefaultFalse(e.Attribute("paypalSandboxOrLive"));
			r._paypalApiEnableForOriginators = XmlHelper.ToBooleanDefaultFalse(e.Attribute("paypalApiEnableForOriginators"));
			// Missing means true here, while the other PayPal flags default to false.
			r._paypalApiEnableCreditCardPaymentsForOriginators = XmlHelper.ToBooleanDefaultTrue(e.Attribute("paypalApiEnableCreditCardPaymentsForOriginators"));
			r._originatorMinPaymentAmount = XmlHelper.ToDecimal(e.Attribute("originatorMinPaymentAmount"));
			r._originatorAndSupplierWebInterfaceAppTitlePrefix = (string) e.Attribute("originatorWebInterfaceAppTitlePrefix") ?? "";
			r._customHtmlToInsertIntoWebUI = (string) e.Attribute("customHtmlToInsertIntoWebUI") ?? "";

			r._baseCurrency = (string) e.Attribute("baseCurrency");

			r.Notification_TenantExpirySoon_SentDate = XmlHelper.ToDateTimeNullable(e.Attribute("notification_TenantExpirySoon_SentDate"));

			r._emailsCsv = (string) e.Attribute("email") ?? "";
			r._address = (string) e.Attribute("address") ?? "";
			r._customerName = (string) e.Attribute("customerName") ?? "";
			r._companyBankAccountDetails_Name = (string) e.Attribute("companyBankAccountDetails_Name") ?? "";
			r._companyBankAccountDetails_Address = (string) e.Attribute("companyBankAccountDetails_Address") ?? "";
			r._companyBankAccountDetails_SwiftCode = (string) e.Attribute("companyBankAccountDetails_SwiftCode") ?? "";
			r._companyBankAccountDetails_AccountName = (string) e.Attribute("companyBankAccountDetails_AccountName") ?? "";
			r._companyBankAccountDetails_AccountNumber = (string) e.Attribute("companyBankAccountDetails_AccountNumber") ?? "";
			r._contactPersonName = (string) e.Attribute("contactPersonName") ?? "";
			r._contactPersonSkype = (string) e.Attribute("contactPersonSkype") ?? "";
			r._contactPersonPhone = (string) e.Attribute("contactPersonPhone") ?? "";

			r.RamOverflowNotificationAlerted = XmlHelper.ToBooleanDefaultFalse(e.Attribute("ramOverflowNotificationAlerted"));
			r.LowDiskSpaceNotificationAlerted = XmlHelper.ToBooleanDefaultFalse(e.Attribute("lowDiskSpaceNotificationAlerted"));

			r._enableOriginatorServicePlanNoBilling = XmlHelper.ToBooleanDefaultTrue(e.Attribute("EnableOriginatorServicePlanNoBilling"));

			r._minNumberListItemLengthInclusive = XmlHelper.ToInt32Nullable(e.Attribute("minNumberListItemLengthInclusive"));

			// Repeats the getter's "USD" fallback in the stored field itself.
			if (String.IsNullOrEmpty(r._baseCurrency))
			{
				r._baseCurrency = "USD";
			}

			XElement settingsElement = e.Element("script");
			if (settingsElement != null)
			{
				// Re-parses the first child of the script element with whitespace preserved,
				// giving a standalone root element detached from the tenant tree.
				var xDoc = XDocument.Parse(settingsElement.Elements().FirstOrDefault().ToString(SaveOptions.None), LoadOptions.PreserveWhitespace);
				r._script = xDoc.Root;
			}

			var columnVisibilities = new Dictionary<string, bool>();
			// When the same column name appears twice, the first entry wins and later ones are
			// ignored.
			foreach (var r1 in e.Elements("cdrColumnVisibility"))
			{
				string userFriendlyName = (string) r1.Attribute("userFriendlyName");
				if (!columnVisibilities.ContainsKey(userFriendlyName))
				{
					columnVisibilities.Add(userFriendlyName, (bool) r1.Attribute("visible"));
				}
			}
			r._cdrColumnVisibilities = columnVisibilities;
		}

		/// <summary>
		/// Both the file and its temporary copy live in the folder named by TenantId under
		/// BaseDirectory.
		/// </summary>
		private string StateFileName => Path.Combine(TenantDirectoryPath, "state.xml");
		private string StateTmpFileName => StateFileName + ".tmp";

		/// <summary>
		/// Reads state.xml and falls back to the temporary file only when the main file fails to
		/// parse as XML. Each "o" and "t" element is matched to an originator or terminator by id
		/// and this tenant. Elements without a match are skipped, and any other failure is logged.
		/// </summary>
		public void LoadState()
		{
			if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, ">> TenantViewModel.LoadState()");

			try
			{
				XDocument xDoc = null;
				try
				{
					if (File.Exists(StateFileName))
					{
						xDoc = XDocument.Parse(File.ReadAllText(StateFileName), LoadOptions.PreserveWhitespace);
					}
				}
				catch (XmlException)
				{
					if (File.Exists(StateTmpFileName))
					{
						xDoc = XDocument.Parse(File.ReadAllText(StateTmpFileName), LoadOptions.PreserveWhitespace);
					}
				}

				if (xDoc != null)
				{
					// Originators may not exist yet, and the null-conditional call then leaves
					// originator null so the element is skipped.
					foreach (XElement originatorElement in xDoc.Root.Elements("o"))
					{
						var originator = MainViewModel.Instance.Originators?.GetById((string) originatorElement.Attribute("id"), TenantId);
						if (originator != null)
						{
							originator.LoadState(originatorElement);
						}
					}

					foreach (XElement terminatorElement in xDoc.Root.Elements("t"))
					{
						var terminator = MainViewModel.Instance.Terminators?.GetById((string) terminatorElement.Attribute("id"), TenantId);
						if (terminator != null)
						{
							terminator.LoadState(terminatorElement);
						}
					}
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, null);
			}

			if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, "<< TenantViewModel.LoadState()");
		}

		/// <summary>
		/// Collects state from this tenant's originators and terminators under a tenantState root.
		/// It writes that to the temporary file, rejects the file if it is empty or its root is
		/// wrong, and only then copies it over state.xml. An interrupted or failed write therefore
		/// leaves the previous state.xml intact. Errors are logged rather than thrown.
		/// </summary>
		private void SaveState()
		{
			if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, ">> TenantViewModel.SaveState()");

			try
			{
				var xDoc = new XDocument(new XElement("tenantState"));

				if (MainViewModel.Instance.Originators != null)
				{
					foreach (var originator in MainViewModel.Instance.Originators.GetByTenantId(TenantId))
					{
						xDoc.Root.Add(originator.SaveState());
					}
				}

				if (MainViewModel.Instance.Terminators != null)
				{
					foreach (var terminator in MainViewModel.Instance.Terminators.GetByTenantId(TenantId))
					{
						xDoc.Root.Add(terminator.SaveState());
					}
				}

				if (!Directory.Exists(TenantDirectoryPath))
				{
					Directory.CreateDirectory(TenantDirectoryPath);
				}

				// Deleting the old temporary file first keeps a stale copy from being verified if
				// the new write fails early.
				if (File.Exists(StateTmpFileName))
				{
					File.Delete(StateTmpFileName);
				}

				// Writes UTF-16 with tab indentation. The verification below reloads the file with
				// XDocument.Load, which detects that encoding.
				using (var xmlTextWriter = new XmlTextWriter(StateTmpFileName, Encoding.Unicode))
				{
					xmlTextWriter.Formatting = Formatting.Indented;
					xmlTextWriter.Indentation = 1;
					xmlTextWriter.IndentChar = '\t';
					xDoc.Save(xmlTextWriter);
					xmlTextWriter.Close();
				}

				// Check validity: both file size and XML validity

				FileInfo fileInfo = new FileInfo(StateTmpFileName);
				if (fileInfo.Length == 0)
				{
					throw new Exception("Could not save tenant state to file. Please check if there is enough disk space");
				}

				try
				{
					var xDoc2 = XDocument.Load(StateTmpFileName);
					if (xDoc2.Root.Name.ToString() != "tenantState")
					{
						throw new Exception("settings file does not contain valid root XML element 'config'");
					}
				}
				catch (Exception exc)
				{
					throw new Exception("Could not save settings to file. Temporary file verification failed: " + exc.Message + ". Please check if there is enough disk space", exc);
				}

				// if valid then copy over the old file
				File.Copy(StateTmpFileName, StateFileName, true);
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, null);
			}

			if (Logs.LogLevel_flag_debug) Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, "<< TenantViewModel.SaveState()");
		}

		/// <summary>
		/// A new command is created on each read. The table row's delete button binds to it by the
		/// name Remove.
		/// </summary>
		public ICommand Remove =>
			new DelegateCommand(() =>
				{
					// An empty id must be refused, because TenantDirectoryPath would then equal
					// BaseDirectory itself and RemoveInternal would delete it recursively.
					if (String.IsNullOrEmpty(TenantId))
					{
						throw new Exception();
					}

					WebThreadContext.AssertWriteAccessForWebAPI();

					RemoveInternal(false);
				}
			);

		private string TenantDirectoryPath => Path.Combine(StaticObjects.BaseDirectory, TenantId);

		/// <summary>
		/// With leaveTenantRecord true, only the tenant folder is deleted and the record stays in
		/// the collection. OnTimer10M uses this for tenants more than 62 days past expiry. With
		/// false, the record is removed and OnTenantEdited receives true before the folder goes.
		/// </summary>
		private void RemoveInternal(bool leaveTenantRecord)
		{
			if (!leaveTenantRecord)
			{
				_tenants.RemoveTenant(TenantId);
				_tenants.OnTenantEdited(this, true);
			}

			if (Directory.Exists(TenantDirectoryPath))
			{
				// Recursive delete removes state.xml, logos and everything else stored for the
				// tenant.
				Directory.Delete(TenantDirectoryPath, true);
			}
		}

		private readonly RatesStatisticsViewModel _ratesStatistics = new RatesStatisticsViewModel();

		public RatesStatisticsViewModel RatesStatistics => _ratesStatistics;

		private readonly SimRechargeCodesViewModel _simRechargeCodes;

		public SimRechargeCodesViewModel SimRechargeCodes => _simRechargeCodes;

		#region PayPal integration

		private string _paypalApiUserName;

		/// <summary>
		/// These PayPal setters notify the collection but do not assert web API write access.
		/// </summary>
		public string PaypalApiUserName
		{
			get { return _paypalApiUserName; }
			set
			{
				_paypalApiUserName = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private string _paypalApiPassword;

		public string PaypalApiPassword
		{
			get { return _paypalApiPassword; }
			set
			{
				_paypalApiPassword = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private string _paypalApiSignature;

		public string PaypalApiSignature
		{
			get { return _paypalApiSignature; }
			set
			{
				_paypalApiSignature = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private bool _paypalSandboxOrLive;

		public bool PaypalSandboxOrLive
		{
			get { return _paypalSandboxOrLive; }
			set
			{
				_paypalSandboxOrLive = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private bool _paypalApiEnableForOriginators;

		public bool PaypalApiEnableForOriginators
		{
			get { return _paypalApiEnableForOriginators; }
			set
			{
				_paypalApiEnableForOriginators = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		private bool _paypalApiEnableCreditCardPaymentsForOriginators;

		public bool PaypalApiEnableCreditCardPaymentsForOriginators
		{
			get { return _paypalApiEnableCreditCardPaymentsForOriginators; }
			set
			{
				_paypalApiEnableCreditCardPaymentsForOriginators = value;

				if (_tenants != null)
				{
					_tenants.OnTenantEdited(this, false);
				}
			}
		}

		#endregion

		/// <summary>
		/// Returns the tenant's own choice when one is stored and the caller's default otherwise,
		/// so columns the tenant never touched follow the global setting.
		/// </summary>
		public bool IsCdrColumnVisible(string userFriendlyName, bool defaultValue)
		{
			lock (_cdrColumnVisibilities)
			{
				if (_cdrColumnVisibilities.TryGetValue(userFriendlyName, out bool value))
				{
					return value;
				}
				else
				{
					return defaultValue;
				}
			}
		}

		/// <summary>
		/// Adds or overwrites the entry under the lock, then notifies the collection outside the
		/// lock so the notification cannot run while the dictionary is held.
		/// </summary>
		public void SetCdrColumnVisible(string userFriendlyName, bool value)
		{
			WebThreadContext.AssertWriteAccessForWebAPI();

			lock (_cdrColumnVisibilities)
			{
				if (_cdrColumnVisibilities.ContainsKey(userFriendlyName))
				{
					_cdrColumnVisibilities[userFriendlyName] = value;
				}
				else
				{
					_cdrColumnVisibilities.Add(userFriendlyName, value);
				}
			}
			_tenants.OnTenantEdited(this, false);
		}

		/// <summary>
		/// The CDR columns with the tenant's visibility of each (/CDRColumns.html); the default is the column's own.
		/// </summary>
		public List<CdrColumnForWebUI> CdrColumnsForWebUI
		{
			get
			{
				// Locks the shared column list while copying it into new wrappers. The returned
				// list is a snapshot, but each wrapper reads and writes visibility live through
				// this tenant.
				lock (MainViewModel.Instance.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns)
					return MainViewModel.Instance.CdrDataGridColumnVisibilityManager.BooleanExpressionSymbolColumns.Select(x => new CdrColumnForWebUI(this, x)).ToList();
			}
		}

		/// <summary>
		/// A table row for one CDR column that reads and writes this tenant's visibility setting
		/// for it, with the column's global IsVisible as the default.
		/// </summary>
		public class CdrColumnForWebUI : IDataElementForHtmlTable
		{
			readonly TenantViewModel _tenant;
			readonly CdrDataGridColumnVisibilityManager.ColumnViewModel _column;

			public CdrColumnForWebUI(TenantViewModel tenant, CdrDataGridColumnVisibilityManager.ColumnViewModel column)
			{
				_tenant = tenant;
				_column = column;
			}

			public bool Visible
			{
				get { return _tenant.IsCdrColumnVisible(_column.UserFriendlyName, _column.IsVisible); }
				set { _tenant.SetCdrColumnVisible(_column.UserFriendlyName, value); }
			}

			/// <summary>
			/// The column's display name acts as both the row id and the dictionary key for its
			/// visibility setting.
			/// </summary>
			public string Id => _column.UserFriendlyName;
			string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Column</th><th>Visible</th></tr>";
			/// <summary>
			/// The id is HTML-encoded because it is embedded as text, while the checkbox binds to
			/// Visible by name.
			/// </summary>
			string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td><s3CheckBox value='Visible' /></td></tr>", System.Web.HttpUtility.HtmlEncode(Id));
		}
	}
}
