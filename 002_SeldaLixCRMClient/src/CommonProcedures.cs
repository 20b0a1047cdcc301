/*
 * Shared HTTP helpers that send JSON or binary bodies to the CRM service and turn each reply into
 * an ApiResult or a derived type. The synchronous GetRequest and PostRequest return the result
 * directly. The async variants deliver it once through a callback from the WebClient completion
 * event. Before every request, process-wide ServicePointManager state is set: the certificate
 * validation callback and the allowed TLS versions. Failures become error results instead of
 * exceptions: network failures set HttpTransportError, while an unparsable or null JSON body gives
 * an error with that flag unset.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SeldaLix.CRM.Client.Models;

namespace SeldaLix.CRM.Client
{
	internal static class CommonProcedures
	{
		/// <summary>
		/// For a certificate whose subject contains the service domain, the issuer must contain one
		/// expected name and must not contain a debugging proxy's name. Every certificate that gets
		/// past those checks passes only when the platform reported no policy errors.
		/// </summary>
		private static bool ServerCertificateValidationCallback (
			object sender,
			X509Certificate certificate,
			X509Chain chain,
			SslPolicyErrors sslPolicyErrors)
		{
			if (certificate.Subject.Contains ("vendor.example")) {
				// When debugging over Fiddler2

				if (certificate.Issuer.ToLower ().Contains ("fiddler")) {
					return false;
				}

				// Always must be valid certificates

				if (!certificate.Issuer.ToLower ().Contains ("rapidssl")) {
					return false;
				}
			}

			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// ServicePointManager settings apply to the whole application domain, so they also affect
		/// unrelated HttpWebRequest and WebClient traffic. They are reapplied before each request.
		/// </summary>
		private static void ConfigureServicePointManager ()
		{
			ServicePointManager.ServerCertificateValidationCallback =
				ServerCertificateValidationCallback;

			ServicePointManager.SecurityProtocol =
				SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		}

		internal static ApiResult PostRequest (string url, string postData)
		{
			try {
				ConfigureServicePointManager ();

				byte[] sentData = Encoding.UTF8.GetBytes (postData);

				HttpWebRequest request = (HttpWebRequest)WebRequest.Create (url);

				request.Method = "POST";
				request.ContentType = "application/json";
				// The length is the UTF-8 byte count, not the string length; "é" is one char but
				// two bytes.
				request.ContentLength = sentData.Length;

				using (Stream stream = request.GetRequestStream ()) {
					stream.Write (sentData, 0, sentData.Length);
				}

				// GetResponse throws a WebException for error statuses such as 404 or 500. Those
				// reach the outer catch as transport errors, so the OK check below only separates
				// success from other non-throwing codes.
				var response = (HttpWebResponse)request.GetResponse ();

				if (response.StatusCode == HttpStatusCode.OK) {

					using (var streamReader = new StreamReader (response.GetResponseStream ())) {

						string receivedText = streamReader.ReadToEnd ();

						try {
							var gotResult =
								NewtonsoftInternal.Json.JsonConvert
								.DeserializeObject<ApiResult> (receivedText);

							// A null deserialization result and a parse exception both fall
							// through to "Invalid response", which leaves HttpTransportError
							// false.
							if (gotResult != null) {
								return gotResult;
							}
						} catch {
						}
					}

					return ApiResult.Error ("Invalid response");
				}

				return ApiResult.Error (string.Format ("Response code: {0} ({1})"
					, response.StatusCode, response.StatusDescription)
					, httpTransportError: true);
			} catch (Exception ex) {
				return ApiResult.Error (ex.Message, httpTransportError: true);
			}
		}

		/// <summary>
		/// Collapses the result to its success flag and drops the error text.
		/// </summary>
		internal static bool PostRequest_return_bool (
			string url
			, string postData
		)
		{
			return PostRequest (url, postData).Succeeded;
		}

		internal static void PostRequestAsync<TApiResult>(
			string url, string postData, Action<TApiResult> cb
		) where TApiResult : ApiResult, new()
		{
			try {
				ConfigureServicePointManager ();

				using (var client = CreateWebClient ()) {

					client.Headers.Add ("Content-Type", "application/json");

					// The handler picks exactly one outcome for cb: the transport error, the
					// deserialized result, or "Invalid JSON response". Each cb call is wrapped so
					// an exception from cb cannot escape the event handler.
					client.UploadStringCompleted += (object sender, UploadStringCompletedEventArgs args) => {
						try {

							if (args.Error != null) {

								try {
									cb (ApiResult.Error<TApiResult> (
										args.Error.Message, httpTransportError: true));
								} catch {
								}

								return;
							}

							try {
								var gotResult =
									NewtonsoftInternal.Json.JsonConvert.DeserializeObject
									<TApiResult> (args.Result);

								if (gotResult != null) {
									try {
										cb (gotResult);
									} catch {
									}
									// Returning here keeps the fallback error callback from firing
									// after a result was delivered, even if cb itself threw.
									return;
								}
							} catch {
							}

							try {
								cb (ApiResult.Error<TApiResult> (
									"Invalid JSON response"));
							} catch {
							}

						} catch {
						}
					};
					client.UploadStringAsync (new Uri (url), postData);
				}
			} catch (Exception ex) {

				// Covers failures before the upload starts, such as a malformed URL in new Uri.
				// Here cb is called without a guard, so an exception it throws reaches the caller.
				cb (ApiResult.Error<TApiResult> (
					ex.Message, httpTransportError: true));
			}
		}


		/// <summary>
		/// Binary variant: it sends raw bytes as application/octet-stream and decodes the reply
		/// bytes as UTF-8 before parsing. The outcome rules match the string overload.
		/// </summary>
		internal static void PostRequestAsync<TApiResult>(
			string url, byte[] postData, Action<TApiResult> cb
		) where TApiResult : ApiResult, new()
		{
			try {
				ConfigureServicePointManager ();

				using (var client = CreateWebClient ()) {

					client.Headers.Add ("Content-Type", "application/octet-stream");

					client.UploadDataCompleted += (object sender, UploadDataCompletedEventArgs args) => {
						try {

							if (args.Error != null) {

								try {
									cb (ApiResult.Error<TApiResult> (
										args.Error.Message, httpTransportError: true));
								} catch {
								}

								return;
							}

							try {
								var gotResult =
									NewtonsoftInternal.Json.JsonConvert.DeserializeObject
									<TApiResult> (
										Encoding.UTF8.GetString (args.Result));

								if (gotResult != null) {
									try {
										cb (gotResult);
									} catch {
									}
									return;
								}
							} catch {
							}

							try {
								cb (ApiResult.Error<TApiResult> (
									"Invalid JSON response"));
							} catch {
							}

						} catch {
						}
					};
					client.UploadDataAsync (new Uri (url), postData);
				}
			} catch (Exception ex) {

				cb (ApiResult.Error<TApiResult> (
					ex.Message, httpTransportError: true));
			}
		}

		internal static void PostRequestAsync_return_bool (
			string url
			, string postData
			, Action<bool> cb
		)
		{
			// r is never null here, because the inner method passes either a deserialized non-null
			// result or a freshly built error.
			PostRequestAsync<ApiResult> (url, postData, (r) => {

				cb (r.Succeeded);
			});
		}

		/// <summary>
		/// Follows PostRequest's response handling, but as a plain GET with no body.
		/// </summary>
		internal static ApiResult GetRequest (string url)
		{
			try {
				ConfigureServicePointManager ();

				HttpWebRequest request = (HttpWebRequest)WebRequest.Create (url);

				var response = (HttpWebResponse)request.GetResponse ();

				if (response.StatusCode == HttpStatusCode.OK) {

					using (var streamReader = new StreamReader (response.GetResponseStream ())) {

						string receivedText = streamReader.ReadToEnd ();

						try {
							var gotResult =
								NewtonsoftInternal.Json.JsonConvert
								.DeserializeObject<ApiResult> (receivedText);

							if (gotResult != null) {
								return gotResult;
							}
						} catch {
						}
					}

					return ApiResult.Error ("Invalid response");
				}

				return ApiResult.Error (string.Format ("Response code: {0} ({1})"
					, response.StatusCode, response.StatusDescription)
					, httpTransportError: true);
			} catch (Exception ex) {
				return ApiResult.Error (ex.Message, httpTransportError: true);
			}
		}

		internal static bool GetRequest_return_bool (string url)
		{
			return GetRequest (url).Succeeded;
		}


		internal static WebClient CreateWebClient ()
		{
			var client = new WebClient ();

			client.Encoding = System.Text.Encoding.UTF8;

			// The default system proxy gets the current process identity's credentials, so
			// requests can pass through a proxy that requires authentication.
			var proxy = WebRequest.DefaultWebProxy;

			proxy.Credentials = CredentialCache.DefaultCredentials;

			client.Proxy = proxy;

			return client;
		}

		/// <summary>
		/// GET counterpart of the async posts, using DownloadStringAsync with the same callback
		/// rules.
		/// </summary>
		internal static void GetRequestAsync<TApiResult> (
			string url, Action<TApiResult> cb
		) where TApiResult : ApiResult, new ()
		{
			try {
				ConfigureServicePointManager ();

				using (var client = CreateWebClient ()) {
					client.DownloadStringCompleted += (object sender, DownloadStringCompletedEventArgs args) => {
						try {

							if (args.Error != null) {

								try {
									cb (ApiResult.Error<TApiResult> (
										args.Error.Message, httpTransportError: true));
								} catch {
								}

								return;
							}

							try {
								var gotResult =
									NewtonsoftInternal.Json.JsonConvert.DeserializeObject
									<TApiResult> (args.Result);

								if (gotResult != null) {
									try {
										cb (gotResult);
									} catch {
									}
									return;
								}
							} catch {
							}

							try {
								cb (ApiResult.Error<TApiResult> (
									"Invalid JSON response"));
							} catch {
							}

						} catch {
						}
					};
					client.DownloadStringAsync (new Uri (url));
				}
			} catch (Exception ex) {

				cb (ApiResult.Error<TApiResult> (
					ex.Message, httpTransportError: true));
			}
		}
	}

}
