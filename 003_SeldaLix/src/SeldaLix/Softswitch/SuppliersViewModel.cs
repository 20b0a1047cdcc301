/*
 * Holds the suppliers of every tenant in one list, shows the web UI only the current tenant's
 * suppliers, and persists the list as a "suppliers" element of the shared settings document. It
 * registers itself as a settings module when constructed. Load appends the parsed suppliers and
 * Save replaces the old element, and adding, editing or removing a supplier calls OnSupplierEdited
 * to trigger a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaLix.SIP.MvvmLevel;
using System.Windows.Input;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace SeldaLix.Softswitch
{
	public class SuppliersViewModel : ISettingsModule
	{
		public SuppliersViewModel()
		{
			StaticObjects.RegisterSettingsModule(this);
		}

		void ISettingsModule.Load(XDocument settings)
		{
			XElement ts = settings.Root.Element("suppliers");
			if (ts != null)
			{
				foreach (var te in ts.Elements("supplier"))
				{
					SupplierViewModel t = SupplierViewModel.FromXml(this, te);
					_suppliersForAllTenants.Add(t);
				}
			}
		}

		/// <summary>
		/// invokedOnTimer is not checked here, so timer-driven saves also rewrite this element. The
		/// old element is removed together with the whitespace after it, and the new one is
		/// appended at the end of the root.
		/// </summary>
		void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
		{
			XElement tse = new XElement("suppliers");

			foreach (SupplierViewModel t in _suppliersForAllTenants)
			{
				tse.Add(t.ToXml());
			}

			XElement oldTse = settings.Root.Element("suppliers");
			if (oldTse != null)
			{
				XmlHelper.RemoveWithNextWhitespace(oldTse);
			}

			settings.Root.Add(tse);
		}


		public List<SupplierViewModel> SuppliersForAllTenants
		{
			get { return _suppliersForAllTenants; }
		}

		public IEnumerable<SupplierViewModel> Suppliers
		{
			get
			{
				var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

				return _suppliersForAllTenants.Where(x => x.TenantId == tenantId).OrderBy(x => x.SupplierId);
			}
		}

		public IEnumerable<string> SupplierIds
		{
			get
			{
				// Union appends an empty string and removes duplicate ids. The empty entry comes
				// last unless a supplier already has an empty id.
				return Suppliers.Select(x => x.SupplierId).Union(new[] { "" });
			}
		}

		readonly List<SupplierViewModel> _suppliersForAllTenants = new List<SupplierViewModel>();

		public void OnTimer10M()
		{
			foreach (var t in _suppliersForAllTenants)
			{
				t.OnTimer10M();
			}
		}

		public bool UpdateFromOssBss(XElement root)
		{
			// The list stays locked while OssBssUpdate.Apply handles the "suppliers" section. The
			// lambda it receives clears the whole list, across all tenants.
			lock (_suppliersForAllTenants)
				return OssBssUpdate.Apply(this, root, "suppliers", () => _suppliersForAllTenants.Clear());
		}

		public void OnSupplierEdited(SupplierViewModel supplier)
		{
			WebThreadContext.AssertWriteAccessForWebAPI();

			StaticObjects.InvokeSaveSettingsModule(this);
		}

		bool SupplierExists(string id)
		{
			// Uniqueness is checked only within the current tenant, so two tenants can use the
			// same supplier id.
			var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

			return _suppliersForAllTenants.Any(x => x.TenantId == tId && x.SupplierId == id);
		}

		public SupplierViewModel NewSupplier { get { return WebThreadContext.WebUserCommonFields.NewSupplier; } }

		public ICommand AddNewSupplier
		{
			get
			{
				return new DelegateCommand(() =>
				{
					WebThreadContext.AssertWriteAccessForWebAPI();

					string id = NewSupplier.SupplierId;

					WebThreadContext.AssertValidId(id);

					if (SupplierExists(id))
					{
						throw new ArgumentException("supplier ID must be unique");
					}

					// A new supplier gets random 8-character web UI credentials from
					// WebThreadContext.RandomString instead of values typed into the form.
					var x = new SupplierViewModel(this)
					           {
					           	SupplierId = id,
					           	TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
					           	_webUiUserId = WebThreadContext.RandomString(8),
								_webUiPassword = WebThreadContext.RandomString(8),
					            _companyName = NewSupplier.CompanyName,
					           };
					_suppliersForAllTenants.Add(x);

					OnSupplierEdited(x);
                    
					// Clears this user's add form once the save has been triggered.
					NewSupplier.SupplierId = "";
					NewSupplier._companyName = "";
				});
			}
		}
	}
}
