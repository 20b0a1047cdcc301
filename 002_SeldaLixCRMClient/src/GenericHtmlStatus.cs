/*
 * Reports or clears an HTML status block for a software product instance on the CRM service.
 * Report and ReportAsync wrap the content, severity and instance id in an HtmlStatusReport and
 * POST its JSON through CommonProcedures. Clear sends a GET with the id as a query parameter.
 */
using System;
using SeldaLix.CRM.Client.Models;

namespace SeldaLix.CRM.Client
{
	public class GenericHtmlStatus
	{
		public static string ReportUrl =>
			CrmSettings.Url ("https://crm.vendor.example/API/SoftwareProductInstances/ReportGenericHtmlStatus");

		public static string ClearUrl =>
			CrmSettings.Url ("https://crm.vendor.example/API/SoftwareProductInstances/ClearGenericHtmlStatus");

		public static bool Report (
			string htmlContent
			, SeverityLevel level
			,string softwareProductInstanceId
		)
		{
			return CommonProcedures.PostRequest_return_bool (ReportUrl
				, new HtmlStatusReport {
					HtmlBody = htmlContent
					, InstanceId = softwareProductInstanceId
					, SeverityLevel = level
				}.ToJson ());
		}

		public static void ReportAsync (
			string htmlContent
			, SeverityLevel level
			,string softwareProductInstanceId
			, Action<ApiResult> cb
		)
		{
			CommonProcedures.PostRequestAsync<ApiResult> (ReportUrl
				, new HtmlStatusReport {
					HtmlBody = htmlContent
					, InstanceId = softwareProductInstanceId
					, SeverityLevel = level
				}.ToJson (), cb);
		}

		public static bool Clear (string softwareProductInstanceId)
		{
			// Escaping keeps characters such as & or spaces from breaking the query; "a b" becomes
			// "a%20b".
			return CommonProcedures.GetRequest_return_bool (
				ClearUrl + "?softwareProductInstanceId="
					+ Uri.EscapeDataString (softwareProductInstanceId));
		}
	}
}
