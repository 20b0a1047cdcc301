/*
 * Renders the suppliers page: a help text, a form for adding a supplier by ID and company name,
 * and a table bound to the supplier list. The placeholders are rendered before writing.
 */
using System.Linq;
using System.Text;
using System.IO;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    class SuppliersPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string heading = "Suppliers";
            sb.AppendFormat("<h1>{0}<s3SstLink id='db_entities_suppliers' /></h1>", heading);
            sb.Append("<s3SstText id='gui_suppliers' /><br/><br/>");

            // add new supplier
            sb.Append("<span style='background:#DDD; padding:3px'>");
            sb.Append("<b>Add new item: </b>");
            // The ID label comes from CommonHtml.IdName, so its tooltip matches other pages that
            // use it.
            sb.AppendFormat("&emsp;&emsp;{0}: ", CommonHtml.IdName);
            // Both edit boxes bind to the pending NewSupplier item. The Add button then runs
            // AddNewSupplier and reloads the page so the table shows the result.
            sb.Append("<s3EditText  value='MainViewModel/Suppliers/NewSupplier/SupplierId' applyWithCommand='true' width='150px'/>");
            sb.Append(" company name: <s3EditText  value='MainViewModel/Suppliers/NewSupplier/CompanyName' applyWithCommand='true' width='200px'/>");
            sb.Append(" <s3Button command='MainViewModel/Suppliers/AddNewSupplier' text='Add' refreshPage='true' />");
            sb.Append("</span><hr/>");

            sb.AppendFormat("<s3table data='MainViewModel/Suppliers/Suppliers' />");
            var page = sb.ToString();
            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);

            webServerCore.WriteContentPage(writer, page, heading);
        }
    }
}
