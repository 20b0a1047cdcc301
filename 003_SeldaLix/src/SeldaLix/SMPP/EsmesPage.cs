/*
 * Builds the ESME list page: a heading, the local IP and SMPP ports read from the view model, an
 * add form and a table of the caller's ESMEs. The form fields bind to MainViewModel/Esmes/NewEsme,
 * and the Add button runs AddNewEsme and refreshes the page. The table is bound to EsmesForWebUi,
 * and its rows come from each entry's table header and row markup.
 */
using System.IO;
using System.Text;
using SeldaLix.WebServer;

namespace SeldaLix.SMPP
{
	class EsmesPage
	{
		public static void ProcessPage
		(WebServer.WebServer webServerCore, StreamWriter writer)
		{
			var sb = new StringBuilder();
			var ttl = "ESMEs";
			{
				sb.AppendFormat("<h1>{0}<s3SstLink id='db_entities_esmes' /></h1>", ttl);
				sb.Append("SMPP connections from remote ESMEs (clients) are accepted on this server IP address: <s3Text value='MainViewModel/LocalIpAddress' />, SMPP port(s) <s3Text value='MainViewModel/SmppServers/LocalSmppPortsStr' /><br/>");
				
				sb.Append("<span style='background:#DDD; padding:3px'>");
				sb.Append("<b>Add new item: </b>");
				sb.Append("&emsp;&emsp;");
				sb.AppendFormat("{0}: <s3EditText value='MainViewModel/Esmes/NewEsme/EsmeId' applyWithCommand='true' width='150px'/>", CommonHtml.IdName);
				sb.Append(" Remote IP: <s3EditText value='MainViewModel/Esmes/NewEsme/RemoteIpsStr' applyWithCommand='true' width='130px' />");
				// The company choices are read from MainViewModel/Companies/CompanyIds, and the
				// link beside them leads to the company list.
				sb.Append(" <a href='/Companies.html' title='Manage companies'>Company</a>: <s3DropDown value='MainViewModel/Esmes/NewEsme/CompanyId' applyWithCommand='true' values='MainViewModel/Companies/CompanyIds' />");
				sb.Append(" <s3Button command='MainViewModel/Esmes/AddNewEsme' text='Add' refreshPage='true' />");
				sb.Append("</span><hr/>");

				sb.AppendFormat("<s3table data='MainViewModel/Esmes/EsmesForWebUi' />");
			}

			webServerCore.WriteContentPage(writer, sb.ToString().RenderHtmlPlaceholders(), ttl);
		}
	}
}
