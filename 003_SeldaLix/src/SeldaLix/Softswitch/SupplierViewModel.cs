/*
 * Represents one supplier as an editable row in a web UI table: its id, tenant, debt, company name
 * and web UI login, plus a lookup of the terminators that point at it. Each property setter checks
 * write access and then asks the owning SuppliersViewModel to save settings, so edits persist at
 * once; an instance built without an owner skips that save. ToXml and FromXml convert the supplier
 * to and from a "supplier" element. The Remove command deletes it from the owner's list unless a
 * terminator still references it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System.Web;
using System.Security.Cryptography;

namespace SeldaLix.Softswitch
{
	public class SupplierViewModel : IDataElementForHtmlTable
	{
		readonly SuppliersViewModel _suppliers;
		readonly WebUserCommonFields _webuserCommonFields;

		public string _webUiUserId;
		public string _webUiPassword;

		public string _companyName;

		public decimal _debt;

		/// <summary>
		/// createWebuserCommonFields decides whether this instance gets its own
		/// WebUserCommonFields; when it is false, the WebUserCommonFields property returns null.
		/// </summary>
		public SupplierViewModel(SuppliersViewModel suppliers, bool createWebuserCommonFields = true)
		{
			_suppliers = suppliers;

			if (createWebuserCommonFields)
			{
				_webuserCommonFields = new WebUserCommonFields();
			}
		}

		/// <summary>
		/// This constructor leaves _suppliers null, so the setters on such an instance never
		/// trigger a save.
		/// </summary>
		public SupplierViewModel()
		{
		}

		public string TerminatorIdsStringForCdrFilter
		{
			get
			{
				// Joins the ids with "|": terminators t1 and t2 give "t1|t2" or "t2|t1", and no
				// terminators give an empty string.
				return string.Join("|", TerminatorIds);
			}
		}

		public HashSet<string> TerminatorIds
		{
			get
			{
				// A new set is built on each read from all tenants' terminators, matching both
				// TenantId and SupplierId; duplicate terminator ids collapse into one entry.
				return new HashSet<string>(MainViewModel.Instance.Terminators.TerminatorsForAllTenants.Where(x => x.TenantId == TenantId && x.SupplierId == SupplierId).Select(x => x.TerminatorId));
			}
		}

		int _maxDisplayedCurrentCallsForWebUI = 30;
		public int MaxDisplayedCurrentCallsForWebUI
		{
			get { return _maxDisplayedCurrentCallsForWebUI; }
			set { _maxDisplayedCurrentCallsForWebUI = value; }
		}

		readonly CdrStatisticsViewModel _cdrStatistics = new CdrStatisticsViewModel();

		public CdrStatisticsViewModel CdrStatistics { get { return _cdrStatistics; } }

		public WebUserCommonFields WebUserCommonFields { get { return _webuserCommonFields; } }

		public void OnTimer10M()
		{
			_cdrStatistics.OnTimer_10min();
		}

		public string SupplierId { get; set; }
		public string TenantId { get; set; }

		public TenantViewModel Tenant
		{
			get { return MainViewModel.Instance.Tenants.GetTenantById(TenantId, false); }
		}

		public override string ToString()
		{
			if (!String.IsNullOrEmpty(TenantId))
				return TenantId + "_" + SupplierId;
			return SupplierId;
		}

		public string WebUiUserId
		{
			get { return _webUiUserId; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				// Setting the current value returns early, which skips both the uniqueness check
				// and the save.
				if (_webUiUserId == value)
					return;

				MainViewModel.Instance.AssertUniqueWebUiAuthUser(value);

				_webUiUserId = value;

				if (_suppliers != null)
					_suppliers.OnSupplierEdited(this);
			}
		}

		public string WebUiPassword
		{
			get { return _webUiPassword; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				_webUiPassword = value;

				if (_suppliers != null)
					_suppliers.OnSupplierEdited(this);
			}
		}

		public string CompanyName
		{
			get
			{
				return _companyName;
			}

			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				_companyName = value;

				if (_suppliers != null)
					_suppliers.OnSupplierEdited(this);
			}
		}

		public decimal DebtForWebUI
		{
			get
			{
				return _debt;
			}

			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				_debt = value;

				if (_suppliers != null)
					_suppliers.OnSupplierEdited(this);
			}
		}

		string IDataElementForHtmlTable.HtmlTableHeader
		{
			get
			{
				return ClientSideBindingProcedures.RenderHtmlPlaceholders(@"<tr><th>Id</th><th>Debt (" + WebThreadContext.BaseCurrency + ")" + @"<s3SstLink id='gui_suppliers_debt' showTooltip='true'/></th><th>Company name</th><th>Web UI username" +

@"<s3SstLink id='gui_suppliers_web_user' showTooltip='true'/></th><th>Web UI password" +

@"<s3SstLink id='gui_suppliers_web_password' showTooltip='true'/></th><th></th></tr>", null, true);
			}
		}

		string IDataElementForHtmlTable.HtmlTableRow
		{
			get
			{
				// The s3EditText and s3Button placeholders name this class's properties and the
				// Remove command by text. Only the supplier id is filled in here, HTML-encoded.
				return string.Format(@"<tr><td>{0}</td><td><s3EditText value='DebtForWebUI' width='65px' /></td><td><s3EditText value='CompanyName' width='200px' /></td><td><s3EditText value='WebUiUserId' width='120px' /></td><td><s3EditText value='WebUiPassword' width='120px' /></td><td><s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the supplier?' /></td></tr>", HttpUtility.HtmlEncode(SupplierId), HttpUtility.UrlEncode(SupplierId));
			}
		}

		string IDataElementForHtmlTable.Id
		{
			get
			{
				return SupplierId;
			}
		}

		public XElement ToXml()
		{
			// The password is written through StaticObjects.EncryptDemoEventMessage, and FromXml
			// reads it back with DecryptDemoEventMessage.
			XElement r = new XElement("supplier",
									  new XAttribute("id", SupplierId),
									  new XAttribute("tenantId", TenantId),
									  XmlHelper.ToXAttribute(_debt, "debt"),

									  new XAttribute("webUiPassword", StaticObjects.EncryptDemoEventMessage(_webUiPassword) ?? ""),
									  new XAttribute("webUiUserId", _webUiUserId ?? ""),
									  new XAttribute("companyName", _companyName ?? "")
									  );

			return r;
		}

		public static SupplierViewModel FromXml(SuppliersViewModel suppliers, XElement e)
		{
			SupplierViewModel r = new SupplierViewModel(suppliers)
			{
				SupplierId = (string)e.Attribute("id"),
			};

			FromXml(r, e);

			return r;
		}

		/// <summary>
		/// Fills an existing instance, turning a missing tenantId, webUiUserId or companyName into
		/// an empty string. Fields are set directly rather than through the setters, so loading
		/// neither checks write access nor triggers a save.
		/// </summary>
		public static void FromXml(SupplierViewModel r, XElement e)
		{
			r.TenantId = (string)e.Attribute("tenantId") ?? "";
			r._debt = XmlHelper.ToDecimal(e.Attribute("debt"));

			r._webUiPassword = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("webUiPassword"));
			r._webUiUserId = (string)e.Attribute("webUiUserId") ?? "";

			r._companyName = (string)e.Attribute("companyName") ?? "";
		}

		public ICommand Remove
		{
			get
			{
				return new DelegateCommand(() =>
				{
					WebThreadContext.AssertWriteAccessForWebAPI();

					// Deletion is refused with an exception naming the first terminator found
					// whose SupplierId equals this id, and the list is left unchanged.
					foreach (var t in MainViewModel.Instance.Terminators.Terminators)
					{
						if (t.SupplierId == SupplierId)
						{
							throw new ApplicationException(string.Format("supplier '{0}' is used by terminator '{1}'", SupplierId, t.TerminatorId));
						}
					}

					// The removal is followed by a save, so the supplier also disappears from the
					// settings document.
					_suppliers.SuppliersForAllTenants.Remove(this);
					_suppliers.OnSupplierEdited(this);
				});
			}
		}
	}
}
