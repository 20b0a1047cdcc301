/*
 * Holds the in-memory list of dialer campaigns for every tenant, shows the current tenant's share
 * of it to the web UI, and persists the whole list through the settings-module Load and Save pair.
 * Web commands add campaigns or reset statistics, and OnDialerCampaignEdited then asks the static
 * settings registry to save. A one-second tick runs each campaign while the list lock is held. A
 * low-priority processor raises a one-minute tick that works on a copied snapshot instead. The
 * list also serves as the lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
	public class DialerCampaignsViewModel : ISettingsModule, IDisposable
	{
		private Processor _dcWdtThread;

		public List<DialerCampaignViewModel> DialerCampaignsForAllTenants
		{
			get { return _dialerCampaigns; }
		}

		/// <summary>
		/// The admin's tenant id is the empty string, so the admin sees only campaigns whose
		/// TenantId is empty. The query is lazy, so callers lock the list and materialize the
		/// result before releasing the lock.
		/// </summary>
		private IEnumerable<DialerCampaignViewModel> DialerCampaignsCommon
		{
			get
			{
				var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
				return _dialerCampaigns.Where(x => x.TenantId == tId);
			}
		}

		public IEnumerable<DialerCampaignViewModel> DialerCampaigns
		{
			get
			{
				// This static flag is shared by all campaign instances, so whichever of the two
				// getters ran last decides the display mode.
				DialerCampaignViewModel.DisplayModeIsStatus = false;
				lock (_dialerCampaigns)
					return DialerCampaignsCommon.OrderBy(x => x.DialerCampaignId).ToList();
			}
		}
		public IEnumerable<DialerCampaignViewModel> DialerCampaignsForStatus
		{
			get
			{
				DialerCampaignViewModel.DisplayModeIsStatus = true;
				// Campaigns with the most channels come first, then those with the most recent
				// calls, and ties fall back to ascending id.
				lock (_dialerCampaigns)
					return DialerCampaignsCommon.OrderByDescending(x => x.CurrentChannelsForWebUI).ThenByDescending(x => x.CdrStatisticsForStatus.TotalRecentCallsCount).ThenBy(x => x.DialerCampaignId).ToList();
			}
		}

		public ICommand ResetCdrStatisticsForStatus
		{
			get { return new DelegateCommand(() => { foreach (var dc in DialerCampaignsForStatus) dc.ResetCdrStatisticsForStatus.Execute(null); }); }
		}

		public IEnumerable<string> DialerCampaignIds
		{
			// Union adds the empty string once and drops duplicates, so ids "b" and "a" give "a",
			// "b", "".
			get { return DialerCampaigns.Select(x => x.DialerCampaignId).Union(new[]{ "" }); }
		}

		private bool DialerCampaignExists(string id)
		{
			var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
			lock (_dialerCampaigns)
				return _dialerCampaigns.Any(x => x.TenantId == tId && x.DialerCampaignId == id);
		}

		public DialerCampaignViewModel NewDialerCampaign { get { return WebThreadContext.WebUserCommonFields.NewDialerCampaign; } }

		private readonly List<DialerCampaignViewModel> _dialerCampaigns = new List<DialerCampaignViewModel>();

		public DialerCampaignsViewModel()
		{
			StaticObjects.RegisterSettingsModule(this);
			_dcWdtThread = new Processor("dialer campaigns WDT thread", 1, ThreadPriority.Lowest);
			// The one-minute event of this processor runs the snapshot handler below.
			_dcWdtThread.TimerOn1m += _dcWdtThread_TimerOn1m;
		}

		public ICommand AddNewDialerCampaign
		{
			get
			{
				return new DelegateCommand(() =>
				{
					var id = NewDialerCampaign.DialerCampaignId;
					// The id, the terminator and uniqueness within the current tenant are checked
					// in that order, and any failure throws before anything is added.
					WebThreadContext.AssertValidId(id);
					if (string.IsNullOrEmpty(NewDialerCampaign.TerminatorId)) throw new ArgumentException("Please select terminator");
					if (DialerCampaignExists(id)) throw new ArgumentException("Dialer campaign ID must be unique");
					// The testId attribute is set on the template before its script is copied
					// below, so the copy carries it.
					NewDialerCampaign.GetCallElement(true).SetAttributeValue("testId", id);
					// Re-parsing the script's string form gives the new campaign its own XElement
					// tree, separate from the template. New campaigns start disabled.
					var dc = new DialerCampaignViewModel
					{
						TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
						_dialerCampaignId = id,
						_callxmlScript = XElement.Parse(NewDialerCampaign.CallxmlScript.ToString()),
						_maxCallsPerSecond = NewDialerCampaign.MaxCallsPerSecond,
                        _maxChannelsCount = NewDialerCampaign.MaxChannelsCount,
						_enabled = false,
					};
					WebThreadContext.AssertWriteAccessForWebAPI();
                    lock (_dialerCampaigns)
						_dialerCampaigns.Add(dc);
					OnDialerCampaignEdited(dc);
					// The template is reset only after a successful add, so a rejected form keeps
					// the user's input.
					NewDialerCampaign.InitializeDefaultFieldsForNewDialerCampaign();
					// The id is URL-encoded for the redirect to the details page.
					WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/DialerCampaignDetails.html?id=" + System.Web.HttpUtility.UrlEncode(id));
				});
			}
		}

		void ISettingsModule.Load(XDocument settings)
		{
			var dialerCampaignsNode = settings.Root.Element("dialerCampaigns");
			// If the settings have no dialerCampaigns node, nothing is loaded.
			if (dialerCampaignsNode != null)
				lock (_dialerCampaigns)
					foreach (var xDialerCampaign in dialerCampaignsNode.Elements("dialerCampaign"))
					{
						var dc = DialerCampaignViewModel.FromXml(xDialerCampaign);
                        _dialerCampaigns.Add(dc);
					}
		}

		void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
		{
			var dialerCampaignsNode = new XElement("dialerCampaigns");
			lock (_dialerCampaigns)
				foreach (var dc in _dialerCampaigns)
					dialerCampaignsNode.Add(dc.ToXml());
			var currentDialerCampaignsNode = settings.Root.Element("dialerCampaigns");
			// The old node and its trailing whitespace are replaced with the freshly built node.
			if (currentDialerCampaignsNode != null) XmlHelper.RemoveWithNextWhitespace(currentDialerCampaignsNode);
			settings.Root.Add(dialerCampaignsNode);
		}

		public void OnDialerCampaignEdited(DialerCampaignViewModel dc)
		{
			// Edits to the template instance return here, before the access check and the save.
			if (dc.InstanceToAddNewItems) return;
			WebThreadContext.AssertWriteAccessForWebAPI();
			StaticObjects.InvokeSaveSettingsModule(this);
		}

		public void OnTimer1S()
		{
			try
			{
				// The lock is held while every campaign runs; each campaign is caught on its own,
				// so one exception does not skip the remaining campaigns for this tick.
				lock (_dialerCampaigns)
					foreach (var dc in _dialerCampaigns)
						try
						{
							dc.OnTimer1S();
						}
						catch (Exception ex)
						{
							Logs.OnException(ex, dc);
						}
			}
			catch (Exception ex)
			{
				// Only failures outside the per-campaign calls reach this handler, and they are
				// logged without a campaign.
				Logs.OnException(ex);
			}
		}

		public void Dispose()
		{
			// Disposing the processor ends the one-minute ticks.
			_dcWdtThread.Dispose();
		}

		private void _dcWdtThread_TimerOn1m()
		{
			List<DialerCampaignViewModel> list;
			// Copy under the lock so that the lock is not held while processing campaigns
			lock (_dialerCampaigns)
				list = _dialerCampaigns.ToList();
			foreach (var dc in list)
				try
				{
					dc.DcWdtThread_TimerOn1m();
				}
				catch (Exception ex)
				{
					Logs.OnException(ex, dc);
				}
		}
	}
}
