/*
 * Holds one routing group's settings and its items, each pairing a terminator with a destination
 * set, saves them to and loads them from XML, and orders the items for a SIP call. The three
 * settings setters check web write access and then tell the owning RoutingGroupsViewModel through
 * OnRoutingGroupEdited; AddNewItem and Remove also notify it. GetItemsForRouting keeps only items
 * whose destination set has a rate for the called number, or that use "[No billing]", and then
 * orders them by the chosen policy. Weight-based policies hand off to GetWeightedItemsForRouting,
 * which reads live call counts from the call's SSK. FromXml writes backing fields directly, so
 * loading raises no edit notification.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System.Web;

namespace SeldaLix.Softswitch
{
	public class RoutingGroupViewModel: IDataElementForHtmlTable
	{
		public string RoutingGroupId {get; set;}

		public string TenantId {get; set;}

		/// <summary>
		/// FromXml replaces this list with a new one, so a reference to Items taken before a load
		/// still points at the old list.
		/// </summary>
		public List<RoutingGroupItemViewModel> _items = new List<RoutingGroupItemViewModel>();
		public List<RoutingGroupItemViewModel> Items {get{return _items;}}

		/// <summary>
		/// Holds form input with no owner; AddNewItem copies its values into a new owned item and
		/// then clears them.
		/// </summary>
		private readonly RoutingGroupItemViewModel _newItem;
		public RoutingGroupItemViewModel NewItem {get{return _newItem;}}

		private bool _allowNegativeMargin = true;
		public bool AllowNegativeMargin
		{
			get => _allowNegativeMargin;
			set
			{
                WebThreadContext.AssertWriteAccessForWebAPI();

				_allowNegativeMargin = value;
				// Notification is skipped when the group was built without an owner.
				if(_routingGroups != null)
					_routingGroups.OnRoutingGroupEdited(this);
			}
		}

		/// <summary>
		/// Any value is accepted here, but GetItemsForRouting matches it exactly against the
		/// constants below and throws on anything else, so a bad policy fails only when a call is
		/// routed.
		/// </summary>
		private string _routingPolicy = RoutingPolicy_Order;
		public string RoutingPolicy
		{
			get => _routingPolicy;
			set
			{
                WebThreadContext.AssertWriteAccessForWebAPI();

                _routingPolicy = value;
				if(_routingGroups != null)
					_routingGroups.OnRoutingGroupEdited(this);
			}
		}

		const string RoutingPolicy_Order = "routing group item order";
		const string RoutingPolicy_LCR = "least cost";
		const string RoutingPolicy_LcrAndWeight = "least cost + weight";
		const string RoutingPolicy_Weight = "weight";
		const string RoutingPolicy_RatePriorityAndLCR = "rate priority + least cost";
		const string RoutingPolicy_RgItemPriorityAndWeight = "priority + weight";

		/// <summary>
		/// Builds a new array on each read, in the order the policies are offered for selection.
		/// </summary>
		public IEnumerable<string> RoutingPolicies => new string[]
        {
			RoutingPolicy_Order,
			RoutingPolicy_LCR,
			RoutingPolicy_RatePriorityAndLCR,
			RoutingPolicy_LcrAndWeight,
			RoutingPolicy_Weight,
			RoutingPolicy_RgItemPriorityAndWeight
        };

        /// <summary>
        /// Used for a new group; a loaded group whose XML has no huntStopSipCodes attribute gets
        /// "486" instead.
        /// </summary>
        string _huntStopSipCodes = "486;480;404";
        public string HuntStopSipCodes
        {
            get
            {
                return _huntStopSipCodes;
            }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();

                _huntStopSipCodes = value;
                if (_routingGroups != null)
                    _routingGroups.OnRoutingGroupEdited(this);
            }
        }

        /// <summary>
        /// Parses the setting again on each read. Entries that are not integers are skipped without
        /// error, and duplicates collapse. For example, "486; 480;abc;486" gives {486, 480}.
        /// </summary>
        public HashSet<StatusCode> HuntStopSipCodesHS
        {
            get
            {
                var hs = new HashSet<StatusCode>();

                var codes = (_huntStopSipCodes ?? "").Split(';');
                foreach (var codeString in codes)
                {
                    if (int.TryParse(codeString, out int codeInt))
                    {
                        var code = (StatusCode)codeInt;
                        if (!hs.Contains(code))
                            hs.Add(code);
                    }
                }

                return hs;
            }
        }
        

		public RoutingGroupViewModel(RoutingGroupsViewModel routingGroups)
		{
			_routingGroups = routingGroups;
			_newItem = new RoutingGroupItemViewModel(null);
		}

		private readonly RoutingGroupsViewModel _routingGroups;

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th></th></tr>";
        /// <summary>
        /// The id is HTML-encoded for the table cell and URL-encoded for the link's query string.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => string.Format(
            "<tr>" +
            "<td>{0}</td>" +
            "<td><a href='/RoutingGroupDetails.html?routingGroupId={1}'>details...</a> " +
            "<s3Button text='delete' command='Remove' refreshTable='true' " +
            " confirmation='Do you really want to delete the routing group?' />" +
            "</td>" +
            "</tr>",
            HttpUtility.HtmlEncode(RoutingGroupId),
            HttpUtility.UrlEncode(RoutingGroupId)
        );

        string IDataElementForHtmlTable.Id => RoutingGroupId;

		public ICommand AddNewItem
		{
			get
			{
				// Checks run in this order: terminator set, terminator not already in the group
				// (exact string match), destination set present. Each failure throws
				// ArgumentException and leaves the form values in place.
				return new DelegateCommand(() =>
				{
					var terminatorId = _newItem.TerminatorId;

					if (string.IsNullOrEmpty(terminatorId))
						throw new ArgumentException("Terminator is not set");

					if (Items.Any(x => x.TerminatorId == terminatorId))
						throw new ArgumentException("Terminator must be unique in one routing group");
				
					if (string.IsNullOrEmpty(_newItem.PricelistId))
						throw new ArgumentException("Destination set is required");

					// A new item starts enabled with weight 100.
					var item = new RoutingGroupItemViewModel(this) { TerminatorId = _newItem.TerminatorId, PricelistId = _newItem.PricelistId, _weight = 100, _enabled =true};

					Items.Add(item);
					_routingGroups.OnRoutingGroupEdited(this);

					// The form is cleared only after the item has been added and the owner
					// notified.
					_newItem.TerminatorId = "";
					_newItem.PricelistId = "";
				});
			}
		}

		public XElement ToXml()
		{
			// A null hunt-stop list is saved as "486", the same fallback FromXml uses when the
			// attribute is missing.
			var e = new XElement("routingGroup",
					new XAttribute("id", RoutingGroupId),
					new XAttribute("tenantId", TenantId ?? ""),
					XmlHelper.ToXAttribute(AllowNegativeMargin, "allowNegativeMargin"),
					new XAttribute("routingPolicy", RoutingPolicy ?? ""),
                    new XAttribute("huntStopSipCodes", _huntStopSipCodes ?? "486")
                );

			foreach(var i in Items)
				e.Add(new XElement("item",
					new XAttribute("terminatorId", i.TerminatorId ?? ""),
					new XAttribute("supplierId", i.SupplierId ?? ""),
					new XAttribute("pricelistId", i.PricelistId),
					XmlHelper.ToXAttribute(i.MaxChannelsCount, "maxChannelsCount"),
					XmlHelper.ToXAttribute(i.Weight, "weight"),
					XmlHelper.ToXAttribute(i.Priority, "priority"),	
					XmlHelper.ToXAttribute(i.Enabled, "enabled")
					));

			return e;
		}

		public static RoutingGroupViewModel FromXml(RoutingGroupsViewModel routingGroups, XElement e)
		{
			var r = new RoutingGroupViewModel(routingGroups) { RoutingGroupId = (string)e.Attribute("id") };
			FromXml(r,  e);
			return r;
		}

		/// <summary>
		/// Fills an existing instance but leaves RoutingGroupId unchanged. Each item is built with
		/// this group as its owner, and the list is swapped in only after every item has loaded.
		/// </summary>
		public static void FromXml(RoutingGroupViewModel r, XElement e)
		{
			r.TenantId = (string)e.Attribute("tenantId");
			r._routingPolicy = (string)e.Attribute("routingPolicy") ?? RoutingPolicy_Order;

			r._huntStopSipCodes = (string)e.Attribute("huntStopSipCodes") ?? "486"; 
			
			r._allowNegativeMargin = XmlHelper.ToBooleanDefaultTrue(e.Attribute("allowNegativeMargin"));
		
			var x = new List<RoutingGroupItemViewModel>();
			foreach(var ei in e.Elements("item"))
				x.Add(new RoutingGroupItemViewModel(r, ei));		
			r._items = x;
		}

		public ICommand Remove
		{
			get
			{
				return new DelegateCommand(() =>
				{
                    WebThreadContext.AssertWriteAccessForWebAPI();

                    // Removal is refused, with ApplicationException naming the first originator
                    // found, while any originator refers to this group id.
                    foreach (var o in MainViewModel.Instance.Originators.Originators)
						if (o.RoutingGroupId == RoutingGroupId)
							throw new ApplicationException(string.Format("routing group '{0}' is used by originator '{1}'", RoutingGroupId, o.OriginatorId));
					
					_routingGroups.RoutingGroupsForAllTenants.Remove(this);
					_routingGroups.OnRoutingGroupEdited(this);
				});
			}
		}

		public void OnEdited()
        {
            _routingGroups.OnRoutingGroupEdited(this);
        }

		/// <summary>
		/// Scores each item as its weight divided by the number of calls in the SSK currently
		/// routed to it. A zero count becomes 0.1, so an idle item scores ten times its weight.
		/// Example: weights 100 and 50 with 4 and 0 active calls score 25 and 500, so the second
		/// item comes first. Ties fall back to raw weight and then to a random value. Throws if
		/// given no items.
		/// </summary>
		static List<RoutingGroupItemViewModel> GetWeightedItemsForRouting(IEnumerable<RoutingGroupItemViewModel> routingGroupItems2, SipCall sipCall)
		{
			var x2 = (from x in routingGroupItems2
					 let nChannels = Math.Max(sipCall.SSK.SipCalls.Values.Count(c => c.RoutingGroupItem == x), 0.1)
					 let w_nchannels = x.Weight / nChannels
					 let rnd = _rnd.Next()
					 orderby w_nchannels descending, x.Weight descending, rnd ascending
					 select new { routingGroupItem = x, w_nchannels, w = x.Weight }).ToList();

			if (Logs.LogLevel_flag_debug)
				Logs.WriteToLog(LogModule.ssk, sipCall, LogLevel.Debug, "@GetWeightedItemForRouting: items={0}",
					string.Join("; ", x2.Select(x => string.Format("{0}:{1},{2}", x.routingGroupItem.TerminatorId, x.w_nchannels, x.w))));


			if (x2.Count == 0)
				throw new Exception("no items in list @GetWeightedItemForRouting");

			var ret = x2.Select(x => x.routingGroupItem).ToList();

			return ret;
		}

		private static Random _rnd = new Random();

		/// <summary>
		/// Filtering comes before ordering, and every policy orders only the items that passed the
		/// filter. With no matching items, the weight policy throws, while the other policies
		/// return an empty list.
		/// </summary>
		public List<RoutingGroupItemViewModel> GetItemsForRouting(SipCall sipCall)
		{
			List<RoutingGroupItemViewModel> ret = null;

			List<Tuple<RoutingGroupItemViewModel, PricelistRateViewModel>> list = new List<Tuple<RoutingGroupItemViewModel, PricelistRateViewModel>>();
			foreach(var item in Items)
			{
				// Items using "[No billing]" skip the rate lookup and are always kept, with a null
				// rate.
				if (item.PricelistId != "[No billing]")
				{
					// The destination set must belong to this group's tenant. If it is not found,
					// the whole routing attempt fails instead of skipping the item.
					var pricelist = sipCall.SSK.Pricelists.PricelistsForAllTenants.FirstOrDefault(x => x.PricelistId == item.PricelistId && x.TenantId == TenantId);
					if (pricelist == null)
						throw new InvalidOperationException(string.Format("Destination set is not found by ID '{0}'", item.PricelistId));

					var rate = pricelist.GetRate(sipCall.CalledIdWithOriginatorTranslations, true);
					if (rate != null)
					{
						sipCall.WriteToRoutingBillingLog("using terminator '{0}' and destination set '{1}' of routing group '{2}': route exists for CLD = {3}", item.TerminatorId, item.PricelistId, RoutingGroupId, sipCall.CalledIdWithOriginatorTranslations);
						list.Add(Tuple.Create(item, rate));
					}
					else
					{
						sipCall.WriteToRoutingBillingLog("not using terminator '{0}' and destination set '{1}' of routing group '{2}': no route for CLD = {3}", item.TerminatorId, item.PricelistId, RoutingGroupId, sipCall.CalledIdWithOriginatorTranslations);
					}
				}
				else
				{
					sipCall.WriteToRoutingBillingLog("using terminator '{0}' and destination set '{1}' of routing group '{2}'", item.TerminatorId, item.PricelistId, RoutingGroupId);
					list.Add(Tuple.Create<RoutingGroupItemViewModel, PricelistRateViewModel>(item, null));
				}
			}

			switch (RoutingPolicy)
			{
				case RoutingPolicy_LCR:
					// A null rate sorts before any value, so "[No billing]" items come first. The
					// sort is stable, so items with equal rates keep their group order.
					ret = list.OrderBy(x => x.Item2?.RatePerMinuteNow).Select(x => x.Item1).ToList();
					break;

				case RoutingPolicy_RatePriorityAndLCR:
					// Higher rate priority comes first, and null priorities come last. Within one
					// priority, the cheapest rate goes first.
					ret = list.OrderByDescending(x => x.Item2?.Priority).ThenBy(x=>x.Item2?.RatePerMinuteNow).Select(x => x.Item1).ToList();
					break;

				case RoutingPolicy_Order:
					ret = list.Select(x => x.Item1).ToList();
					break;

				case RoutingPolicy_Weight:
					ret = GetWeightedItemsForRouting(list.Select(x => x.Item1), sipCall);
					break;

				case RoutingPolicy_LcrAndWeight:
					ret = new List<RoutingGroupItemViewModel>();
					// Items are grouped by equal rate, cheapest first, and each group is ordered
					// by weight. Example: rates 0.01, 0.01 and 0.02 give a weighted pair followed
					// by the single item.
					foreach(var g in list.OrderBy(x => x.Item2?.RatePerMinuteNow).GroupBy(x => x.Item2?.RatePerMinuteNow))
						ret.AddRange(GetWeightedItemsForRouting(g.Select(x => x.Item1), sipCall));
					break;

				case RoutingPolicy_RgItemPriorityAndWeight:
					ret = new List<RoutingGroupItemViewModel>();
					// The item's own Priority sorts ascending, so a lower value is tried first.
					// This is the reverse of the rate-priority policy. Each priority group is
					// ordered by weight.
					foreach(var g in list.OrderBy(x => x.Item1.Priority).GroupBy(x => x.Item1.Priority))
						 ret.AddRange(GetWeightedItemsForRouting(g.Select(x => x.Item1), sipCall));
					break;

				default:
					throw new Exception(string.Format("Invalid routing group '{0}' policy: '{1}'", RoutingGroupId, RoutingPolicy));
			}
			return ret;
		}
	}
}
