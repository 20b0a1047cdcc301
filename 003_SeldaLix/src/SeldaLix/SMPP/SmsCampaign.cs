using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using SeldaLix.WebServer;

namespace SeldaLix.SMPP
{
	/// <summary>
	/// An outgoing SMS campaign: MainViewModel runs its CallXML script MaxMps times per second
	/// while it is enabled and its MC has a bound connection. The MC, source, destination, text and
	/// number lists live in the script's &lt;sendsms&gt; element, so copying the script copies them.
	/// Built with instanceToAddNewItems=true it is the add form's template and is never saved.
	/// </summary>
	public class SmsCampaign: IDataElementForHtmlTable
	{
		public const string CallxmlScriptType_sendSms="send SMS";
		public const string CallxmlScriptType_custom="custom";

		public string TenantId { get; set; }
		public readonly bool InstanceToAddNewItems;

		public string _smsCampaignId;
		public XElement _callxmlScript;
		public double _maxMps=1;
		public bool _enabled;
		long? _maxTotalSmsCountToAttempt;

		// Run-time counters, not saved.
		public long ApiSequenceNumber;
		public long TotalAttemptedSmsCount;
		public long ThisDayAttemptedSmsCount;
		public long ThisMonthAttemptedSmsCount;
		public DateTime? NextScheduledTimeForSmsUtc;
		public Dictionary<string, string> CallxmlVariables;
		DateTime _countersDateUtc=DateTime.UtcNow.Date;

		public SmsCampaign()
		{
		}

		public SmsCampaign(bool instanceToAddNewItems)
		{
			InstanceToAddNewItems=instanceToAddNewItems;
			if(instanceToAddNewItems)
				InitializeDefaultFieldsForNewItem();
		}

		public void InitializeDefaultFieldsForNewItem()
		{
			_smsCampaignId="";
			_maxMps=1;
			_callxmlScript=CreateScript(CallxmlScriptType_sendSms);
		}

		static XElement CreateScript(string type)
		{
			return new XElement("callxml", new XAttribute("type", type),
				new XElement("sendsms", new XAttribute("mcId", ""), new XAttribute("src", ""), new XAttribute("dst", ""), new XAttribute("text", "")));
		}

		void OnEdited()
		{
			WebThreadContext.AssertWriteAccessForWebAPI();
			if(!InstanceToAddNewItems)
				SmppModule.Instance?.SmsCampaigns.OnSmsCampaignEdited(this);
		}

		public string SmsCampaignId
		{
			get { return _smsCampaignId; }
			set
			{
				// Only the add form's template takes a new id.
				if(!InstanceToAddNewItems) throw new InvalidOperationException("SMS campaign ID can not be changed");
				_smsCampaignId=value;
			}
		}

