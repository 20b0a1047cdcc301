/*
 * Holds one entry of a routing group, which points either at a fixed terminator or at a supplier
 * whose terminators are chosen per call, together with a channel limit, weight, priority and
 * enabled flag. Each editable property and command first asserts web API write access, changes the
 * value or the owning group's Items list, and then calls the group's OnEdited. Items are loaded
 * from XML through the XElement constructor and shown as rows of an HTML table, where the row
 * markup binds to these properties and commands by name.
 */
using System;
using System.Web;
using System.Xml.Linq;
using System.Linq;
using System.Windows.Input;
using SeldaLix.WebServer;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
	public class RoutingGroupItemViewModel : IDataElementForHtmlTable
	{
		public string TerminatorId { get; set; }

		public string SupplierId { get; set; }

		public override string ToString()
		{
			// TerminatorId and SupplierId are joined with no separator; for tenant "t1", group "g"
			// and terminator "T5" with no supplier this gives "rgItem_t1_g_T5".
			return $"rgItem_{_rg.TenantId}_{_rg.RoutingGroupId}_{TerminatorId}{SupplierId}";
		}

		public string TerminatorIdForRoutingInRealtime
		{
			get
			{
				// An explicit terminator always takes precedence over the supplier.
				if (!string.IsNullOrEmpty(TerminatorId))
					return TerminatorId;

				if (!string.IsNullOrEmpty(SupplierId))
				{
					// Ranks this tenant's terminators of the supplier by weight divided by their
					// current SIP call count, with the count floored at 0.1 so that idle
					// terminators do not divide by zero. For example, weight 100 with 4 calls
					// scores 25, while an idle terminator with weight 60 scores 600 and wins. Ties
					// go to the higher raw weight, then to a random number.
					var items =
						MainViewModel.Instance.Terminators.TerminatorsForAllTenants
						.Where(x => x.SupplierId == SupplierId && x.TenantId == _rg.TenantId)
						.ToList()
						.Select(
							x => new
							{
								x,
								nChannels = Math.Max((double)MainViewModel.Instance.CallxmlEngine.SSK.SipCalls.Values.Count(c => c.Terminator == x), 0.1)
							})
						.Select(a => new { a, w_nchannels = a.x.WeightInSupplierRouting / a.nChannels })
						.Select(a => new { a, rnd = CallXml.CallXmlSession.Random.Next() })
						.OrderByDescending(a => a.a.w_nchannels)
						.ThenByDescending(a => a.a.a.x.WeightInSupplierRouting)
						.ThenBy(a => a.rnd)
						.Select(a => new { terminator = a.a.a.x, w_nchannels = a.a.w_nchannels, w = a.a.a.x.WeightInSupplierRouting })
						.ToList();

					if (Logs.LogLevel_flag_debug)
						Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "@TerminatorIdForRoutingInRealtime.get(): items={0}.   returning first item for routing", string.Join("; ", items.Select(x => $"{x.terminator.TerminatorId}:{x.w_nchannels},{x.w}")));

					// Throws if the supplier has no terminators in this tenant.
					if (items.Count == 0)
						throw new Exception("no items in list @TerminatorIdForRoutingInRealtime.get()");

					return items[0].terminator.TerminatorId;
				}

				throw new Exception("both supplier ID and terminator ID are not set in routing group item");
			}
		}

		public string PricelistId { get; set; }

		int? _maxChannelsCount = null;
		public bool _enabled = false;
		public int _weight;
		public int _priority;
		readonly RoutingGroupViewModel _rg;

		public int? MaxChannelsCount
		{
			get { return _maxChannelsCount; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				if(value.HasValue)
				{

					// Clamps to 1..10000, so 0 becomes 1 and 20000 becomes 10000; null is stored
					// unchanged.
					if (value < 1)
						value = 1;
					else if (value > 10000)
						value = 10000;
				}

				_maxChannelsCount = value;
				_rg.OnEdited();
			}
		}

		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_enabled = value;
				_rg.OnEdited();
			}
		}

		public int Weight
		{
			get { return _weight; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				// Clamps to 0..10000, and negative values become 0.
				if (value < 0)
					value = 0;
				else if (value > 10000)
					value = 10000;

				_weight = value;
				_rg.OnEdited();
			}
		}

		public int Priority
		{
			get { return _priority; }
			set
			{
				// Unlike Weight and MaxChannelsCount, priority is stored without clamping.
				WebThreadContext.AssertWriteAccessForWebAPI();
				_priority = value;
				_rg.OnEdited();
			}
		}

		/// <summary>
		/// Gives a 1-based position, or 0 when the item is no longer in the list.
		/// </summary>
		public int OrderInRoutingGroup => _rg.Items.IndexOf(this) + 1;

		public ICommand MoveUp => new DelegateCommand(() =>
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				var index = _rg.Items.IndexOf(this);
				// The first item stays in place. Otherwise the item is removed and reinserted one
				// slot earlier.
				if (index > 0)
				{
					index--;
					_rg.Items.Remove(this);
					_rg.Items.Insert(index, this);
					_rg.OnEdited();
				}
			});

		public ICommand MoveDown => new DelegateCommand(() =>
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				var index = _rg.Items.IndexOf(this);
				// The last item stays in place. For [A,B,C], moving A gives index 1, removing
				// gives [B,C], and inserting gives [B,A,C].
				if (index < _rg.Items.Count - 1)
				{
					index++;
					_rg.Items.Remove(this);
					_rg.Items.Insert(index, this);
					_rg.OnEdited();
				}
			});

		public RoutingGroupViewModel RoutingGroup
		{
			get { return _rg; }
		}

		public RoutingGroupItemViewModel(RoutingGroupViewModel rg)
		{
			_rg = rg;
		}

		/// <summary>
		/// Writes the fields directly, so the values skip the setters' clamping, the access check
		/// and OnEdited. A missing weight defaults to 100 and a missing priority to 1.
		/// </summary>
		public RoutingGroupItemViewModel(RoutingGroupViewModel rg, XElement itemE) : this(rg)
		{
			TerminatorId = (string)itemE.Attribute("terminatorId");
			SupplierId = (string)itemE.Attribute("supplierId");
			PricelistId = (string)itemE.Attribute("pricelistId");
			_maxChannelsCount = XmlHelper.ToInt32Nullable(itemE.Attribute("maxChannelsCount"));
			_weight = XmlHelper.ToInt32Nullable(itemE.Attribute("weight")) ?? 100;
			_priority = XmlHelper.ToInt32Nullable(itemE.Attribute("priority")) ?? 1;
			_enabled = XmlHelper.ToBooleanDefaultTrue(itemE.Attribute("enabled"));
		}

		/// <summary>
		/// Leaves _rg null, so the setters, the commands and ToString need one of the other
		/// constructors.
		/// </summary>
		public RoutingGroupItemViewModel()
		{ }

		string IDataElementForHtmlTable.HtmlTableHeader
		{
			get { return ClientSideBindingProcedures.RenderHtmlPlaceholders("<tr><th>Enabled<s3SstLink id='gui_routinggroupitem_enabled' showTooltip='true'/></th><th>Order<s3SstLink id='gui_routinggroupitem_order' showTooltip='true'/></th><th>Terminator<s3SstLink id='gui_routinggroupitem_terminator' showTooltip='true'/></th><th>Destination set<s3SstLink id='gui_routinggroupitem_destset' showTooltip='true'/></th><th>Max channels<s3SstLink id='gui_routinggroupitem_maxchannels' showTooltip='true'/></th><th>Weight<s3SstLink id='gui_routinggroupitem_weight' showTooltip='true'/></th><th>Priority</th><th></th></tr>", null, true); }
		}

		string IDataElementForHtmlTable.HtmlTableRow
		{
			get
			{
				string dlink;

				// The "[No billing]" value is shown as plain text rather than as a destination-set
				// link.
				if (PricelistId == "[No billing]")
					dlink = PricelistId;
				else
					dlink = $"<a href='/DestinationSetDetails.html?id={HttpUtility.UrlEncode(PricelistId)}'>{HttpUtility.HtmlEncode(PricelistId)}</a>";

				// The s3 placeholders name this class's properties and commands; renaming a member
				// here breaks the binding.
				return $"<tr><td><s3CheckBox value='Enabled' /></td><td><s3Text value='OrderInRoutingGroup' /> <s3Button text='up' command='MoveUp' refreshTable='true' /> <s3Button text='down' command='MoveDown' refreshTable='true' /></td><td><a href='/TerminatorDetails.html?terminatorId={HttpUtility.UrlEncode(TerminatorId)}'>{HttpUtility.HtmlEncode(TerminatorId)}</a></td><td>{dlink}</td><td><s3EditText value='MaxChannelsCount' width='100px'/></td><td><s3EditText value='Weight' width='70px'/></td><td><s3EditText value='Priority' width='70px'/></td><td><s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the item?' /></td></tr>";
			}
		}

		string IDataElementForHtmlTable.Id
		{
			// Rows are keyed by TerminatorId only; SupplierId plays no part.
			get { return TerminatorId; }
		}

		public ICommand Remove => new DelegateCommand(() =>
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_rg.Items.Remove(this);
				_rg.OnEdited();
			});
	}
}
