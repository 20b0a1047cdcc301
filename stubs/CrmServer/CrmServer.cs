// Stand-in for the vendor's CRM / licence web API that SeldaLix.CRM.Client calls (the main CRM host, the
// "crm.vendor.example/API" host and the two backup SeldaLixCrmGetLicenseRights.ashx hosts), served on 127.0.0.1
// over plain HTTP. It keeps the instances, log messages, opinions, HTML statuses and backed-up files it receives
// and answers from them, in the client's ApiResult JSON shape. As a licence server it always refuses: licence
// rights, instance rights and trial requests get a refusal, and the backup .ashx path answers 403.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SeldaLix.Stubs.CrmServer
{
	public class CrmServer : IDisposable
	{
		public class Instance
		{
			public string ProductApiKey, InstanceId, Email, FirstName, LastName, CompanyKey, HardwareId, Environment;
		}

		public readonly Dictionary<string, Instance> Instances = new Dictionary<string, Instance> ();
		public readonly List<JObject> LogMessages = new List<JObject> ();
		public readonly List<JObject> Opinions = new List<JObject> ();
		public readonly Dictionary<string, JObject> HtmlStatuses = new Dictionary<string, JObject> ();
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]> ();
		/// <summary>The path of every request received, in order.</summary>
		public readonly List<string> Requests = new List<string> ();

		public Action<string> Trace;
		public readonly int Port;
		public string BaseUrl => "http://127.0.0.1:" + Port + "/";

		readonly HttpListener _listener = new HttpListener ();
		readonly Thread _thread;

		/// <param name="port">0 picks a free port.</param>
		public CrmServer (int port = 0)
		{
			if (port == 0) {
				var probe = new TcpListener (IPAddress.Loopback, 0);
				probe.Start ();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop ();
			}
			Port = port;
			_listener.Prefixes.Add (BaseUrl);
			_listener.Start ();
			_thread = new Thread (Serve) { IsBackground = true, Name = "CrmServer" };
			_thread.Start ();
		}

		public void Dispose ()
		{
			_listener.Close ();
		}

		void Serve ()
		{
			while (true) {
				HttpListenerContext context;
				try {
					context = _listener.GetContext ();
				} catch {
					return;
				}
				try {
					Handle (context);
				} catch (Exception ex) {
					Trace?.Invoke ("error: " + ex.Message);
				}
			}
		}

		void Handle (HttpListenerContext context)
		{
			var request = context.Request;
			var path = request.Url.AbsolutePath;
			var raw = request.RawUrl;
			var query = HttpUtility.ParseQueryString (raw.Contains ("?") ? raw.Substring (raw.IndexOf ('?') + 1) : "");
			byte[] body;
			using (var ms = new MemoryStream ()) {
				request.InputStream.CopyTo (ms);
				body = ms.ToArray ();
			}

			int status = 200;
			object answer;
			lock (this) {
				Requests.Add (path);
				try {
					answer = Answer (path, query, body, ref status);
				} catch (Exception ex) {
					status = 400;
					answer = Refuse ("Bad request: " + ex.Message);
				}
			}

			var text = JsonConvert.SerializeObject (answer);
			Trace?.Invoke (request.HttpMethod + " " + path + " -> " + status + " " + text);
			var bytes = Encoding.UTF8.GetBytes (text);
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write (bytes, 0, bytes.Length);
			context.Response.Close ();
		}

		static object Ok (string resultText = null) => new { Succeeded = true, ResultText = resultText };
		static object Refuse (string errorText) => new { Succeeded = false, ErrorText = errorText };

		object Answer (string path, System.Collections.Specialized.NameValueCollection q, byte[] body, ref int status)
		{
			const string api = "/API/SoftwareProductInstances/";
			switch (path) {
			case api + "Register": {
				var i = new Instance {
					ProductApiKey = q["productApiKey"], Email = q["softwareProductUserEmail"],
					FirstName = q["softwareProductUserFirstName"], LastName = q["softwareProductUserLastName"],
					CompanyKey = q["softwareProductUserCompanyKey"], HardwareId = q["hardwareId"],
					Environment = q["environmentParameters"],
					InstanceId = q["softwareInstanceIdPrefix"] + Guid.NewGuid ().ToString ("N")
				};
				if (string.IsNullOrEmpty (i.ProductApiKey) || string.IsNullOrEmpty (i.Email))
					return Refuse ("productApiKey and softwareProductUserEmail are required");
				Instances[i.InstanceId] = i;
				return Ok (i.InstanceId);
			}
			case api + "RegisterInTrialMode":
				return Refuse ("Trial mode is not available");
			case api + "RegisterPurchasedFreeTrial":
				return Refuse ("No payment found for this trial");
			case "/ProductLicenses/RequestLicenseRights":
				return Refuse ("No licence rights for this instance");
			case "/ProductLicenses/InstanceRightsAdminRequest":
				return Refuse ("No instance rights for this administrator");
			case "/SeldaLixCrmGetLicenseRights.ashx":
				status = 403;
				return Refuse ("No licence rights for this instance");
			case api + "Modify":
				return Modify (Find (q["productApiKey"], q["softwareProductInstanceId"]), q["modifiedParameter"], q["value"]);
			case api + "GetEmail": {
				var i = Find (q["productApiKey"], q["softwareInstanceId"]);
				return i == null ? Refuse ("Unknown instance") : Ok (i.Email);
			}
			case api + "GetUserData": {
				var i = Find (q["productApiKey"], q["softwareInstanceId"]);
				return i == null ? Refuse ("Unknown instance") : Ok (JsonConvert.SerializeObject (new {
					i.Email, i.CompanyKey, i.FirstName, i.LastName
				}));
			}
			case api + "BackupFile": {
				var id = q["softwareProductInstanceId"];
				if (!Instances.ContainsKey (id ?? ""))
					return Refuse ("Unknown instance");
				Files[id + "/" + q["fileName"]] = body;
				return Ok (body.Length.ToString ());
			}
			case "/API/Opinions/Give": {
				var opinion = Json (body);
				opinion["Id"] = Opinions.Count + 1;
				Opinions.Add (opinion);
				return Ok (opinion["Id"].ToString ());
			}
			case api + "ReportGenericHtmlStatus": {
				var report = Json (body);
				var id = (string)report["InstanceId"];
				if (!Instances.ContainsKey (id ?? ""))
					return Refuse ("Unknown instance");
				HtmlStatuses[id] = report;
				return Ok ();
			}
			case api + "ClearGenericHtmlStatus": {
				var id = q["softwareProductInstanceId"];
				if (!Instances.ContainsKey (id ?? ""))
					return Refuse ("Unknown instance");
				HtmlStatuses.Remove (id);
				return Ok ();
			}
			case api + "WriteLogMessage":
				return SaveLogs (q["softwareProductInstanceId"], new JObject {
					["Message"] = q["messageText"], ["MessageType"] = 0, ["TimeMark"] = DateTime.UtcNow
				});
			case api + "SaveLogMessage": {
				var message = Json (body);
				return SaveLogs ((string)message["InstanceId"], message);
			}
			case api + "SaveLogList": {
				var list = Json (body);
				var logs = new List<JObject> ();
				foreach (JObject message in (JArray)list["Logs"] ?? new JArray ())
					logs.Add (message);
				return SaveLogs ((string)list["InstanceId"], logs.ToArray ());
			}
			}
			status = 404;
			return Refuse ("Not found: " + path);
		}

		Instance Find (string productApiKey, string instanceId)
		{
			Instance i;
			return Instances.TryGetValue (instanceId ?? "", out i) && i.ProductApiKey == productApiKey ? i : null;
		}

		object Modify (Instance i, string parameter, string value)
		{
			if (i == null)
				return Refuse ("Unknown instance");
			switch (parameter) {
			case "UserData":
				var data = JObject.Parse (value);
				i.Email = (string)data["Email"] ?? i.Email;
				i.CompanyKey = (string)data["CompanyKey"] ?? i.CompanyKey;
				i.FirstName = (string)data["FirstName"] ?? i.FirstName;
				i.LastName = (string)data["LastName"] ?? i.LastName;
				return Ok ();
			case "Company":
				i.CompanyKey = value;
				return Ok ();
			case "Environment":
				i.Environment = value;
				return Ok ();
			case "HardwareId":
				var pair = JObject.Parse (value);
				if ((string)pair["OldValue"] != i.HardwareId)
					return Refuse ("The old hardware id does not match");
				i.HardwareId = (string)pair["NewValue"];
				return Ok ();
			}
			return Refuse ("Unknown parameter: " + parameter);
		}

		object SaveLogs (string instanceId, params JObject[] messages)
		{
			if (!Instances.ContainsKey (instanceId ?? ""))
				return Refuse ("Unknown instance");
			foreach (var message in messages) {
				message["InstanceId"] = instanceId;
				LogMessages.Add (message);
			}
			return Ok ();
		}

		static JObject Json (byte[] body) => JObject.Parse (Encoding.UTF8.GetString (body));
	}
}
