/*
 * Keeps every tenant's employee records in one list, shows each web user only the entries whose
 * TenantId matches the current request's tenant, and persists the list as an "employees" element
 * in the shared settings document. The class registers itself as a settings module when
 * constructed, so Load fills the list from XML and Save rewrites it. Adding an employee validates
 * the form, appends the new record, then triggers a save through OnEmployeeEdited. The 10-minute
 * timer hook is passed on to each employee.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaLix.SIP.MvvmLevel;
using System.Windows.Input;
using System.Xml.Linq;
using System.Web;

namespace SeldaLix.Softswitch
{
	public class EmployeesViewModel : ISettingsModule
	{
		public List<EmployeeViewModel> EmployeesForAllTenants
		{
			get { return _employees; }
		}

		public IEnumerable<EmployeeViewModel> Employees
		{
			get
			{
				// Admin requests get an empty tenant id, so admins see only employees whose
				// TenantId is empty, ordered by WebUserId.
				var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

				return _employees.Where(x => x.TenantId == tId).OrderBy(x => x.WebUserId);
			}
		}

		readonly List<EmployeeViewModel> _employees = new List<EmployeeViewModel>();

		public EmployeesViewModel()
		{
			StaticObjects.RegisterSettingsModule(this);
		}
        
		public void OnTimer_10min()
		{
			foreach (var e in _employees)
			{
				e.OnTimer_10min();
			}
		}

		public ICommand AddNewEmployee
		{
			get
			{
				// The checks run before anything changes: a missing password, the name "admin", a
				// web UI login rejected by AssertUniqueWebUiAuthUser, or an id rejected by
				// AssertValidId each throw and leave the list untouched.
				return new DelegateCommand(() =>
				{
					string webUserId = NewEmployee.WebUserId;
                    
					if (string.IsNullOrEmpty(NewEmployee.WebPassword))
					{
						throw new ArgumentException("password is required");
					}
                    
					if (webUserId == "admin")
					{
						throw new ArgumentException("admin user name is not allowed");
					}

					MainViewModel.Instance.AssertUniqueWebUiAuthUser(webUserId);
					WebThreadContext.AssertValidId(webUserId);
                    
					EmployeeViewModel x = new EmployeeViewModel(true)
					{
						TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
						WebUserId = NewEmployee.WebUserId,
						_webPassword = NewEmployee.WebPassword
					};
					WebThreadContext.AssertWriteAccessForWebAPI();
					_employees.Add(x);

					OnEmployeeEdited(x);

					// NewEmployee comes from the per-user common fields, so clearing it resets
					// this user's add form for the next entry.
					NewEmployee.WebUserId = "";
					NewEmployee.WebPasswordForNewItem = "";

					WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/EmployeeDetails.html?id=" + HttpUtility.UrlEncode(webUserId));
				});
			}
		}

		public EmployeeViewModel NewEmployee { get { return WebThreadContext.WebUserCommonFields.NewEmployee; } }
        
		void ISettingsModule.Load(System.Xml.Linq.XDocument settings)
		{
			XElement es = settings.Root.Element("employees");
			if (es != null)
			{
				foreach (var ee in es.Elements("employee"))
				{
					EmployeeViewModel e = EmployeeViewModel.FromXml(ee);
					_employees.Add(e);
				}
			}
		}

		void ISettingsModule.Save(System.Xml.Linq.XDocument settings, bool invokedOnTimer)
		{
			// Timer-driven saves return at once, so the employees element is rewritten only when
			// the save is not invoked on the timer.
			if (invokedOnTimer)
			{
				return;
			}

			XElement tse = new XElement("employees");

			foreach (EmployeeViewModel e in _employees)
			{
				tse.Add(e.ToXml());
			}

			XElement oldTse = settings.Root.Element("employees");
			if (oldTse != null)
			{
				XmlHelper.RemoveWithNextWhitespace(oldTse);
			}

			settings.Root.Add(tse);
		}


		public void OnEmployeeEdited(EmployeeViewModel te)
		{
			WebThreadContext.AssertWriteAccessForWebAPI();

			StaticObjects.InvokeSaveSettingsModule(this);
		}
	}
}
