/*
 * Holds the MC entries of all tenants in one list under a reader-writer lock, filters them by the
 * web caller's tenant for the UI, and reads and writes them in the settings XML. Each Mc owns a
 * pool of SmppConnectionS3 objects under its own lock. The one-second tick adds at most one
 * connection per MC until MaxConnections is reached, and on ticks where none is added it samples
 * throughput and queue length every fifth tick. Most Mc setters check write access, ask the owning
 * Mcs to save, and rebuild the pool through ReconnectAll. Outgoing SMS take a bound connection in
 * round-robin order, and their callback is queued to SmppModule's timer thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using System.Web;
using SeldaLix.WebServer;
using System.Data;
using System.Runtime.Serialization;
using System.Management;
using SeldaLix.CallXml;

namespace SeldaLix.SMPP
{
	public class Mcs: ISettingsModule, IDisposable
	{
		/// <summary>
		/// Shared by every tenant; callers must hold McsLock, and Mc.Remove takes the writer lock
		/// on this list directly.
		/// </summary>
		public List<Mc> McsForAllTenants= new List<Mc>();
		/// <summary>
		/// Every acquisition here waits up to 10000 ms; ReaderWriterLock throws
		/// ApplicationException when that timeout expires.
		/// </summary>
		public readonly System.Threading.ReaderWriterLock McsLock = new System.Threading.ReaderWriterLock();

		public IEnumerable<Mc> McsForWebUi
		{
			get
			{
				// The admin gets this same value, so admin sees only entries whose TenantId equals
				// it.
				string tId= WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
				McsLock.AcquireReaderLock(10000);
				try
				{
					// ToList copies the result while the lock is held, so callers enumerate a
					// snapshot after the lock is released.
					return McsForAllTenants.Where(x=> x.TenantId==tId).OrderBy(x => x.McId).ToList();
				}
				finally
				{
					McsLock.ReleaseReaderLock();
				}
			}
		}

		public IEnumerable<string> McIds
		{
			// Each read builds a fresh tenant-filtered snapshot through McsForWebUi.
			get { return McsForWebUi.Select(x => x.McId); }
		}

		public void OnTimer1s_sskThread()
		{
			// Enabled MCs are copied under the lock and ticked outside it, so per-MC work does not
			// hold McsLock while it takes ConnectionsLock or starts connections.
			var list = new List<Mc>();
			McsLock.AcquireReaderLock(10000);
			try
			{
				foreach(var x in McsForAllTenants) if(x.Enabled) list.Add(x);
			}
			finally
			{
				McsLock.ReleaseReaderLock();
			}

			foreach(var x in list) x.OnTimer1s_sskThread();
		}

		public Mcs()
		{
			// Makes this instance known to StaticObjects as a settings module; Load and Save below
			// are its ISettingsModule members.
			StaticObjects.RegisterSettingsModule(this);
		}

		public void Dispose()
		{
			McsLock.AcquireReaderLock(10000);
			try
			{
				// Iterates a copy; an exception from one Mc is logged and the remaining MCs are
				// not disposed.
				foreach(var x in McsForAllTenants.ToList())
				{
					x.Dispose();
				}
			}
			catch(Exception exc)
			{
				Logs.OnException(exc, null, null, true);
			}
			McsLock.ReleaseReaderLock();
		}

		public Mc NewMc
		{
			// Form state for the add dialog, kept per web user rather than in this list.
			get => WebThreadContext.WebUserCommonFields.NewMc;
		}

		public ICommand AddNewMc
		{
			get
			{
				return new DelegateCommand(() =>
				{
					WebThreadContext.AssertWriteAccessForWebAPI();

					WebThreadContext.AssertValidId(NewMc.McId);

					string tId= WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
					// IDs must be unique only within the caller's tenant; the same ID may exist
					// under another tenant.
					if(McExists(NewMc.McId))
						throw new ArgumentException("MC ID must be unique");

					// Fields are set directly because the McId setter throws once _mcs is set, and
					// the other setters would save and reconnect before the entry is in the list.
					var newMc = new Mc(this) {_mcId=NewMc.McId, _enabled=true, TenantId=tId};
					McsLock.AcquireWriterLock(10000);
					try
					{
						McsForAllTenants.Add(newMc);
					}
					finally
					{
						McsLock.ReleaseWriterLock();
					}

					// The redirect target carries the URL-encoded ID; when there is no current
					// response, no header is added.
					WebThreadContext.CurrentResponse?.AddHeader("S3-Redirect", "/McDetails.html?mcId=" + HttpUtility.UrlEncode(NewMc.McId));
					OnMcEdited(newMc);

					// Clears the form so the next add starts blank.
					NewMc._mcId="";
					NewMc._remoteHost="";
				});
			}
		}

		public void OnMcEdited(Mc mc=null)	// mc - the parameter is needed to run callxml
		{
			// MCs generated for callxml are never saved, so edits to them return before the
			// write-access check and the save.
			if(mc!=null && mc.GeneratedForCallxml)
				return;
			WebThreadContext.AssertWriteAccessForWebAPI();
			StaticObjects.InvokeSaveSettingsModule(this);
		}

		internal bool McExists(string id)
		{
			string tId= WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
			McsLock.AcquireReaderLock(10000);
			try
			{
				return McsForAllTenants.Any(x=> x.TenantId==tId && x.McId==id);
			}
			finally
			{
				McsLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Unlike McExists, takes the tenant explicitly and throws CallXmlException instead of
		/// returning null when nothing matches.
		/// </summary>
		public Mc GetMc(string tenantId, string mcId)
		{
			McsLock.AcquireReaderLock(10000);
			try
			{
				var mc= McsForAllTenants.FirstOrDefault(x=> x.TenantId==tenantId && x.McId==mcId);
				if(mc==null)
					throw new CallXmlException("MC is not found by ID=" + mcId);
				return mc;
			}
			finally
			{
				McsLock.ReleaseReaderLock();
			}
		}

		void ISettingsModule.Load(XDocument settings)
		{
			McsLock.AcquireWriterLock(10000);
			try
			{
				// A missing mcs element leaves the list unchanged; found entries are appended to
				// whatever the list already holds.
				var e= settings.Root.Element("mcs");
				if(e!=null)
				{
					foreach(var x in e.Elements("mc"))
					{
						// A bad element throws out of the loop; entries added before it stay, and
						// finally releases the lock.
						var mc= Mc.FromXml(this, x);
						McsForAllTenants.Add(mc);
					}
				}
			}
			finally
			{
				McsLock.ReleaseWriterLock();
			}
		}

		public void Save(XDocument settings, bool invokedOnTimer)
		{
			var e= new XElement("mcs");
			McsLock.AcquireReaderLock(10000);
			try
			{
				foreach(var x in McsForAllTenants)
				{
					if(x.GeneratedForCallxml)
						continue;
					e.Add(x.ToXml());
				}
			}
			finally
			{
				McsLock.ReleaseReaderLock();
			}

			// The previous mcs element and the whitespace after it are removed, and the new one is
			// appended at the end of the root.
			var prev= settings.Root.Element("mcs");
			if(prev!=null) XmlHelper.RemoveWithNextWhitespace(prev);
			settings.Root.Add(e);
		}
	}

	public class Mc: IDataElementForHtmlTable, IDisposable
	{
		/// <summary>
		/// Counts one-second ticks; statistics are sampled when it is a multiple of 5.
		/// </summary>
		private int	_1sTimerCounter;

		[IgnoreDataMember]
		public readonly List<SmppConnectionS3> Connections=new List<SmppConnectionS3>();
		public readonly System.Threading.ReaderWriterLock ConnectionsLock=new System.Threading.ReaderWriterLock();

		/// <summary>
		/// Round-robin cursor for GetAvailableConnection.
		/// </summary>
		private int ConnectionIndex;

		/// <summary>
		/// When true, the MC is skipped by Mcs.Save and by OnMcEdited.
		/// </summary>
		public bool GeneratedForCallxml;

		/// <summary>
		/// Each calculator is locked on itself whenever a value is measured.
		/// </summary>
		public SeldaLix.SIP.MvvmLevel.DataDistributionCalculator ResponseDelaysDdc {get;private set;}=new SeldaLix.SIP.MvvmLevel.DataDistributionCalculator(false, "response delay", null) {LinkedToOneSipCall=false};
		public SeldaLix.SIP.MvvmLevel.DataDistributionCalculator RequestsPerSecondDdc {get;private set;}=new SeldaLix.SIP.MvvmLevel.DataDistributionCalculator(true, "actual RPS", null) {LinkedToOneSipCall=false};
		public SeldaLix.SIP.MvvmLevel.DataDistributionCalculator TransmitQueueLengthDdc {get;private set;}=new SeldaLix.SIP.MvvmLevel.DataDistributionCalculator(false, "Tx queue length", null) {LinkedToOneSipCall=false};

		public void OnTimer1s_sskThread()
		{
			try
			{
				_1sTimerCounter++;

				// At most one connection is started per tick; returning skips statistics for that
				// tick.
				if(!string.IsNullOrEmpty(this.RemoteHost) && NeedsNewConnection)
				{
					MakeNewConnectionAsync();
					return;
				}

				// Runs on ticks 5, 10, 15 and so on, unless a connection was started on that tick.
				if(_1sTimerCounter%5==0)
				{
					double requestsPerSecond=0;
					long transmitQueueLength=0;
					ConnectionsLock.AcquireReaderLock(5000);
					try
					{
						foreach(var x in Connections)
						{
							// Totals are summed over all pooled connections, whatever their
							// status.
							requestsPerSecond+=x.AvgRequestsPerSecond;
							transmitQueueLength+=x.PendingSubmitsCount;
						}
					}
					finally
					{
						ConnectionsLock.ReleaseReaderLock();
					}

					lock(RequestsPerSecondDdc) RequestsPerSecondDdc.MeasureIndicatorOfCall("", (float)requestsPerSecond, DateTime.Now);
					lock(TransmitQueueLengthDdc) TransmitQueueLengthDdc.MeasureIndicatorOfCall("", (float)transmitQueueLength, DateTime.Now);
				}
			}
			catch(Exception exc)
			{
				Logs.OnException(exc, null, null, true);
			}
		}

		public bool NeedsNewConnection
		{
			get
			{
				ConnectionsLock.AcquireReaderLock(5000);
				try
				{
					// For example, with MaxConnections 3 and one pooled connection this is true;
					// pooled connections count whether bound or not.
					return Connections.Count<MaxConnections;
				}
				finally
				{
					ConnectionsLock.ReleaseReaderLock();
				}
			}
		}

		public List<SmppConnectionS3> ConnectionsForWebUI
		{
			get
			{
				ConnectionsLock.AcquireReaderLock(1000);
				try
				{
					// Returns a copy so the UI enumerates outside the lock.
					return Connections.ToList();
				}
				finally
				{
					ConnectionsLock.ReleaseReaderLock();
				}
			}
		}

		public List<SmppConnectionS3> AvailableConnections
		{
			get
			{
				ConnectionsLock.AcquireReaderLock(1000);
				try
				{
					// Only connections whose status is Bound can carry traffic.
					return Connections.Where(x => x.Status==Solsanex.SMPP.Common.ConnectionStatus.Bound).ToList();
				}
				finally
				{
					ConnectionsLock.ReleaseReaderLock();
				}
			}
		}

		private SmppConnectionS3 GetAvailableConnection()
		{
			var list= AvailableConnections;
			// The exception is caught by SendSmsAsync and stored in sms.TxError.
			if(list.Count==0) throw new CallXmlException("SMPP connections are not available for MC " + this.McId);

			// The cursor advances before use: with 3 bound connections and the cursor at 0, calls
			// pick indexes 1, 2, 0, 1.
			ConnectionIndex++;
			return list[ConnectionIndex%list.Count];
		}

		public bool Available
		{
			get
			{
				return (AvailableConnections.Count>0);
			}
		}

		public ICommand ReconnectAll
		{
			get
			{
				return new DelegateCommand(() =>
				{
					WebThreadContext.AssertWriteAccessForWebAPI();

					ConnectionsLock.AcquireWriterLock(10000);
					List<SmppConnectionS3> list;
					try
					{
						// The pool is swapped under the writer lock and disposed outside it.
						// Readers are not blocked during teardown. An enabled MC opens one
						// connection at once, and the 1s timer adds the rest up to MaxConnections.
						list = Connections.ToList();
						Connections.Clear();
					}
					finally
					{
						ConnectionsLock.ReleaseWriterLock();
					}

					foreach(var x in list) x.Dispose();

					// A disabled MC is left with an empty pool.
					if(_enabled) MakeNewConnectionAsync();
				});
			}
		}

		public string TenantId { get; set; }

		public bool _useSSL;
		/// <summary>
		/// Setters follow one pattern: check write access, store, save through the owner, then
		/// rebuild the pool so the change takes effect on new binds.
		/// </summary>
		public bool UseSSL
		{
			get { return _useSSL; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._useSSL=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		public string _mcId;
		/// <summary>
		/// Once an MC belongs to an Mcs, its ID cannot change through this setter; creation and
		/// loading write _mcId directly.
		/// </summary>
		public string McId
		{
			get { return _mcId; }
			set
			{
				if(_mcs!=null) throw new Exception();
				_mcId=value;
			}
		}

		public string _remoteHost;
		public string RemoteHost
		{
			get { return _remoteHost; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._remoteHost=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		/// <summary>
		/// Also the fallback port in FromXml when the attribute is missing.
		/// </summary>
		public int _remotePort=2755;
		public int RemotePort
		{
			get { return _remotePort; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._remotePort=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		public bool _enabled;
		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._enabled=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		public string _systemId;
		public string SystemId
		{
			get { return _systemId; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._systemId=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		public string _password;
		public string Password
		{
			get { return _password; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._password=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		public string _comments;
		public string Comments
		{
			get { return _comments; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				this._comments=value;
				// Comments only need saving; no reconnect.
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
			}
		}

		private int _maxConnections=1;
		public int MaxConnections
		{
			get { return _maxConnections; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				// Clamped to 1..20, so 0 becomes 1 and 50 becomes 20.
				if(value<1) value=1; else if(value>20) value=20;
				this._maxConnections=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
				ReconnectAll.Execute(null);
			}
		}

		private int _maxPendingSubmitsCount=20;
		public int MaxPendingSubmitsCount
		{
			get { return _maxPendingSubmitsCount; }
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				// Clamped to 1..20000; unlike MaxConnections, no reconnect follows.
				if(value<1) value=1; else if(value>20000) value=20000;
				this._maxPendingSubmitsCount=value;
				if(this._mcs!=null) this._mcs.OnMcEdited(this);
			}
		}

		private XElement _callxmlScript;
		public XElement CallxmlScript
		{
			get
			{
				return _callxmlScript;
			}
		}

		/// <summary>
		/// Creates an empty callxml element on first use when asked.
		/// </summary>
		private XElement GetRootElement(bool createIfNotFound)
		{
			if(this._callxmlScript==null & createIfNotFound)
				_callxmlScript=new XElement("callxml");
			return _callxmlScript;
		}

		public ICommand Remove
		{
			get
			{
				return new DelegateCommand(() =>
				{
					// An MC without an owning Mcs has nothing to remove from.
					if(_mcs==null) return;

					WebThreadContext.AssertWriteAccessForWebAPI();

					_mcs.McsLock.AcquireWriterLock(10000);
					try
					{
						_mcs.McsForAllTenants.Remove(this);
					}
					finally
					{
						_mcs.McsLock.ReleaseWriterLock();
					}

					// Saves the list without this MC, then disposes its connections.
					_mcs.OnMcEdited(this);
					Dispose();
				});
			}
		}

		string IDataElementForHtmlTable.HtmlTableHeader
		{
			get
			{
				return ClientSideBindingProcedures.RenderHtmlPlaceholders(string.Format("<tr><th>Id</th><th>Enabled</th><th>Host:port</th><th>Comments</th><th></th></tr>"), null, true);
			}
		}

		string IDataElementForHtmlTable.HtmlTableRow
		{
			get
			{
				// {0} is the HTML-encoded ID, {1} the URL-encoded ID for the details link, {2}:{3}
				// host and port; the s3 tags refer to the Enabled, Comments and Remove members by
				// name.
				return string.Format("<tr><td>{0}</td><td><s3CheckBox value='Enabled' /></td><td>{2}:{3}</td><td><s3EditText value='Comments' /></td><td><a href='/McDetails.html?mcId={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the MC?' /></td></tr>",
					HttpUtility.HtmlEncode(McId),
					HttpUtility.UrlEncode(McId),
					HttpUtility.HtmlEncode(this.RemoteHost),
					this.RemotePort
					);
			}
		}

		string IDataElementForHtmlTable.Id
		{
			get
			{
				return McId;
			}
		}

		public XElement ToXml()
		{
			// Null strings are written as empty attributes; the password passes through
			// EncryptDemoEventMessage, and FromXml applies DecryptDemoEventMessage.
			var e=new XElement("mc",
				new XAttribute("id", _mcId),
				new XAttribute("tenantId", TenantId ?? ""),
				new XAttribute("remoteHost", _remoteHost ?? ""),
				XmlHelper.ToXAttribute(this._remotePort, "remotePort"),
				XmlHelper.ToXAttribute(this._maxPendingSubmitsCount, "maxPendingSubmitsCount"),
				XmlHelper.ToXAttribute(this._enabled, "enabled"),
				new XAttribute("systemId", _systemId ?? ""),
				new XAttribute("password", StaticObjects.EncryptDemoEventMessage(_password) ?? ""),
				new XAttribute("comments", _comments ?? ""),
				XmlHelper.ToXAttribute(this._maxConnections, "maxConnections")
				);

			if(_callxmlScript!=null) e.Add(_callxmlScript);

			return e;
		}

		public static Mc FromXml(Mcs mcs, XElement e)
		{
			// _mcId is set in the initializer because the McId setter throws once the owner is
			// set.
			var mc= new Mc(mcs) { _mcId = (string)e.Attribute("id") };
			FromXml(mc, e);
			return mc;
		}

		/// <summary>
		/// Fields are assigned directly, so loading triggers no save and no reconnect; missing
		/// values default to port 2755, 20 pending submits, 1 connection and empty tenant and host.
		/// </summary>
		public static void FromXml(Mc r, XElement e)
		{
			try
			{
				r.TenantId= (string)e.Attribute("tenantId") ?? "";
				r._remoteHost= (string)e.Attribute("remoteHost") ?? "";
				r._remotePort= XmlHelper.ToInt32Nullable(e.Attribute("remotePort")) ?? 2755;
				r._maxPendingSubmitsCount= XmlHelper.ToInt32Nullable(e.Attribute("maxPendingSubmitsCount")) ?? 20;
				// This attribute is required: the explicit bool cast throws on a missing
				// attribute, and the catch wraps it.
				r._enabled= (bool)e.Attribute("enabled");
				r._systemId= (string)e.Attribute("systemId");
				r._comments= (string)e.Attribute("comments");
				r._password = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("password") ?? "");
				r._maxConnections=XmlHelper.ToInt32Nullable(e.Attribute("maxConnections")) ?? 1;

				var callxml=e.Element("callxml");
				if(callxml!=null)
				{
					// Reparsing the text with PreserveWhitespace gives a new element, kept with
					// its whitespace, that is not attached to the settings document.
					var d2=XDocument.Parse(callxml.ToString(SaveOptions.None), LoadOptions.PreserveWhitespace);
					r._callxmlScript=d2.Root;
				}
			}
			catch(Exception exc)
			{
				// The message holds the element's XML text and the original message; the original
				// exception object is not attached.
				throw new Exception(string.Format("can not load entity from XML {0}: {1}", e, exc.Message));
			}
		}

		readonly Mcs _mcs;
		public Mc(Mcs mcs)
		{
			this._mcs=mcs;
		}

		/// <summary>
		/// With no owner, setters skip saving, Remove does nothing and McId can be set.
		/// </summary>
		public Mc()
		{
		}

		public void Dispose()
		{
			ConnectionsLock.AcquireWriterLock(5000);
			try
			{
				foreach(var x in Connections) x.Dispose();
				Connections.Clear();
			}
			finally
			{
				ConnectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// The connection joins the pool before connecting, so NeedsNewConnection counts it at
		/// once; it is used for sending only after its status becomes Bound.
		/// </summary>
		public async Task MakeNewConnectionAsync()
		{
			Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, ">> Mc.MakeNewConnectionAsync() {0}:{1}", RemoteHost, RemotePort);

			var x=new SmppConnectionS3(this);
			ConnectionsLock.AcquireWriterLock(10000);
			try
			{
				Connections.Add(x);
			}
			finally
			{
				ConnectionsLock.ReleaseWriterLock();
			}

			await x.ConnectAsync();
		}

		public void SendSms(Sms sms, Action cb)
		{
			// The returned task is not awaited; failures of the send itself are recorded in
			// sms.TxError.
			SendSmsAsync(sms, cb);
		}

		private async Task SendSmsAsync(Sms sms, Action cb_sskthread)
		{
			Logs.WriteToLog(LogModule.smpp, null, LogLevel.Debug, ">> SmppClients.SendSmsAsync()");

			try
			{
				await GetAvailableConnection().SendSmsAsync(sms, cb_sskthread);
			}
			catch (Exception exc)
			{
				sms.TxError = exc;
			}

			// The callback runs later on the timer thread when SmppModule drains its queue,
			// whether the send succeeded or failed.
			if(cb_sskthread!=null)
				SmppModule.Instance.EnqueueInSSKThread(cb_sskthread);
		}

		public void OnMeasuredResponseDelay(string messageId, double delayMs)
		{
			// Locked because connections report delays from their own threads while the timer may
			// also measure.
			lock(ResponseDelaysDdc)
				ResponseDelaysDdc.MeasureIndicatorOfCall(messageId, (float)delayMs, DateTime.Now);
		}
	}
}
