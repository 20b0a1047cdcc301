/*
 * Result shape shared by the CRM API calls: a success flag, a flag that separates network or HTTP
 * failures from errors the server reports, and error or result text. Static factories build the
 * usual failure, success and informational results.
 */
namespace SeldaLix.CRM.Client
{
	namespace Models
	{
		using NewtonsoftInternal.Json;

		public class ApiResult
		{
			public bool Succeeded { get; set; }
			public bool HttpTransportError { get; set; }
			public string ErrorText { get; set; }
			public string ResultText { get; set; }

			public static ApiResult Error(string errorText, bool httpTransportError = false)
			{
				return new ApiResult {
					Succeeded = false,
					ErrorText = errorText,
					HttpTransportError = httpTransportError
				};
			}

			/// <summary>
			/// Lets derived result types with extra payload be built as failures. The new()
			/// constraint is what allows TApiResult to be constructed here.
			/// </summary>
			public static TApiResult Error<TApiResult>(string errorText,
				bool httpTransportError = false
			) where TApiResult : ApiResult, new ()
			{
				var aresult = new TApiResult ();

				aresult.Succeeded = false;
				aresult.ErrorText = errorText;
				aresult.HttpTransportError = httpTransportError;

				return aresult;
			}

			public static ApiResult Ok ()
			{
				return new ApiResult {
					Succeeded = true
				};
			}

			public static ApiResult Info (string text)
			{
				return new ApiResult {
					Succeeded = true,
					ResultText = text
				};
			}

		}
	}
}
