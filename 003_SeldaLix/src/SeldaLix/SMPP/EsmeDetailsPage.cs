/*
 * Renders the detail page for one ESME, chosen by the esmeId query parameter, and redirects to the
 * ESME list when the caller's tenant has no such entry. Each editable row is an s3 placeholder
 * whose value path joins MainViewModel/Esmes/EsmesForWebUi, the ESME id and a property name. Edits
 * made there reach the Esme setters, which check write access and save the module.
 * RenderHtmlPlaceholders resolves the placeholders before WriteContentPage writes the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;

namespace SeldaLix.SMPP
{
	class EsmeDetailsPage
	{
		public static void ProcessPage
		(WebServer.WebServer webServerCore, StreamWriter writer, Uri requestUri)
		{
			var sb = new StringBuilder();
			string h1;
			{
				// The value comes back URL-decoded, or null when the parameter is absent; the
				// heading below HTML-encodes it because it carries this raw value.
				var esmeId = HttpUtility.ParseQueryString(requestUri.Query)["esmeId"];
				sb.Append("<s3RefreshButton /> | <a href='/Esmes.html'>go back to all ESMEs</a><br/>");
				h1 = $"Details of ESME '{esmeId}'";
				sb.Append($"<h1>{HttpUtility.HtmlEncode(h1)}</h1>");

				// The lookup goes through EsmesForWebUi, so only ESMEs of the caller's tenant can
				// be found, and an id that belongs to another tenant behaves like an unknown one.
				var mc = MainViewModel.Instance.Esmes.EsmesForWebUi.FirstOrDefault
					(x => x.EsmeId == esmeId);

				if (mc == null)
				{
					// Returning here skips WriteContentPage, so the redirect is the whole
					// response.
					WebThreadContext.CurrentResponse.Redirect("/Esmes.html");
					return;
				}

				string companyHref;
				// Without a company the cell shows N/A instead of a link; the id is URL-encoded
				// for the query string and HTML-encoded for the link text.
				if (!string.IsNullOrEmpty(mc.CompanyId))
					companyHref =
						"<a href='/CompanyDetails.html?companyId=" + HttpUtility.UrlEncode(mc.CompanyId) + "'>" +
						HttpUtility.HtmlEncode(mc.CompanyId) + "</a>";
				else
					companyHref = "N/A";
					

				// SecurityElement.Escape turns quotes, ampersands and angle brackets in the id
				// into XML entities, so the id cannot end the single-quoted value attribute early.
				sb.Append
				(
					$"<table><tr><td>Enabled</td><td><s3CheckBox value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/Enabled" +
					$"' /></td></tr>" +
					$"<tr><td>Company</td><td>{companyHref}</td><td><i>is used for billing</i></td></tr>" +
					$"<tr><td>Remote IP</td><td><s3EditText value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/RemoteIpsStr" +
					$"' /></td><td><i>empty if any IP</i></td></tr>" +
					$"<tr><td>System ID</td><td><s3EditText value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/SystemId" +
					$"' /></td></tr>" +
					$"<tr><td>Password</td><td><s3EditText value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/Password" +
					$"' /></td></tr>" +
					$"<tr><td>Comments</td><td><s3EditText value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/Comments" +
					$"' /></td></tr>" +
					$"<tr><td>Max connections</td><td><s3EditText value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/MaxConnections" +
					$"' /></td></tr>" +
					$"<tr><td>CallXML script</td>" +
					$"  <td colspan='2'><s3EditText value='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/CallxmlScriptType_custom_xml" +
					$"' singleLine='false' width='500px' height='300px' /></td></tr>" +
					
					$"</table>" +
					$"<br/>" +
					$"<h3>Connections</h3>" +
					
					$"<s3table data='" +
					$"MainViewModel/Esmes/EsmesForWebUi/{SecurityElement.Escape(esmeId)}/Connections' " +
					$" refreshOnTimerS='10'/>" +
					$""
				);
			}

			webServerCore.WriteContentPage(writer, sb.ToString().RenderHtmlPlaceholders(), h1);
		}
	}
}
