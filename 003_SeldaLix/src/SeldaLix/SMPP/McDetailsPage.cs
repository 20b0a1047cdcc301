/*
 * Renders the detail page of one MC chosen by the mcId query parameter, redirecting to the MC list
 * when McsForWebUi has no match. The settings rows, the reconnect button and the connections table
 * are s3 placeholders whose paths join MainViewModel/Mcs/McsForWebUi, the escaped MC id and a
 * property or command name. Below them a response delay table is filled from the MC's
 * ResponseDelaysDdc report. The page is written with Chart.DdiHistoryHtmlHeaderContent as extra
 * header content.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using Solsanex.SMPP.Common;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;


namespace SeldaLix.SMPP
{
	internal class McDetailsPage
	{
		public static void ProcessPage
		(WebServer.WebServer webServerCore, StreamWriter writer, Uri requestUri)
		{
			var sb = new StringBuilder();
			string h1;
			{
				// The value is URL-decoded and is null when the parameter is absent; the heading
				// below HTML-encodes it because it carries this raw value.
				var mcId = HttpUtility.ParseQueryString(requestUri.Query)["mcId"];
				sb.Append("<s3RefreshButton /> | <a href='/Mcs.html'>go back to all MCs</a><br/>");
				h1 = $"Details of MC '{mcId}'";
				sb.Append($"<h1>{HttpUtility.HtmlEncode(h1)}</h1>");

				var mc = MainViewModel.Instance.Mcs.McsForWebUi.FirstOrDefault(x => x.McId == mcId);

				if (mc == null)
				{
					// Returning skips WriteContentPage, so the redirect is the only response.
					WebThreadContext.CurrentResponse.Redirect("/Mcs.html");
					return;
				}

				// SecurityElement.Escape keeps quotes, ampersands and angle brackets in the id
				// from ending the single-quoted attributes; the ReconnectAll command is resolved
				// on this MC's entry, and the connections table refreshes every 10 seconds.
				sb.Append
				(
					$"<table><tr><td>Enabled</td><td><s3CheckBox value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/Enabled" +
					$"' /></td></tr>" +
					$"<tr><td>Remote host</td><td><s3EditText value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/RemoteHost" +
					$"' /></td></tr>" +
					$"<tr><td>Remote port</td><td><s3EditText value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/RemotePort" +
					$"' /></td></tr>" +
					$"<tr><td>Use SSL</td><td><s3CheckBox value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/UseSSL" +
					$"' /></td></tr>" +
					$"<tr><td>System ID</td><td><s3EditText value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/SystemId" +
					$"' /></td></tr>" +
					$"<tr><td>Password</td><td><s3EditText value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/Password" +
					$"' /></td></tr>" +
					$"<tr><td>Comments</td><td><s3EditText value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/Comments" +
					$"' /></td></tr>" +
					$"<tr><td>Max connections (sessions)</td><td><s3EditText value='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/MaxConnections" +
					$"' /></td></tr></table>" +
					$"<br/>" +
					$"<h3>Connections (sessions)</h3>" +
					$"<s3Button command='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/ReconnectAll" +
					$"' text='Reconnect all' refreshPage='true' /><br/>" +
					$"<s3table data='" +
					$"MainViewModel/Mcs/McsForWebUi/{SecurityElement.Escape(mcId)}/ConnectionsForWebUI" +
					$"' refreshOnTimerS='10' />" +
					$""
				);

				// The header names fifteen columns, from Indicator to 99.99%, and the row from
				// GetReportAsHtmlTableRow fills them in that order.
				sb.Append("" +
				          "<table border=\"1\" style=\"background: #FEE;\" >" +
				          "" +
				          "<tr><th>Indicator</th><th>Nmeas</th><th>Min</th><th>Average</th><th>Max</th>" +
				          "<th>Percentile 90%</th><th>95%</th><th>98%</th><th>99%</th><th>99.5%</th><th>99.8%</th>" +
				          "<th>99.9%</th><th>99.95%</th><th>99.98%</th><th>99.99%</th></tr>" +
				          mc.ResponseDelaysDdc.GetReportAsHtmlTableRow(true, false) +
				          "</table>" +
				          "<br/>" +
				          "<s3RefreshButton />");
			}

			// Only this page passes the chart header content among the pages here; the list and
			// ESME pages call WriteContentPage without it.
			webServerCore.WriteContentPage
				(writer, sb.ToString().RenderHtmlPlaceholders(), h1, Chart.DdiHistoryHtmlHeaderContent);
		}
	}
}
