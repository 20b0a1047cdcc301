/*
 * Wraps the CRM's software-instance and license endpoints as static calls. Each call builds a
 * query-string URL and hands it to CommonProcedures to perform the request. The synchronous
 * methods check their required arguments first and return an ApiResult error without making a
 * request when one is missing. Optional arguments that are null or empty are left out of the
 * query. The Modify* helpers all go through Modify, passing an enum name as the parameter to
 * change. The license-rights call tries backup URLs in turn, but only when the main request fails
 * at the transport level.
 */
using System;
using SeldaLix.CRM.Client.Models;
using NewtonsoftInternal.Json;

namespace SeldaLix.CRM.Client {
  /// <summary>
  /// Stateless static facade; the only shared state is the read-only serializer settings below.
  /// </summary>
  public class AppInstance {
    /// <summary>
    /// Shared by every JSON-building helper; ignoring nulls means a property left null is omitted
    /// from the JSON instead of being sent as null.
    /// </summary>
    static readonly JsonSerializerSettings _jset = new JsonSerializerSettings {
      NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Only the API key and email are required; each other argument adds its query parameter only
    /// when it is non-empty, so passing null and passing an empty string give the same URL.
    /// </summary>
    public static ApiResult Register(string productApiKey, string userEmail, string userFirstName, string userLastName, string userCompanyKey, string hardwareId, string environmentData, string softwareInstanceIdPrefix) {
      if (string.IsNullOrEmpty(productApiKey)) return ApiResult.Error("Software product ApiKey is required");
      if (string.IsNullOrEmpty(userEmail)) return ApiResult.Error("userEmail is required");

      // The endpoint already ends in "productApiKey=", so the key is appended directly as that
      // parameter's value.
      var url = CrmSettings.Url("https://crm.seldalix.com/API/SoftwareProductInstances/Register?productApiKey=");
      url += productApiKey + "&softwareProductUserEmail=" + Uri.EscapeDataString(userEmail);
      if (!string.IsNullOrEmpty(userFirstName)) url += "&softwareProductUserFirstName=" + Uri.EscapeDataString(userFirstName);
      if (!string.IsNullOrEmpty(userLastName)) url += "&softwareProductUserLastName=" + Uri.EscapeDataString(userLastName);
      if (!string.IsNullOrEmpty(userCompanyKey)) url += "&softwareProductUserCompanyKey=" + Uri.EscapeDataString(userCompanyKey);
      if (!string.IsNullOrEmpty(hardwareId)) url += "&hardwareId=" + Uri.EscapeDataString(hardwareId);
      if (!string.IsNullOrEmpty(softwareInstanceIdPrefix)) url += "&softwareInstanceIdPrefix=" + Uri.EscapeDataString(softwareInstanceIdPrefix);
      if (!string.IsNullOrEmpty(environmentData)) url += "&environmentParameters=" + Uri.EscapeDataString(environmentData);

      return CommonProcedures.GetRequest(url);
    }


    /// <summary>
    /// When baseUrl is given it replaces the default root and the path is concatenated straight
    /// onto it, so it must end with a slash or the path runs into the host.
    /// </summary>
    public static ApiResult RegisterInTrialMode(string productApiKey, string hardwareId, string environmentData, string instanceIdPrefix, string baseUrl = null) {
      if (string.IsNullOrEmpty(productApiKey)) return ApiResult.Error("Software product ApiKey is required");

      var url = (baseUrl ?? CrmSettings.Url("https://crm.seldalix.com/")) + "API/SoftwareProductInstances/RegisterInTrialMode?productApiKey=";
      url += productApiKey;

      if (!string.IsNullOrEmpty(hardwareId)) url += "&hardwareId=" + Uri.EscapeDataString(hardwareId);
      if (!string.IsNullOrEmpty(instanceIdPrefix)) url += "&softwareInstanceIdPrefix=" + Uri.EscapeDataString(instanceIdPrefix);
      if (!string.IsNullOrEmpty(environmentData)) url += "&environmentParameters=" + Uri.EscapeDataString(environmentData);

      return CommonProcedures.GetRequest(url);
    }

    /// <summary>
    /// Besides the key, email and instance id, at least one of company key or payment transaction
    /// id must be present; when both are given, both are sent.
    /// </summary>
    public static ApiResult RegisterPurchasedFreeTrial(string productApiKey, string userEmail, string userFirstName, string userLastName, string userCompanyKey, string paymentTransactionId, string softwareInstanceId) {
      if (string.IsNullOrEmpty(productApiKey)) return ApiResult.Error("Software product ApiKey is required");
      if (string.IsNullOrEmpty(userEmail)) return ApiResult.Error("userEmail is required");
      if (string.IsNullOrEmpty(softwareInstanceId)) return ApiResult.Error("softwareInstanceId is required");
      // Example: company key "" and transaction id "T1" passes this check, and only the
      // paymentTransactionId parameter is added below.
      if (string.IsNullOrEmpty(userCompanyKey) && string.IsNullOrEmpty(paymentTransactionId)) return ApiResult.Error("One of the two parameters, either user company key or payment TransactionId, must be present");

      var url = CrmSettings.Url("https://crm.seldalix.com/API/SoftwareProductInstances/RegisterPurchasedFreeTrial?productApiKey=");
      url += productApiKey + "&softwareProductUserEmail=" + Uri.EscapeDataString(userEmail) + "&softwareInstanceId=" + Uri.EscapeDataString(softwareInstanceId);
      if (!string.IsNullOrEmpty(userFirstName)) url += "&softwareProductUserFirstName=" + Uri.EscapeDataString(userFirstName);
      if (!string.IsNullOrEmpty(userLastName)) url += "&softwareProductUserLastName=" + Uri.EscapeDataString(userLastName);
      if (!string.IsNullOrEmpty(userCompanyKey)) url += "&softwareProductUserCompanyKey=" + Uri.EscapeDataString(userCompanyKey);
      if (!string.IsNullOrEmpty(paymentTransactionId)) url += "&paymentTransactionId=" + Uri.EscapeDataString(paymentTransactionId);

      return CommonProcedures.GetRequest(url);
    }

    /// <summary>
    /// Convenience overload that turns the ApiResult into an out value: on success instanceId
    /// receives ResultText, on failure an exception carrying ErrorText is thrown, so instanceId is
    /// never left unassigned on return.
    /// </summary>
    public static void RegisterInTrialMode(string productApiKey, string hardwareId, string environmentData, string instanceIdPrefix, out string instanceId) {
      // The base URL is fixed to null here, so this overload always uses the default root.
      var result = RegisterInTrialMode(productApiKey, hardwareId, environmentData, instanceIdPrefix, null);
      if (result.Succeeded) instanceId = result.ResultText;
      else throw new Exception("RegisterInTrialMode request failed: " + result.ErrorText);
    }

    /// <summary>
    /// Common path for every Modify* helper; the instance is named by modifiedParameter and the new
    /// value is passed as an escaped string, which may itself be JSON.
    /// </summary>
    public static ApiResult Modify(string productApiKey, string softwareInstanceId, string modifiedParameter, string value) {
      if (string.IsNullOrEmpty(productApiKey)) return ApiResult.Error("Software product ApiKey is required");
      if (string.IsNullOrEmpty(softwareInstanceId)) return ApiResult.Error("softwareInstanceId is required");

      var url = CrmSettings.Url("https://crm.seldalix.com/API/SoftwareProductInstances/Modify?productApiKey=");
      // Empty modifiedParameter or value drops that query parameter entirely, leaving it to the
      // server to handle the omission.
      url += Uri.EscapeDataString(productApiKey) + "&softwareProductInstanceId=" + Uri.EscapeDataString(softwareInstanceId);
      if (!string.IsNullOrEmpty(modifiedParameter)) url += "&modifiedParameter=" + Uri.EscapeDataString(modifiedParameter);
      if (!string.IsNullOrEmpty(value)) url += "&value=" + Uri.EscapeDataString(value);

      return CommonProcedures.GetRequest(url);
    }

    /// <summary>
    /// Packs the four user fields into one JSON value; because of _jset, passing null for a field
    /// omits it from the JSON rather than sending an explicit null.
    /// </summary>
    public static ApiResult ModifyUserData(string productApiKey, string softwareProductInstanceId, string email, string companyKey, string firstName, string lastName) {
      var json = JsonConvert.SerializeObject(new ApiProductUserData { Email = email, CompanyKey = companyKey, FirstName = firstName, LastName = lastName }, Formatting.None, _jset);
      // The enum member's name, not its numeric value, becomes the modifiedParameter text.
      var modifiableParameter = SoftwareProductInstanceModifiableOptions.UserData.ToString();
      return Modify(productApiKey, softwareProductInstanceId, modifiableParameter, json);
    }
    /// <summary>
    /// Sends the company key as the raw value with no JSON wrapping.
    /// </summary>
    public static ApiResult ModifyUserCompany(string productApiKey, string softwareProductInstanceId, string companyKey) {
      var modifiableParameter = SoftwareProductInstanceModifiableOptions.Company.ToString();
      return Modify(productApiKey, softwareProductInstanceId, modifiableParameter, companyKey);
    }
    /// <summary>
    /// Sends the environment description as the raw value with no JSON wrapping.
    /// </summary>
    public static ApiResult ModifyUserEnvironment(string productApiKey, string softwareProductInstanceId, string environmentDescription) {
      var modifiableParameter = SoftwareProductInstanceModifiableOptions.Environment.ToString();
      return Modify(productApiKey, softwareProductInstanceId, modifiableParameter, environmentDescription);
    }
    /// <summary>
    /// Both old and new ids go in one JSON pair so the value can carry both; a null old id is
    /// dropped from the JSON by _jset.
    /// </summary>
    public static ApiResult ModifyUserHardwareId(string productApiKey, string softwareProductInstanceId, string oldHarwareId, string newHardwareId) {
      var json = JsonConvert.SerializeObject(new ApiOldNewValuePair { OldValue = oldHarwareId, NewValue = newHardwareId }, Formatting.None, _jset);
      var modifiableParameter = SoftwareProductInstanceModifiableOptions.HardwareId.ToString();
      return Modify(productApiKey, softwareProductInstanceId, modifiableParameter, json);
    }

    /// <summary>
    /// Read-only query; both arguments are required and escaped.
    /// </summary>
    public static ApiResult GetEmail(string productApiKey, string softwareInstanceId) {
      if (string.IsNullOrEmpty(productApiKey)) return ApiResult.Error("Software product ApiKey is required");
      if (string.IsNullOrEmpty(softwareInstanceId)) return ApiResult.Error("softwareInstanceId is required");

      var fullUrl = CrmSettings.Url("https://crm.seldalix.com/API/SoftwareProductInstances/GetEmail?productApiKey=") + Uri.EscapeDataString(productApiKey) + "&softwareInstanceId=" + Uri.EscapeDataString(softwareInstanceId);

      return CommonProcedures.GetRequest(fullUrl);
    }
    /// <summary>
    /// Same shape as GetEmail; only the endpoint differs.
    /// </summary>
    public static ApiResult GetUserData(string productApiKey, string softwareInstanceId) {
      if (string.IsNullOrEmpty(productApiKey)) return ApiResult.Error("Software product ApiKey is required");
      if (string.IsNullOrEmpty(softwareInstanceId)) return ApiResult.Error("softwareInstanceId is required");

      var fullUrl = CrmSettings.Url("https://crm.seldalix.com/API/SoftwareProductInstances/GetUserData?productApiKey=") + Uri.EscapeDataString(productApiKey) + "&softwareInstanceId=" + Uri.EscapeDataString(softwareInstanceId);

      return CommonProcedures.GetRequest(fullUrl);
    }


    


    /// <summary>
    /// Unlike GetLicenseRightsAsync, invalid arguments are reported through the callback with an
    /// error result, and the callback runs synchronously before this method returns.
    /// </summary>
    public static void GetInstanceRightsAdminRequestAsync(string productApiKey, string instanceId, string adminInstanceId, Action<GetLicenseRightsApiResult> cb) {
      if (string.IsNullOrEmpty(productApiKey)) {
        ErrorAnswer("Software product ApiKey is required", cb);
        return;
      }
      // The admin instance id is checked before the target instance id, so when both are missing
      // the admin message is the one reported.
      if (string.IsNullOrEmpty(adminInstanceId)) {
        ErrorAnswer("administrator's InstanceId is required", cb);
        return;
      }
      if (string.IsNullOrEmpty(instanceId)) {
        ErrorAnswer("instanceId is required", cb);
        return;
      }
      var queryString = "?productApiKey=" + Uri.EscapeDataString(productApiKey) + "&instanceId=" + Uri.EscapeDataString(instanceId) +
      "&adminInstanceId=" + Uri.EscapeDataString(adminInstanceId);
      // The callback is passed the result unchanged; no backup fallback applies to this request.
      CommonProcedures.GetRequestAsync<GetLicenseRightsApiResult>(CrmSettings.Url("https://crm.seldalix.com/ProductLicenses/InstanceRightsAdminRequest") + queryString, apiResult => {
        cb(apiResult);
      });

    }

    /// <summary>
    /// Missing arguments throw rather than reaching the callback, so callers must validate or catch
    /// before expecting cb to run.
    /// </summary>
    public static void GetLicenseRightsAsync(string productApiKey, string hardwareId, string instanceId, Action<GetLicenseRightsApiResult> cb, string baseUrl = null) {
      if (string.IsNullOrEmpty(productApiKey)) throw new ArgumentNullException("Software product ApiKey is required");
      if (string.IsNullOrEmpty(hardwareId)) throw new ArgumentNullException("hardwareId is required");
      if (string.IsNullOrEmpty(instanceId)) throw new ArgumentNullException("instanceId is required");

      var queryParameters = "?productApiKey=" + Uri.EscapeDataString(productApiKey) + "&hardwareId=" + Uri.EscapeDataString(hardwareId) + "&instanceId=" + Uri.EscapeDataString(instanceId);
      CommonProcedures.GetRequestAsync<GetLicenseRightsApiResult>((baseUrl ?? CrmSettings.Url("https://crm.seldalix.com/")) + "ProductLicenses/RequestLicenseRights" + queryParameters, apiResult => {
        // Only a transport-level failure triggers the backup servers; an error returned by the
        // main server counts as an answer and is passed straight to cb.
        if (apiResult.HttpTransportError) {
          // Try using some backup server via HTTP
          GetLicenseRightsAsync_RequestBackupServer(new[] { CrmSettings.Url("https://seldalix.com/SeldaLixCrmGetLicenseRights.ashx") + queryParameters, CrmSettings.Url("https://home.seldalix.com/SeldaLixCrmGetLicenseRights.ashx") + queryParameters }, 0, cb, apiResult);
        } else {
          // Got response from main server
          cb(apiResult);
        }
      });
    }

    /// <summary>
    /// Tries urls from urlIndex onward, one at a time, by recursing with urlIndex + 1 on each
    /// failure. With two URLs, failing both reaches index 2 and reports the original main-server
    /// result.
    /// </summary>
    static void GetLicenseRightsAsync_RequestBackupServer(string[] urls, int urlIndex, Action<GetLicenseRightsApiResult> cb, GetLicenseRightsApiResult initialFailedApiResult) {
      // All URLs exhausted: exceptions thrown by the callback are swallowed so they cannot escape
      // into the download thread.
      if (urlIndex >= urls.Length) { try { cb(initialFailedApiResult); } catch { } return; }
      try {
        // A failure while creating the client or starting the download is caught below and
        // advances to the next URL, the same as an asynchronous error.
        using (var client = CommonProcedures.CreateWebClient()) {
          client.DownloadStringCompleted += (sender, args) => {
            if (args.Error != null) {
              GetLicenseRightsAsync_RequestBackupServer(urls, urlIndex + 1, cb, initialFailedApiResult); // Fail: call self with next url index
            } else {
              // Success reading license info from cached backup server 
              try {
                // The downloaded body is not read; success only means that a backup server
                // answered, so the result carries no license details beyond the backup flag.
                cb(new GetLicenseRightsApiResult { Succeeded = true, GotResponseFromBackupServer = true });
              }
              catch { }
            }
          };
          // Starts the download for the current index; the completion handler above decides
          // whether to stop or move on.
          client.DownloadStringAsync(new Uri(urls[urlIndex]));
        }
      }
      catch { GetLicenseRightsAsync_RequestBackupServer(urls, urlIndex + 1, cb, initialFailedApiResult); }
    }

    /// <summary>
    /// Builds an error result of the callback's own result type so each async API can report
    /// validation failures through its normal callback.
    /// </summary>
    static void ErrorAnswer<TApiResult>(string errMessage, Action<TApiResult> cb) where TApiResult : ApiResult, new() {
      cb(ApiResult.Error<TApiResult>(errMessage));
    }

    /// <summary>
    /// No arguments are checked here; a null instance id or file name makes Uri.EscapeDataString
    /// throw ArgumentNullException before any request is made.
    /// </summary>
    public static void BackupFileAsync(string softwareInstanceId, string fileName, byte[] fileData, Action<ApiResult> cb) {
      var queryString = "?softwareProductInstanceId=" + Uri.EscapeDataString(softwareInstanceId) + "&fileName=" + Uri.EscapeDataString(fileName);
      // The file bytes are sent as the POST body, and the result is delivered to cb.
      CommonProcedures.PostRequestAsync(CrmSettings.Url("https://crm.seldalix.com/API/SoftwareProductInstances/BackupFile") + queryString, fileData, cb);
    }
  }
}
