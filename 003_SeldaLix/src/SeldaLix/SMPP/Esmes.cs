/*
 * Keeps every ESME of all tenants in one list guarded by a ReaderWriterLock and shows it to the
 * web UI filtered by the caller's tenant. Web commands and property setters change the list or an
 * entry, then call OnEsmeEdited, which checks write access and asks StaticObjects to persist the
 * module. Load fills the list from the settings XML, and Save writes it back as a single esmes
 * element. Each Esme holds a reference to its owning Esmes, and only such attached entries trigger
 * saves. EsmeConnection wraps a bound SMPP server client to show its endpoint and request
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Windows.Input;
using System.Xml.Linq;
using Solsanex.SMPP.Common;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;


namespace SeldaLix.SMPP
{
	public class Esmes : ISettingsModule
	{
		/// <summary>
		/// Shared by all tenants; each method below that reads or changes it holds EsmesLock while
		/// doing so.
		/// </summary>
		public List<Esme> EsmesForAllTenants = new List<Esme>();
		/// <summary>
		/// Every wait is bounded at 10000 ms, and ReaderWriterLock throws an ApplicationException
		/// when the lock is not obtained in time, so a long-held writer makes callers fail instead
		/// of hang.
		/// </summary>
		public readonly ReaderWriterLock EsmesLock = new ReaderWriterLock();

		public IEnumerable<Esme> EsmesForWebUi
		{
			get
			{
				// Admin requests get the empty string, so the admin view lists only entries whose
				// TenantId is empty.
				var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

				EsmesLock.AcquireReaderLock(10000);
				try
				{
					// ToList runs the query while the reader lock is held; returning the lazy
					// query would enumerate the shared list after the lock is released.
					return EsmesForAllTenants.Where(x => x.TenantId == tId).OrderBy(x => x.EsmeId).ToList();
				}
				finally
				{
					EsmesLock.ReleaseReaderLock();
				}
			}
		}

		public Esmes()
		{
			// Registers this instance with StaticObjects, the same object later handed to
			// InvokeSaveSettingsModule.
			StaticObjects.RegisterSettingsModule(this);
		}

		/// <summary>
		/// The add form binds to this object; AddNewEsme reads it and clears its id and IP
		/// afterwards.
		/// </summary>
		public Esme NewEsme => WebThreadContext.WebUserCommonFields.NewEsme;

		public ICommand AddNewEsme => new DelegateCommand
		(() =>
		 {
			WebThreadContext.AssertWriteAccessForWebAPI();

			// Uniqueness is checked only among the current tenant's ESMEs, so two tenants may each
			// hold the same ESME id.
			WebThreadContext.AssertValidId(NewEsme.EsmeId);
			if (EsmeExists(NewEsme.EsmeId))
				throw new ArgumentException("ESME ID must be unique");

			// The fields are set directly, not through setters, so no write check or save fires
			// while the entry is still outside the list; new entries start enabled with a
			// generated system ID and an 8-character random password.
			var newItem = new Esme(this)
			{
				_esmeId = NewEsme.EsmeId,
				_remoteIpsStr = NewEsme.RemoteIpsStr,
				_companyId = NewEsme.CompanyId,
				_enabled = true,
				TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
				_systemId = GetNewUniqueSystemId(),
				_password = WebThreadContext.RandomString(8)
			};

			EsmesLock.AcquireWriterLock(10000);
			try
			{
				EsmesForAllTenants.Add(newItem);
			}
			finally
			{
				EsmesLock.ReleaseWriterLock();
			}

			// The null-conditional skips the header when there is no current response; the id is
			// URL-encoded because it goes into a query string.
			WebThreadContext.CurrentResponse
			                ?.AddHeader("S3-Redirect", "/EsmeDetails.html?esmeId=" + HttpUtility.UrlEncode(NewEsme.EsmeId));

			// Saving comes after the entry is in the list, so the persisted XML contains it.
			OnEsmeEdited(newItem);

			// Clearing comes last because the redirect header above still reads NewEsme.EsmeId;
			// the chosen CompanyId is kept for the next add.
			NewEsme._esmeId = "";
			NewEsme._remoteIpsStr = "";
		});

		public void OnEsmeEdited(Esme esme = null)
		{
			// The save request names this module as a whole, and Save serialises every entry, not
			// only the edited one.
			WebThreadContext.AssertWriteAccessForWebAPI();

			StaticObjects.InvokeSaveSettingsModule(this);
		}


		/// <summary>
		/// Tenant-scoped: the id is compared only with entries carrying the caller's tenant.
		/// </summary>
		internal bool EsmeExists(string id)
		{
			var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

			EsmesLock.AcquireReaderLock(10000);
			try
			{
				return EsmesForAllTenants.Any(x => x.TenantId == tId && x.EsmeId == id);
			}
			finally
			{
				EsmesLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Draws random 6-digit strings until one is unused across all tenants; each SystemIdExists
		/// call takes and releases the reader lock on its own.
		/// </summary>
		private string GetNewUniqueSystemId()
		{
			string id;
			do
			{
				id = WebThreadContext.RandomDigits(6);
			} while (SystemIdExists(id));

			return id;
		}

		/// <summary>
		/// Unlike EsmeExists this ignores tenants, which keeps system IDs unique server-wide, as
		/// Connections finds bound clients by system ID alone.
		/// </summary>
		internal bool SystemIdExists(string id)
		{
			EsmesLock.AcquireReaderLock(10000);
			try
			{
				return EsmesForAllTenants.Any(x => x.SystemId == id);
			}
			finally
			{
				EsmesLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Appends each esme element to the list under the writer lock without clearing it first; a
		/// missing esmes element leaves the list as it was, and a malformed entry throws from
		/// FromXml and stops the rest.
		/// </summary>
		void ISettingsModule.Load(XDocument settings)
		{
			EsmesLock.AcquireWriterLock(10000);
			try
			{
				var e = settings.Root.Element("esmes");
				if (e != null)
				{
					foreach (var x in e.Elements("esme"))
					{
						var newItem = Esme.FromXml(this, x);
						EsmesForAllTenants.Add(newItem);
					}
				}
			}
			finally
			{
				EsmesLock.ReleaseWriterLock();
			}
		}

		public void Save(XDocument settings, bool invokedOnTimer)
		{
			// The new element is built under the reader lock, and the settings document is changed
			// only after the lock is released.
			var esmes = new XElement("esmes");
			EsmesLock.AcquireReaderLock(10000);
			try
			{
				foreach (var esme in EsmesForAllTenants)
				{
					esmes.Add(esme.ToXml());
				}
			}
			finally
			{
				EsmesLock.ReleaseReaderLock();
			}

			// The old esmes element and the whitespace after it are removed before the new one is
			// appended at the end of the root, so repeated saves do not pile up copies.
			var e = settings.Root.Element("esmes");
			if (e != null)
				XmlHelper.RemoveWithNextWhitespace(e);

			settings.Root.Add(esmes);
		}
	}

	/// <summary>
	/// One ESME entry. The underscore fields are public so that loading and AddNewEsme can set
	/// values without the write checks and saves done in the setters, which serve edits from the
	/// web UI.
	/// </summary>
	public class Esme : IDataElementForHtmlTable
	{
		public string _esmeId;
		public string _companyId;
		public string _remoteIpsStr;
		public bool _enabled;
		public string _systemId;
		public string _password;
		public string _comments;

		/// <summary>
		/// Null for entries made with the parameterless constructor; such detached entries never
		/// trigger saves, and their id setters are allowed.
		/// </summary>
		private readonly Esmes _esmes;

		/// <summary>
		/// Computed on every read: asks the SMPP servers for clients bound with this entry's system
		/// ID and wraps each one, so changing SystemId changes which live sessions appear here.
		/// </summary>
		public List<EsmeConnection> Connections
		{
			get
			{
				var ss = SmppModule.Instance.SmppServers;
				var ccs = ss.GetBoundConnectedClients(_systemId);
				var r = ccs.Select(x => new EsmeConnection(x)).ToList();

				return r;
			}
		}

		public string TenantId { get; set; }

		public string EsmeId
		{
			get => _esmeId;
			// Ids are fixed once the entry belongs to an Esmes collection; a different id needs a
			// new entry.
			set
			{
				//cannot change id:
				if (_esmes != null)
					throw new Exception();

				_esmeId = value;
			}
		}

		public string CompanyId
		{
			get => _companyId;
			set
			{
				//cannot change id:
				if (_esmes != null)
					throw new Exception();

				_companyId = value;
			}
		}

		public string RemoteIpsStr
		{
			get => _remoteIpsStr;
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_remoteIpsStr = value;
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		public bool Enabled
		{
			get => _enabled;
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_enabled = value;
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		public string SystemId
		{
			get => _systemId;
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				// The value is checked against every tenant's entries, this one included, so
				// setting the current system ID again also throws.
				if (_esmes.SystemIdExists(value))
					throw new ArgumentException($"System ID '{value}' already exists");

				_systemId = value;
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		public string Password
		{
			get => _password;
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_password = value;
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		public string Comments
		{
			get => _comments;
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_comments = value;
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		/// <summary>
		/// New entries start at 10, while FromXml falls back to 1 when the attribute is absent.
		/// </summary>
		private int _maxConnections = 10;

		public int MaxConnections
		{
			get => _maxConnections;
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();

				_maxConnections = value;
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		/// <summary>
		/// The default script depends on the product flag: one variant holds a single block with
		/// probability 1 and a sendsmsdlr step, and the other logs the message fields and transfers
		/// the SMS to the MC with id test.
		/// </summary>
		private XElement _callxmlScript =
			ProductInfo.ProductIsSeldalixSmsTester
				? new XElement
					("callxml"
						, new XAttribute("type", "custom")
						, new XElement("block"
							, new XAttribute("probability", "1")
							, new XElement("sendsmsdlr", new XAttribute("messageState", "2"))
						)
					)
				: new XElement
					("callxml"
						, new XAttribute("type", "custom")
						, new XElement
							("log", new XAttribute("value", "transferring SMS to MC 'test': src=$src;  dst=$dst; " +
							                                "text=$text;"))
						, new XElement("transfersms", new XAttribute("mcId", "test"))
					)
			;

		public XElement CallxmlScript => _callxmlScript;

		/// <summary>
		/// With createIfNotFound true, a missing script is replaced by an empty callxml element;
		/// with false, null can come back.
		/// </summary>
		private XElement GetRootElement(bool createIfNotFound)
		{
			if (_callxmlScript == null && createIfNotFound)
				_callxmlScript = new XElement("callxml");
			return _callxmlScript;
		}

		public string CallxmlScriptType_custom_xml {
			get
			{
				var e = GetRootElement(false);
				// A missing script shows as an empty string in the editor.
				return e?.ToString() ?? "";
			}
			set
			{
				WebThreadContext.AssertWriteAccessForWebAPI();
				// XDocument.Parse throws on text that is not well-formed XML before anything is
				// assigned, so a bad edit leaves the old script in place and saves nothing.
				var newRoot = XDocument.Parse(value, LoadOptions.PreserveWhitespace).Root;
				_callxmlScript = newRoot;
				// The type is forced to custom whatever the edited XML said; for example type='x'
				// is stored as type='custom'.
				newRoot.SetAttributeValue("type", "custom");
				if (_esmes != null)
					_esmes.OnEsmeEdited(this);
			}
		}

		public ICommand Remove => new DelegateCommand
		(() =>
		 {
			// A detached entry is not in the list, so there is nothing to remove or save.
			if (_esmes == null) return;
			WebThreadContext.AssertWriteAccessForWebAPI();

			_esmes.EsmesLock.AcquireWriterLock(10000);
			try
			{
				_esmes.EsmesForAllTenants.Remove(this);
			}
			finally
			{
				_esmes.EsmesLock.ReleaseWriterLock();
			}

			_esmes.OnEsmeEdited(this);
		});

		/// <summary>
		/// The six header cells line up with the six cells built by HtmlTableRow.
		/// </summary>
		string IDataElementForHtmlTable.HtmlTableHeader =>
			string.Format
				(("<tr><th>Id</th><th>Enabled</th><th>System ID</th><th>Remote IP</th><th>Comments</th><th></th></tr>"))
				.RenderHtmlPlaceholders(null, true);

		/// <summary>
		/// {0} is the HTML-encoded id shown in the cell and {1} the URL-encoded id for the details
		/// link; the s3 value paths are relative to this row's entry.
		/// </summary>
		string IDataElementForHtmlTable.HtmlTableRow =>
			string.Format(("<tr>" +
			               "<td>{0}</td>" +
			               "<td><s3CheckBox value='Enabled' /></td>" +
			               "<td><s3Text value='SystemId' /></td>" +
			               "<td><s3EditText value='RemoteIpsStr' /></td>" +
			               "<td><s3EditText value='Comments' /></td>" +
			               "<td><a href='/EsmeDetails.html?esmeId={1}'>details...</a> " +
			               "<s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the ESME?' /></td>" +
			               "</tr>"),
			              HttpUtility.HtmlEncode(EsmeId), HttpUtility.UrlEncode(EsmeId));


		/// <summary>
		/// Returns EsmeId, the same segment the details page places after
		/// MainViewModel/Esmes/EsmesForWebUi in its value paths.
		/// </summary>
		string IDataElementForHtmlTable.Id => EsmeId;

		/// <summary>
		/// Null strings become empty attributes, except the id; the password goes through
		/// StaticObjects.EncryptDemoEventMessage before it is stored, and the script is added as a
		/// child only when present.
		/// </summary>
		public XElement ToXml()
		{
			var xe = new XElement
				("esme"
					, new XAttribute("id", _esmeId)
					, new XAttribute("companyId", _companyId ?? "")
					, new XAttribute("tenantId", TenantId ?? "")
					, new XAttribute("remoteIps", _remoteIpsStr ?? "")
					, _enabled.ToXAttribute("enabled")
					, new XAttribute("systemId", _systemId ?? "")
					, new XAttribute("password", StaticObjects.EncryptDemoEventMessage(_password) ?? "")
					, new XAttribute("comments", _comments ?? "")
					, _maxConnections.ToXAttribute("maxConnections")
				);
			if (_callxmlScript != null)
				xe.Add(_callxmlScript);
			return xe;
		}

		public static Esme FromXml(Esmes esmes, XElement e)
		{
			// The id is set on the field before the other overload fills the rest, since the
			// EsmeId setter would refuse it on an entry that has an owner.
			var r = new Esme(esmes)
			{
				_esmeId = (string) e.Attribute("id"),
			};
			FromXml(r, e);

			return r;
		}

		public static void FromXml(Esme r, XElement e)
		{
			try
			{
				r.TenantId = (string) e.Attribute("tenantId") ?? "";
				r._companyId = (string) e.Attribute("companyId") ?? "";
				r._remoteIpsStr = (string) e.Attribute("remoteIps") ?? "";
				// The explicit bool conversion throws when enabled is missing, so that attribute
				// is required, and the catch below wraps the error.
				r._enabled = (bool) e.Attribute("enabled");
				r._systemId = (string) e.Attribute("systemId");
				r._comments = (string) e.Attribute("comments");

				r._password = StaticObjects.DecryptDemoEventMessage((string) e.Attribute("password") ?? "");
				r._maxConnections = XmlHelper.ToInt32Nullable(e.Attribute("maxConnections")) ?? 1;

				// Reparsing the element's text gives the entry its own copy of the script,
				// detached from the settings document, with whitespace kept.
				var xe = e.Element("callxml");
				if (xe != null)
					r._callxmlScript =
						XDocument.Parse(xe.ToString(SaveOptions.None),
							LoadOptions.PreserveWhitespace).Root;
			}
			catch (Exception ex)
			{
				// The new message embeds the whole offending element so the broken entry can be
				// found in the settings.
				throw new Exception($"can not load entity from XML {e}: {ex.Message}");
			}
		}

		public Esme(Esmes esmes)
		{
			_esmes = esmes;
		}

		public Esme()
		{
		}
	}

	public class EsmeConnection : IDataElementForHtmlTable
	{
		/// <summary>
		/// Null when built with the parameterless constructor, and every other member reads it.
		/// </summary>
		private readonly Solsanex.SMPP.SmppServerClient _client;

		public EsmeConnection()
		{
		}

		public EsmeConnection(Solsanex.SMPP.SmppServerClient client)
		{
			_client = client;
		}

		/// <summary>
		/// Example: 120 requests, 1.5 per second and 0.8 on average read as 'total:120, per sec:
		/// 1.50, avg per sec: 0.800'.
		/// </summary>
		public string StatsStr =>
			$"total:{_client.Metrics.Received.Requests.Total}, " +
			$"per sec: {_client.Metrics.Received.Requests.PerSecond:0.00}, " +
			$"avg per sec: {_client.Metrics.Received.Requests.AvgPerSecond:0.000}";

		public string RemoteEndpointStr => _client.RemoteEndPoint.ToString();

		string IDataElementForHtmlTable.HtmlTableHeader =>
			string.Format(("<tr><th>Remote IP:port</th><th>Requests statistics</th></tr>"))
				.RenderHtmlPlaceholders(null, true);

		string IDataElementForHtmlTable.HtmlTableRow =>
			string.Format(("<tr><td>{0}</td><td>{1}</td></tr>"),
				HttpUtility.HtmlEncode(_client.RemoteEndPoint.ToString2()),
				HttpUtility.HtmlEncode(StatsStr));

		/// <summary>
		/// The row id uses RemoteEndPoint.ToString, while the visible cell uses ToString2.
		/// </summary>
		string IDataElementForHtmlTable.Id => _client.RemoteEndPoint.ToString();
	}
}
