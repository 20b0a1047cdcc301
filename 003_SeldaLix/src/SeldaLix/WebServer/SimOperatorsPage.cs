/*
 * Renders the SIM operators list page: a heading and a table bound to the operators collection.
 */
using System.Linq;
using System.Text;
using System.IO;

namespace SeldaLix.WebServer
{
    class SimOperatorsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string heading = "SIM operators";
            sb.AppendFormat("<h1>{0}</h1>", heading);
            sb.Append("<s3table data='MainViewModel/SimOperators/SimOperators' />");

            var page = sb.ToString();
            // The s3table tag is processed here before the page is written.
            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);

            webServerCore.WriteContentPage(writer, page, heading);
        }
    }
}
