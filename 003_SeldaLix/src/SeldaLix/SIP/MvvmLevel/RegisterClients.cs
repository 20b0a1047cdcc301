using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;

namespace SeldaLix
{
	/// <summary>
	/// The SIP tester's UAC registrations (the settings' UacRegistrations element and the ones the
	/// CLI loads from CSV): one RegisterClient each, with the calls that use it.
	/// </summary>
	public class RegisterClients : IDisposable
	{
		/// <summary>
		/// A SIP address as the registrations give it: host[:port][;transport=udp|tcp|tls].
		/// </summary>
		public class RegistrationUri
		{
			public string Host { get; set; }
			public int Port { get; set; }
			public string Transport { get; set; }

			public static RegistrationUri Parse(string s)
			{
				var r = new RegistrationUri { Port = 5060 };
				if (string.IsNullOrEmpty(s))
					return r;
				s = s.Trim();
				if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
					s = s.Substring(4);
				var parts = s.Split(';');
				foreach (var p in parts.Skip(1))
					if (p.StartsWith("transport=", StringComparison.OrdinalIgnoreCase))
						r.Transport = p.Substring("transport=".Length).ToLowerInvariant();
				var hostPort = parts[0];
				int at = hostPort.LastIndexOf('@');
				if (at >= 0)
					hostPort = hostPort.Substring(at + 1);
				int colon = hostPort.LastIndexOf(':');
				if (colon > 0 && !hostPort.EndsWith("]"))
				{
					r.Port = int.Parse(hostPort.Substring(colon + 1), CultureInfo.InvariantCulture);
					hostPort = hostPort.Substring(0, colon);
				}
				r.Host = hostPort;
				return r;
			}
		}

		public class RegistrationInfo
		{
			public bool Enable { get; set; } = true;
			public string User { get; set; }
			public string AuthUser { get; set; }
			public string Password { get; set; }
			public RegistrationUri ServerUri { get; set; } = new RegistrationUri();
			public RegistrationUri ServerUriForCalls { get; set; } = new RegistrationUri();
			public RegistrationUri ProxyUri { get; set; } = new RegistrationUri();
			public int LocalSipPort { get; set; }
			public string ContactHeaderFormat { get; set; }
			public bool UseAsCaller { get; set; } = true;
			public bool UseAsCalled { get; set; } = true;
			public bool SingleChannel { get; set; }
			public int ExpiresS { get; set; } = 3600;

			public bool IsUsedBySipCall(SipCall call)
			{
				return call.CallerId.User == User || call.CalledId.User == User;
			}

			/// <summary>
			/// In SRV failover mode a registration is one of several servers of a domain: a
			/// call uses it when it goes to its user at its server.
			/// </summary>
			public bool IsUsedBySipCall_SrvUacFailoverMode(SipCall call)
			{
				return IsUsedBySipCall(call) && (call.CalledId.Host == ServerUri.Host || call.CallerId.Host == ServerUri.Host);
			}

			public XElement ToXml()
			{
				return new XElement("registration",
					new XAttribute("enable", Enable),
					new XAttribute("user", User ?? ""),
					new XAttribute("authUser", AuthUser ?? ""),
					new XAttribute("password", StaticObjects.EncryptDemoEventMessage(Password ?? "")),
					new XAttribute("server", ServerUri.Host == null ? "" : ServerUri.Host + ":" + ServerUri.Port + (ServerUri.Transport == null ? "" : ";transport=" + ServerUri.Transport)),
					new XAttribute("serverForCalls", ServerUriForCalls.Host == null ? "" : ServerUriForCalls.Host + ":" + ServerUriForCalls.Port),
					new XAttribute("proxy", ProxyUri.Host == null ? "" : ProxyUri.Host + ":" + ProxyUri.Port),
					new XAttribute("localSipPort", LocalSipPort),
					new XAttribute("contactHeaderFormat", ContactHeaderFormat ?? ""),
					new XAttribute("useAsCaller", UseAsCaller),
					new XAttribute("useAsCalled", UseAsCalled),
					new XAttribute("singleChannel", SingleChannel),
					new XAttribute("expiresS", ExpiresS));
			}

			public static RegistrationInfo FromXml(XElement e)
			{
				var serverForCalls = (string)e.Attribute("serverForCalls");
				var proxy = (string)e.Attribute("proxy");
				return new RegistrationInfo
				{
					Enable = (bool?)e.Attribute("enable") ?? true,
					User = (string)e.Attribute("user"),
					AuthUser = (string)e.Attribute("authUser"),
					Password = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("password")),
					ServerUri = RegistrationUri.Parse((string)e.Attribute("server")),
					ServerUriForCalls = string.IsNullOrEmpty(serverForCalls) ? new RegistrationUri() : RegistrationUri.Parse(serverForCalls),
					ProxyUri = string.IsNullOrEmpty(proxy) ? new RegistrationUri() : RegistrationUri.Parse(proxy),
					LocalSipPort = (int?)e.Attribute("localSipPort") ?? 0,
					ContactHeaderFormat = (string)e.Attribute("contactHeaderFormat"),
					UseAsCaller = (bool?)e.Attribute("useAsCaller") ?? true,
					UseAsCalled = (bool?)e.Attribute("useAsCalled") ?? true,
					SingleChannel = (bool?)e.Attribute("singleChannel") ?? false,
					ExpiresS = (int?)e.Attribute("expiresS") ?? 3600,
				};
			}
		}

