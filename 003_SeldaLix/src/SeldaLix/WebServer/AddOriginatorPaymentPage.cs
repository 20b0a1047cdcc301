/*
 * Renders the page for recording a paid invoice against one originator, who is named by the
 * "originator" query parameter. It builds markup with custom s3 tags bound to MainViewModel paths,
 * turns those tags into HTML with RenderHtmlPlaceholders, and writes the result through the web
 * server's content-page writer.
 */
using SeldaLix.Softswitch;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    #region AddOriginatorPaymentPage class
    internal class AddOriginatorPaymentPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            // ParseQueryString already decodes the value, so a literal '%' or '+' in the ID
            // is kept as sent.
            string originatorID = HttpUtility.ParseQueryString(requestUri.Query)["originator"];

            StringBuilder temp = new StringBuilder();

            // Escape turns <, >, &, " and ' into entities, so the ID stays plain text in the
            // heading and inside the single-quoted attributes below.
            temp.AppendFormat("<h3>Invoices for originator '{0}'</h3>", System.Security.SecurityElement.Escape(originatorID));

            temp.Append("<span style='background:#DDD; padding:3px'>");
            temp.Append("<b>Add paid invoice:</b>");
            temp.Append("&emsp;&emsp;");
            // The three editors bind to fields of MoneyMovements/NewItemToAdd, the same view model
            // that provides the Add button's command.
            temp.Append("Amount: <s3EditText  value='MainViewModel/MoneyMovements/NewItemToAdd/Amount' applyWithCommand='true' width='70px'/>");
            temp.Append("Service description: <s3EditText  value='MainViewModel/MoneyMovements/NewItemToAdd/ServiceDescription' applyWithCommand='true' width='150px'/>");
            temp.Append("Payment description: <s3EditText  value='MainViewModel/MoneyMovements/NewItemToAdd/PaymentDescription' applyWithCommand='true' width='150px'/>");
            // The Add button passes the originator ID as its command parameter and asks for a page
            // refresh once the command has run.
            temp.AppendFormat(" <s3Button command='MainViewModel/MoneyMovements/AddNewOriginatorPayment' text='Add' refreshPage='true' commandParameter='{0}'/>",
                System.Security.SecurityElement.Escape(originatorID));
            temp.Append("</span><hr/>");

            // Here the escaped ID becomes one segment of the table's data binding path.
            temp.AppendFormat("<s3table id='table' data='MainViewModel/Originators/Originators/{0}/MoneyMovements' />",
                System.Security.SecurityElement.Escape(originatorID)); ;

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(temp.ToString()));
        }
    }
    #endregion
}
