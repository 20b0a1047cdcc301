using System;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Client of the call-centre (VCC) JSON API: requests go to the URL in setting VccApiUrl plus the
	/// API name (get_agent, dtmf_received, agent_answered, call_ended, agent_registered); the
	/// callbacks run on the shared processor.
	/// </summary>
	public static class VccClientProcedures
	{
		private static long _apiRequestId;

		private static readonly DateTime _unixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static bool VccIsEnabled
		{
			get { return !string.IsNullOrEmpty(StaticObjects.GetSettingsStringValue(SettingsNames.VccApiUrl)); }
		}

		/// <summary>
		/// 1, 2, 3, ... for the requests of this process.
		/// </summary>
		public static long GetApiRequestId()
		{
			return Interlocked.Increment(ref _apiRequestId);
		}

		/// <summary>
		/// Now as milliseconds since 1970-01-01 UTC (a JSON number).
		/// </summary>
		public static string GetApiRequestTime()
		{
			return ((long)(DateTime.UtcNow - _unixEpochUtc).TotalMilliseconds).ToString(StaticObjects.CultureInfoEnUs);
		}

		private static Uri GetApiUri(string apiNameAndQuery)
		{
			string baseUrl = StaticObjects.GetSettingsStringValue(SettingsNames.VccApiUrl);
			if (string.IsNullOrEmpty(baseUrl))
			{
				throw new CallXmlException("VCC API URL is not set: setting " + SettingsNames.VccApiUrl);
			}
			if (!baseUrl.EndsWith("/"))
			{
				baseUrl += "/";
			}
			return new Uri(baseUrl + apiNameAndQuery);
		}

		/// <summary>
		/// GET; the callback (may be null) runs when the request has ended, whatever its outcome
		/// (failures are logged).
		/// </summary>
		public static void SendHttpGet(object logObject, string apiNameAndQuery, Action callback)
		{
			var client = new WebClient();
			client.DownloadStringCompleted += (s, e) =>
			{
				client.Dispose();
				if (e.Error != null)
				{
					Logs.WriteToLog(LogModule.callxml, logObject, LogLevel.Error, "VCC API request '{0}' failed: {1}", apiNameAndQuery, e.Error.Message);
				}
				else if (Logs.LogLevel_flag_debug)
				{
					Logs.WriteToLog(LogModule.callxml, logObject, LogLevel.Debug, "VCC API request '{0}' returned: {1}", apiNameAndQuery, e.Result);
				}
				if (callback != null)
				{
					StaticObjects.Processor.Enqueue(callback);
				}
			};
			client.DownloadStringAsync(GetApiUri(apiNameAndQuery));
		}

		/// <summary>
		/// POST of a JSON body; the callback gets the JSON object answered, or null when the request
		/// or the answer failed (logged).
		/// </summary>
		public static void SendHttpPost(CallXmlSession session, string apiName, string jsonBody, Action<JObject> callback)
		{
			var client = new WebClient();
			client.Headers[HttpRequestHeader.ContentType] = "application/json";
			client.Encoding = Encoding.UTF8;
			client.UploadStringCompleted += (s, e) =>
			{
				client.Dispose();
				JObject result = null;
				try
				{
					if (e.Error != null)
					{
						throw e.Error;
					}
					if (Logs.LogLevel_flag_debug)
					{
						Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "VCC API request '{0}' returned: {1}", apiName, e.Result);
					}
					result = JObject.Parse(e.Result);
				}
				catch (Exception exc)
				{
					Logs.WriteToLog(LogModule.callxml, session, LogLevel.Error, "VCC API request '{0}' failed: {1}", apiName, exc.Message);
				}
				StaticObjects.Processor.Enqueue(() => callback(result));
			};
			if (Logs.LogLevel_flag_debug)
			{
				Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "sending VCC API request '{0}': {1}", apiName, jsonBody);
			}
			client.UploadStringAsync(GetApiUri(apiName), "POST", jsonBody);
		}
	}
}
