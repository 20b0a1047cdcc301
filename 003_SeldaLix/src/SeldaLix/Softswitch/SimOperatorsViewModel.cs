/*
 * Keeps the SIM operators of every tenant in one list, and its SimOperators property shows only
 * the current request's tenant. Operators are looked up by tenant and id and created on demand.
 * The class registers itself as a settings module in its constructor. Load appends the operators
 * read from the simOperators element, and Save rebuilds that element in full.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;

namespace SeldaLix.Softswitch
{
	public class SimOperatorsViewModel: ISettingsModule
	{
		readonly List<SimOperatorViewModel> _simOperatorsForAllTenants = new List<SimOperatorViewModel>();
		public List<SimOperatorViewModel> SimOperatorsForAllTenants { get { return _simOperatorsForAllTenants; } }

		public IEnumerable<SimOperatorViewModel> SimOperators
		{
			get
			{
				string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
				// The admin context gets an empty tenant id, so it sees only operators stored
				// under that id.
				return _simOperatorsForAllTenants.Where(x => x.TenantId == tId).OrderBy(x => x.Id);
			}
		}

		public IEnumerable<string> SimOperatorIds => SimOperators.Select(x => x.Id);

		public SimOperatorViewModel GetOrCreateSimOperator(string id, string tenantId)
		{
			var oper = _simOperatorsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.Id == id);
			// When no match is found, CreateOperatorIfDoesntExist searches again before creating.
			return oper == null ? CreateOperatorIfDoesntExist(tenantId, id) : oper;
		}

		public SimOperatorViewModel CreateOperatorIfDoesntExist(string tenantId, string operatorId)
		{
			var oper = _simOperatorsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.Id == operatorId);
			if (oper == null)
			{
				// A new operator is configured from its id, added, and persisted at once by
				// triggering a settings save.
				oper = new SimOperatorViewModel(null) { Id = operatorId, TenantId = tenantId };
				oper.AutoConfigureFromId();
				_simOperatorsForAllTenants.Add(oper);

				StaticObjects.InvokeSaveSettingsModule(this);
			}
			return oper;
		}


		public SimOperatorsViewModel()
		{
			StaticObjects.RegisterSettingsModule(this);
		}

		void ISettingsModule.Load(XDocument settings)
		{
			var root = settings.Root.Element("simOperators");
			if (root != null)
			{
				foreach (var c in root.Elements("simOperator"))
				{
					var simOperator = SimOperatorViewModel.FromXml(c);
					_simOperatorsForAllTenants.Add(simOperator);
				}
			}
		}

		void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
		{
			// Saves started by a timer write nothing; this list is saved only when a save is
			// requested explicitly.
			if (invokedOnTimer)
				return;

			var simOperatorsE = new XElement("simOperators");
			{
				foreach (var terminator in _simOperatorsForAllTenants)
					simOperatorsE.Add(terminator.ToXml());
			}

			// The previous element is removed before the new one is appended, so the document
			// keeps a single simOperators element.
			var oldSimOperatorsE = settings.Root.Element("simOperators");
			if (oldSimOperatorsE != null)
				XmlHelper.RemoveWithNextWhitespace(oldSimOperatorsE);

			settings.Root.Add(simOperatorsE);
		}

		public void OnSimOperatorEdited()
		{
			WebThreadContext.AssertWriteAccessForWebAPI();

			StaticObjects.InvokeSaveSettingsModule(this);
		}
	}
}
