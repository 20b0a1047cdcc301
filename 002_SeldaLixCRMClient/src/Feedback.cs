/*
 * Posts a product opinion as JSON to the CRM opinions endpoint and returns the server's ApiResult.
 * Every failure, including network errors and error statuses that throw, returns the same "Invalid
 * response format" error with HttpTransportError false.
 */
using System.IO;
using System.Net;
using System.Text;
using SeldaLix.CRM.Client.Models;
using NewtonsoftInternal.Json;

namespace SeldaLix.CRM.Client
{
	public class Feedback
	{
		/// <summary>
		/// Expression-bodied, so CrmSettings.Url is called again on every access.
		/// </summary>
		public static string GiveUrl =>
			CrmSettings.Url ("https://crm.vendor.example/API/Opinions/Give");

		public static ApiResult Give (ProductOpinion sendingData)
		{
			try {
				byte[] sendingBuffer =
					Encoding.UTF8.GetBytes (sendingData.ToJson ());

				HttpWebRequest req =
					(HttpWebRequest)WebRequest.Create (GiveUrl);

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
