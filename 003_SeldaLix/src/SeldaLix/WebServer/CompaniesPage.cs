/*
 * Renders the company list page: an input for a new company ID with an Add button that refreshes
 * the page, and a table bound to CompaniesForWebUI. The markup holds s3 placeholders that
 * RenderHtmlPlaceholders turns into page content before WriteContentPage sends it.
 */
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class CompaniesPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            s.AppendFormat("<h1>{0}</h1>", "Companies");

            s.Append("<span style='background:#DDD; padding:3px'>");
            s.Append($"<b>Add new item: </b>");
            s.Append("&emsp;&emsp;");
            // The ID field is bound to NewCompany.
            s.AppendFormat("{0}: <s3EditText value='MainViewModel/Companies/NewCompany/CompanyId' applyWithCommand='true' width='150px'/>", CommonHtml.IdName);
            s.Append(" <s3Button command='MainViewModel/Companies/AddNewCompany' text='Add' refreshPage='true' />");

            s.Append("</span><hr/>");

            s.AppendFormat("<s3table data='MainViewModel/Companies/CompaniesForWebUI' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), "Companies", "");
        }

	}
}