		public class RegisterClient : IRegisterClientEventHandler
		{
			public RegisterClient(RegistrationInfo registrationInfo)
			{
				RegistrationInfo = registrationInfo;
				StatusText = "not registered";
			}

			public RegistrationInfo RegistrationInfo { get; private set; }
			/// <summary>
			/// Calls that use this registration now (counted by the caller when it picks one).
			/// </summary>
			public int CallsCount { get; set; }
			public StatusCode Status { get; private set; }
			public string StatusText { get; private set; }
			public bool IsRegistered { get { return Status == StatusCode.OK; } }
			/// <summary>
			/// Calls leave the registration out until this time (MainViewModel.DateTimeNowNonInterrupted).
			/// </summary>
			public DateTime? DisabledUntilThisTime { get; set; }
			/// <summary>
			/// The engine's id of the registration's SIP user agent (calls made through it name it).
			/// </summary>
			public int ExtensionId { get; set; }
			/// <summary>
			/// Set when the registrar is a domain whose servers come from DNS SRV records.
			/// </summary>
			public SrvUacFailoverManager SrvUacFailoverManager { get; set; }

			public void OnStatusChanged(StatusCode status, string causeText)
			{
				Status = status;
				StatusText = causeText;
				Logs.WriteToLog(LogModule.ssk, RegistrationInfo.User, LogLevel.Info, "UAC registration status: {0} {1}", status, causeText);
			}
		}

		private const string SettingsElementName = "UacRegistrations";

		private readonly SipModule _sipModule;
		private readonly object _lock = new object();
		private List<RegisterClient> _clients = new List<RegisterClient>();

		public RegisterClients(SipModule sipModule, XElement settingsRoot)
		{
			_sipModule = sipModule;
			ApplySettings(settingsRoot);
		}

		/// <summary>
		/// The clients now (a copy).
		/// </summary>
		public List<RegisterClient> Clients
		{
			get
			{
				lock (_lock)
					return _clients.ToList();
			}
		}

		/// <summary>
		/// Reads the registrations of the settings (element UacRegistrations) and of the running
		/// program (MainViewModel.UacRegistrations, e.g. the CLI's CSV file).
		/// </summary>
		public void ApplySettings(XElement settingsRoot)
		{
			var infos = new List<RegistrationInfo>();
			var e = settingsRoot == null ? null : settingsRoot.Element(SettingsElementName);
			if (e != null)
				infos.AddRange(e.Elements("registration").Select(RegistrationInfo.FromXml));
			var vm = MainViewModel.Instance;
			if (vm != null && vm.UacRegistrations != null)
				infos.AddRange(vm.UacRegistrations.Select(x => x.RegistrationInfo));
			StopRegistrations();
			lock (_lock)
				_clients = infos.Select(x => new RegisterClient(x)).ToList();
			foreach (var c in Clients.Where(c => c.RegistrationInfo.Enable))
			{
				var r = c.RegistrationInfo;
				try
				{
					_sipModule.MG.StartRegistration(c, r.User, r.AuthUser, r.Password, r.ServerUri.Host, r.ServerUri.Port, r.ExpiresS);
				}
				catch (Exception exc)
				{
					c.OnStatusChanged(StatusCode.ServiceUnavailable, exc.Message);
				}
			}
		}

		void StopRegistrations()
		{
			if (!_sipModule.MgIsCreated)
				return;
			foreach (var c in Clients)
				_sipModule.MG.StopRegistration(c);
		}

		/// <summary>
		/// The credentials of the registration at the call's host (and user, if it names one).
		/// </summary>
		public void TryGetCredentialsForCall(SipCallUri targetUri, ref string authUserName, ref string authPassword)
		{
			var host = targetUri.Host;
			var user = targetUri.User;
			var c = Clients.FirstOrDefault(x => x.RegistrationInfo.ServerUri.Host == host && x.RegistrationInfo.User == user)
				?? Clients.FirstOrDefault(x => x.RegistrationInfo.ServerUri.Host == host);
			if (c == null)
				return;
			authUserName = string.IsNullOrEmpty(c.RegistrationInfo.AuthUser) ? c.RegistrationInfo.User : c.RegistrationInfo.AuthUser;
			authPassword = c.RegistrationInfo.Password;
		}

