/*
 * Sends log messages for a software product instance to the CRM service in three ways. It can use
 * a GET with the text in the query string, a JSON POST of one LogMessage (synchronous or async),
 * or a JSON POST of a LogListUnit batch. The synchronous POST methods turn every failure into an
 * "Invalid response format" error. The async one goes through CommonProcedures and keeps its
 * transport-error flag.
 */
using System;
using System.IO;
using System.Net;
using SeldaLix.CRM.Client.Models;
using System.Text;

namespace SeldaLix.CRM.Client
{
	public class Logger
	{
		public static string GetUrl =>
			CrmSettings.Url ("https://crm.vendor.example/API/SoftwareProductInstances/WriteLogMessage");
		public static string PostUrl =>
			CrmSettings.Url ("https://crm.vendor.example/API/SoftwareProductInstances/SaveLogMessage");
		public static string ListUrl =>
			CrmSettings.Url ("https://crm.vendor.example/API/SoftwareProductInstances/SaveLogList");

		/// <summary>
		/// Only a bad or null response body yields false here. Exceptions from creating or sending
		/// the request are not caught, so network errors and error statuses throw to the caller.
		/// </summary>
		public static bool Save (string message, string softwareProductInstanceId)
		{
			bool result = false;

			// The message travels in the query string, escaped so that & or = inside it stays part
			// of the value.
			using (var r = new StreamReader (
					WebRequest.Create (
						GetUrl + "?softwareProductInstanceId="
					+ Uri.EscapeDataString (softwareProductInstanceId)
					+ "&messageText=" + Uri.EscapeDataString (message))
					.GetResponse ().GetResponseStream ()
				)) {

				string receivedText = r.ReadToEnd ();

				try {
					var gotResult =
						NewtonsoftInternal.Json.JsonConvert
						.DeserializeObject<ApiResult> (receivedText);

					if (gotResult != null) {
						result = gotResult.Succeeded;
					}
				} catch {
				}
			}

			return result;
		}

		/// <summary>
		/// Returns true only when the server answered with Succeeded true; the error text is
		/// dropped.
		/// </summary>
		public static bool Save (LogMessage unit)
		{
			return SaveLog (unit).Succeeded;
		}

		public static ApiResult SaveLog (LogMessage unit)
		{
			try {
				byte[] sendingBuffer =
					Encoding.UTF8.GetBytes (unit.ToJson ());

				HttpWebRequest req =
					(HttpWebRequest)WebRequest.Create (PostUrl);

				req.Method = "POST";
				req.ContentType = "application/json";
				req.ContentLength = sendingBuffer.Length;

				using (Stream stream = req.GetRequestStream ()) {
					stream.Write (sendingBuffer, 0, sendingBuffer.Length);
				}

				using (var streamReader = new StreamReader (
					req.GetResponse ().GetResponseStream ()
				)) {

					string receivedText = streamReader.ReadToEnd ();

					try {
						var gotResult =
							NewtonsoftInternal.Json.JsonConvert.DeserializeObject
							<ApiResult> (receivedText);

						if (gotResult != null) {
							return gotResult;
						}
					} catch {
					}

					return ApiResult.Error ("Invalid response format");
				}

			} catch {
				return ApiResult.Error ("Invalid response format");
			}
		}

		/// <summary>
		/// Non-blocking: cb receives the result, with HttpTransportError set for network failures
		/// that SaveLog would report as a format error.
		/// </summary>
		public static void PostLogMessageAsync (LogMessage unit, Action<ApiResult> cb)
		{
			CommonProcedures.PostRequestAsync<ApiResult> (PostUrl,
				unit.ToJson (), cb);
		}


		/// <summary>
		/// Same request and error mapping as SaveLog, but it posts the whole batch to the list
		/// endpoint.
		/// </summary>
		public static ApiResult SaveLogList (LogListUnit unit)
		{
			try {
				byte[] sendingBuffer =
					Encoding.UTF8.GetBytes (unit.ToJson ());

				HttpWebRequest req =
					(HttpWebRequest)WebRequest.Create (ListUrl);

				req.Method = "POST";
				req.ContentType = "application/json";
				req.ContentLength = sendingBuffer.Length;

				using (Stream stream = req.GetRequestStream ()) {
					stream.Write (sendingBuffer, 0, sendingBuffer.Length);
				}

				using (var streamReader = new StreamReader (
					req.GetResponse ().GetResponseStream ()
				)) {

					string receivedText = streamReader.ReadToEnd ();

					try {
						var gotResult =
							NewtonsoftInternal.Json.JsonConvert.DeserializeObject
							<ApiResult> (receivedText);

						if (gotResult != null) {
							return gotResult;
						}
					} catch {
					}

					return ApiResult.Error ("Invalid response format");
				}

			} catch {
				return ApiResult.Error ("Invalid response format");
			}
		}
	}
}