		public XElement CallxmlScript => _callxmlScript;

		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				// Scheduling restarts from now, so a campaign enabled again does not catch up on
				// the time it was off.
				if(value && !_enabled) NextScheduledTimeForSmsUtc=null;
				_enabled=value;
				OnEdited();
			}
		}

		public void Stop()
		{
			Enabled=false;
		}

		public double MaxMps
		{
			get { return _maxMps; }
			set
			{
				_maxMps=value;
				OnEdited();
			}
		}

		/// <summary>
		/// 1000 / MaxMps: 4 per second gives 250 ms. A rate of zero or less gives 1 s, and the
		/// interval is at least 1 ms.
		/// </summary>
		public double IntervalMs => MaxMps<=0 ? 1000 : Math.Max(1, 1000/MaxMps);

		public long? MaxTotalSmsCountToAttempt
		{
			get { return _maxTotalSmsCountToAttempt; }
			set
			{
				_maxTotalSmsCountToAttempt=value;
				OnEdited();
			}
		}

		public ICommand ResetTotalAttemptedSmsCount => new DelegateCommand(() =>
		{
			TotalAttemptedSmsCount=0;
			NextScheduledTimeForSmsUtc=null;
		});

		XElement GetSendElement(bool createIfNotFound)
		{
			if(_callxmlScript==null && createIfNotFound)
				_callxmlScript=new XElement("callxml", new XAttribute("type", CallxmlScriptType_custom));
			var e=_callxmlScript?.Descendants("sendsms").FirstOrDefault();
			if(e==null && createIfNotFound)
				_callxmlScript.Add(e=new XElement("sendsms"));
			return e;
		}

		string GetSendAttribute(string name)
		{
			return (string)GetSendElement(false)?.Attribute(name);
		}

		void SetSendAttribute(string name, string value)
		{
			GetSendElement(true).SetAttributeValue(name, value);
			OnEdited();
		}

		public string McId
		{
			get { return GetSendAttribute("mcId"); }
			set { SetSendAttribute("mcId", value); }
		}

		public string Pattern_src
		{
			get { return GetSendAttribute("src"); }
			set { SetSendAttribute("src", value); }
		}

		public string Pattern_dst
		{
			get { return GetSendAttribute("dst"); }
			set { SetSendAttribute("dst", value); }
		}

		public string MessageText
		{
			get { return GetSendAttribute("text"); }
			set { SetSendAttribute("text", value); }
		}

		public string NumberListId_src
		{
			get { return GetSendAttribute("srcNumberListId"); }
			set { SetSendAttribute("srcNumberListId", value); }
		}

		public string NumberListId_dst
		{
			get { return GetSendAttribute("dstNumberListId"); }
			set { SetSendAttribute("dstNumberListId", value); }
		}

		public IEnumerable<string> CallxmlScriptTypes => new[] { CallxmlScriptType_sendSms, CallxmlScriptType_custom };

		/// <summary>
		/// A change of type replaces the script with the new type's default, keeping the MC.
		/// </summary>
		public string CallxmlScriptType
		{
			get { return (string)_callxmlScript?.Attribute("type") ?? CallxmlScriptType_custom; }
			set
			{
				if(value==CallxmlScriptType) return;
				if(!CallxmlScriptTypes.Contains(value)) throw new ArgumentException("unknown script type: " + value);
				var mcId=McId;
				_callxmlScript=CreateScript(value);
				GetSendElement(true).SetAttributeValue("mcId", mcId ?? "");
				OnEdited();
			}
		}

		public string CallxmlScriptDescription
		{
			get
			{
				switch(CallxmlScriptType)
				{
				case CallxmlScriptType_sendSms:
					return "sends one SMS to the MC per run, with the given source, destination and text (or numbers taken from the number lists)";
				default:
					return "runs your own CallXML script; a <sendsms mcId='...'/> element in it names the MC";
				}
			}
		}

		public string CallxmlScriptType_custom_xml
		{
			get { return _callxmlScript?.ToString() ?? ""; }
			set
			{
				// Parse throws on malformed XML before anything is assigned.
				var newRoot=XDocument.Parse(value, LoadOptions.PreserveWhitespace).Root;
				newRoot.SetAttributeValue("type", CallxmlScriptType_custom);
				_callxmlScript=newRoot;
				OnEdited();
			}
		}

		Mc FindMc(Mcs mcs)
		{
			mcs.McsLock.AcquireReaderLock(1000);
			try
			{
				return mcs.McsForAllTenants.FirstOrDefault(x => x.TenantId==TenantId && x.McId==McId);
			}
			finally
			{
				mcs.McsLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// True when the campaign's MC exists, is enabled and has a bound connection.
		/// </summary>
		public bool LimitsAreNotExceededAndAvailable(SoftswitchKernel ssk)
		{
			var mc=FindMc(ssk.SmppModule.Mcs);
			return mc!=null && mc.Enabled && mc.Available;
		}

		public string State
		{
			get
			{
				var attempted=string.Format("{0} SMS attempted{1}", TotalAttemptedSmsCount,
					MaxTotalSmsCountToAttempt!=null ? " of " + MaxTotalSmsCountToAttempt : "");
				if(!Enabled)
					return "stopped, " + attempted;
				var mc=SmppModule.Instance==null ? null : FindMc(SmppModule.Instance.Mcs);
				if(mc==null || !mc.Available)
					return "waiting for a bound connection to MC '" + McId + "', " + attempted;
				return "running, " + attempted;
			}
		}

		/// <summary>
		/// Restarts the day and month counters when the UTC date crosses into a new day or month.
		/// </summary>
		public void OnTimer1S()
		{
			var today=DateTime.UtcNow.Date;
			if(today==_countersDateUtc) return;
			if(today.Month!=_countersDateUtc.Month || today.Year!=_countersDateUtc.Year)
				ThisMonthAttemptedSmsCount=0;
			ThisDayAttemptedSmsCount=0;
			_countersDateUtc=today;
		}

		public ICommand Remove => new DelegateCommand(() =>
		{
			WebThreadContext.AssertWriteAccessForWebAPI();
			var smsCampaigns=SmppModule.Instance.SmsCampaigns;
			smsCampaigns.SmsCampaignsLock.AcquireWriterLock(10000);
			try
			{
				smsCampaigns.SmsCampaignsList.Remove(this);
			}
			finally
			{
				smsCampaigns.SmsCampaignsLock.ReleaseWriterLock();
			}
			smsCampaigns.OnSmsCampaignEdited(this);
		});

		public override string ToString()
		{
			return string.IsNullOrEmpty(TenantId) ? _smsCampaignId : TenantId + "_" + _smsCampaignId;
		}

		public XElement ToXml()
		{
			return new XElement("smsCampaign",
				new XAttribute("id", _smsCampaignId),
				new XAttribute("tenantId", TenantId ?? ""),
				_enabled.ToXAttribute("enabled"),
				_maxMps.ToXAttribute("maxMps"),
				_maxTotalSmsCountToAttempt==null ? null : new XAttribute("maxTotalSmsCountToAttempt", _maxTotalSmsCountToAttempt.Value),
				_callxmlScript
				);
		}

		public static SmsCampaign FromXml(XElement e)
		{
			try
			{
				var r=new SmsCampaign
				{
					_smsCampaignId=(string)e.Attribute("id"),
					TenantId=(string)e.Attribute("tenantId") ?? "",
					_enabled=(bool?)e.Attribute("enabled") ?? false,
					_maxMps=(double?)e.Attribute("maxMps") ?? 1,
					_maxTotalSmsCountToAttempt=(long?)e.Attribute("maxTotalSmsCountToAttempt"),
				};
				var callxml=e.Element("callxml");
				if(callxml!=null)
					r._callxmlScript=XDocument.Parse(callxml.ToString(SaveOptions.None), LoadOptions.PreserveWhitespace).Root;
				return r;
			}
			catch(Exception exc)
			{
				throw new Exception(string.Format("can not load entity from XML {0}: {1}", e, exc.Message));
			}
		}

		string IDataElementForHtmlTable.HtmlTableHeader =>
			ClientSideBindingProcedures.RenderHtmlPlaceholders("<tr><th>Id</th><th>Enabled</th><th>MC</th><th>Max MPS</th><th>State</th><th></th></tr>", null, true);

		string IDataElementForHtmlTable.HtmlTableRow =>
			string.Format("<tr><td>{0}</td><td><s3CheckBox value='Enabled' /></td><td>{2}</td><td><s3EditText value='MaxMps' /></td><td><s3Text value='State' /></td>" +
				"<td><a href='/SmsCampaignDetails.html?id={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the SMS campaign?' /></td></tr>",
				HttpUtility.HtmlEncode(_smsCampaignId), HttpUtility.UrlEncode(_smsCampaignId), HttpUtility.HtmlEncode(McId));

		string IDataElementForHtmlTable.Id => _smsCampaignId;
	}
}