		/// <summary>
		/// Leaves the registration of the user (or of the server address) out of calls for maxTime.
		/// </summary>
		public void DisableRegistration(string sourceId, TimeSpan maxTime)
		{
			var until = MainViewModel.Instance.DateTimeNowNonInterrupted + maxTime;
			lock (_lock)
				foreach (var c in _clients.Where(x => x.RegistrationInfo.User == sourceId || x.RegistrationInfo.ServerUri.Host == sourceId))
					c.DisabledUntilThisTime = until;
		}

		/// <summary>
		/// One line per registration with its status; success when every enabled registration is registered.
		/// </summary>
		public void GetStatus(out string text, out bool success)
		{
			var clients = Clients.Where(c => c.RegistrationInfo.Enable).ToList();
			success = clients.All(c => c.IsRegistered);
			text = string.Join("; ", clients.Select(c => string.Format("{0}@{1}: {2}", c.RegistrationInfo.User, c.RegistrationInfo.ServerUri.Host, c.StatusText)));
		}

		public void Dispose()
		{
			StopRegistrations();
			lock (_lock)
				_clients.Clear();
		}
	}
}

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// One UAC registration as the GUI and the CSV files hold it. A CSV file has a header line
	/// naming the columns (RegistrarAddress, UserName, AuthUserName, Password, ProxyAddress,
	/// Enable, UseAsCaller, UseAsCalled, SingleChannel, LocalSipPort, ExpiresS); without one
	/// the columns are in that order.
	/// </summary>
	public class UacRegistration : BaseNotify
	{
		private static readonly string[] _defaultColumns = { "RegistrarAddress", "UserName", "AuthUserName", "Password", "ProxyAddress", "Enable", "UseAsCaller", "UseAsCalled", "SingleChannel", "LocalSipPort", "ExpiresS" };

		public string RegistrarAddress { get; set; }
		public string UserName { get; set; }
		public string AuthUserName { get; set; }
		public string Password { get; set; }
		public string ProxyAddress { get; set; }
		public bool Enable { get; set; } = true;
		public bool UseAsCaller { get; set; } = true;
		public bool UseAsCalled { get; set; } = true;
		public bool SingleChannel { get; set; }
		public int LocalSipPort { get; set; }
		public int ExpiresS { get; set; } = 3600;

		public RegisterClients.RegistrationInfo RegistrationInfo
		{
			get
			{
				return new RegisterClients.RegistrationInfo
				{
					Enable = Enable,
					User = UserName,
					AuthUser = AuthUserName,
					Password = Password,
					ServerUri = RegisterClients.RegistrationUri.Parse(RegistrarAddress),
					ProxyUri = string.IsNullOrEmpty(ProxyAddress) ? new RegisterClients.RegistrationUri() : RegisterClients.RegistrationUri.Parse(ProxyAddress),
					UseAsCaller = UseAsCaller,
					UseAsCalled = UseAsCalled,
					SingleChannel = SingleChannel,
					LocalSipPort = LocalSipPort,
					ExpiresS = ExpiresS,
				};
			}
		}

		/// <summary>
		/// Adds a registration for each non-empty line (',' or ';' separated).
		/// </summary>
		public static void LoadFromCsvLines(string[] csvLines, ObservableCollection<UacRegistration> registrations)
		{
			string[] columns = _defaultColumns;
			bool first = true;
			foreach (var line in csvLines)
			{
				if (string.IsNullOrWhiteSpace(line))
					continue;
				var cells = line.Split(line.Contains(";") && !line.Contains(",") ? ';' : ',').Select(x => x.Trim().Trim('"')).ToArray();
				if (first)
				{
					first = false;
					if (cells.Any(c => _defaultColumns.Contains(c, StringComparer.OrdinalIgnoreCase)))
					{
						columns = cells;
						continue;
					}
				}
				var r = new UacRegistration();
				for (int i = 0; i < cells.Length && i < columns.Length; i++)
				{
					var p = typeof(UacRegistration).GetProperties().FirstOrDefault(x => string.Equals(x.Name, columns[i], StringComparison.OrdinalIgnoreCase) && x.CanWrite);
					if (p == null || cells[i] == "")
						continue;
					if (p.PropertyType == typeof(string))
						p.SetValue(r, cells[i]);
					else if (p.PropertyType == typeof(bool))
						p.SetValue(r, cells[i] == "1" || cells[i].Equals("true", StringComparison.OrdinalIgnoreCase) || cells[i].Equals("yes", StringComparison.OrdinalIgnoreCase));
					else if (p.PropertyType == typeof(int))
						p.SetValue(r, int.Parse(cells[i], CultureInfo.InvariantCulture));
				}
				registrations.Add(r);
			}
		}
	}
}
