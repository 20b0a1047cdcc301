/*
 * Builds the MC list page: a heading, an add form whose id field binds to
 * MainViewModel/Mcs/NewMc/McId and whose Add button runs AddNewMc and reloads the page, and a
 * table bound to McsForWebUi. Placeholders are resolved before the page is written.
 */
using System.IO;
using System.Text;
using SeldaLix.WebServer;

namespace SeldaLix.SMPP
{
	class McsPage
	{
		public static void ProcessPage
		(WebServer.WebServer webServerCore, StreamWriter writer)
		{
			var sb = new StringBuilder();
			var ttl = "MCs";
			{
				sb.AppendFormat("<h1>{0}<s3SstLink id='db_entities_mcs' /></h1>", ttl);

				sb.Append("<span style='background:#DDD; padding:3px'>");
				sb.Append("<b>Add new item: </b>");
				sb.Append("&emsp;&emsp;");
				sb.AppendFormat("{0}: <s3EditText value='MainViewModel/Mcs/NewMc/McId' applyWithCommand='true' width='150px'/>", CommonHtml.IdName);
				sb.Append(" <s3Button command='MainViewModel/Mcs/AddNewMc' text='Add' refreshPage='true' />");
				sb.Append("</span><hr/>");

				sb.AppendFormat("<s3table data='MainViewModel/Mcs/McsForWebUi' />");
			}

			webServerCore.WriteContentPage(writer, sb.ToString().RenderHtmlPlaceholders(), ttl);
		}
	}
}
