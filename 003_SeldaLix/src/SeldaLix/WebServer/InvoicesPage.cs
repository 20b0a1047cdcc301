/*
 * Renders the invoice page for one originator or one company, named in the query string. When both
 * are present the originator wins, and every later branch repeats the same originator-then-company
 * test. As a result, the title, balance editor, Add command and table always refer to the same
 * entity. Without either value the request is refused with an exception before any output is
 * built.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using SeldaLix.SIP;

namespace SeldaLix.WebServer
{
    class InvoicesPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            // A missing key yields null, which string.IsNullOrEmpty treats the same as an empty
            // value.
            string originator = System.Web.HttpUtility.ParseQueryString(requestUri.Query)["originator"];
            string company = System.Web.HttpUtility.ParseQueryString(requestUri.Query)["company"];

            StringBuilder sb = new StringBuilder();

            string title;
            if (!string.IsNullOrEmpty(originator))
            {
                title = string.Format("Invoices for originator '{0}'", System.Net.WebUtility.HtmlEncode(originator));
            }
            else if (!string.IsNullOrEmpty(company))
            {
                title = string.Format("Invoices for company '{0}'", System.Net.WebUtility.HtmlEncode(company));
            }
            else
            {
                throw new UnauthorizedAccessException("7zc4y"); // you must log in to see this page
            }
            // The title is HTML-encoded as heading text. Ids placed in tag attributes below go
            // through SecurityElement.Escape, which turns quotes, angle brackets and ampersands
            // into XML entities. For example, O'Neil becomes O&apos;Neil and stays inside the
            // single-quoted attribute.
            sb.AppendFormat("<h3>{0}</h3><s3SstText id='gui_invoices' /><br/><br/>", title);

            if (!string.IsNullOrEmpty(originator))
            {
                // The balance editor binds to the entity's BalanceForWebUI and refreshes the page
                // on change. The base currency of the request context is appended after it.
                sb.AppendFormat("Current originator balance<s3SstLink id='gui_originators_balance' showTooltip='true'/>: <s3EditText value='MainViewModel/Originators/Originators/{0}/BalanceForWebUI' width='70px' refreshPage='true'/>{1}<br/>",
                    System.Security.SecurityElement.Escape(originator), WebThreadContext.BaseCurrency);
            }
            else if (!string.IsNullOrEmpty(company))
            {
                sb.AppendFormat("Current company balance: <s3EditText value='MainViewModel/Companies/CompaniesForWebUI/{0}/BalanceForWebUI' width='70px' refreshPage='true'/>{1}<br/>",
                    System.Security.SecurityElement.Escape(company), WebThreadContext.BaseCurrency);
            }

            // add invoice
            sb.Append("<span style='background:#DDD; padding:3px'>");

            sb.Append("<b>Add invoice:</b>");
            sb.Append("&emsp;&emsp;");
            // The form fields bind to the shared MoneyMovements/NewItemToAdd item. The Add button
            // below runs the command for the chosen entity and passes its escaped id as the
            // command parameter.
            sb.Append("<s3CheckBox value='MainViewModel/MoneyMovements/NewItemToAdd_Paid' applyWithCommand='true'/> paid<s3SstLink id='gui_invoices_paid' showTooltip='true'/>&emsp;");
            sb.Append("Amount: <s3EditText value='MainViewModel/MoneyMovements/NewItemToAdd/Amount' applyWithCommand='true' width='70px'/> ");
            sb.Append("Service description<s3SstLink id='gui_invoices_service_description' showTooltip='true'/>: <s3EditText  value='MainViewModel/MoneyMovements/NewItemToAdd/ServiceDescription' applyWithCommand='true' width='150px'/> ");
            sb.Append("Payment description<s3SstLink id='gui_invoices_payment_description' showTooltip='true'/>: <s3EditText  value='MainViewModel/MoneyMovements/NewItemToAdd/PaymentDescription' applyWithCommand='true' width='150px'/> ");
            if(!string.IsNullOrEmpty(originator))
            {
                sb.AppendFormat(" <s3Button command='MainViewModel/MoneyMovements/AddNewOriginatorPayment' text='Add' refreshPage='true' commandParameter='{0}'/>", System.Security.SecurityElement.Escape(originator));
            }
            else if (!string.IsNullOrEmpty(company))
            {
                sb.AppendFormat(" <s3Button command='MainViewModel/MoneyMovements/AddNewCompanyPayment' text='Add' refreshPage='true' commandParameter='{0}'/>", System.Security.SecurityElement.Escape(company));
            }
            sb.Append("</span><hr/>");

            if (!string.IsNullOrEmpty(originator))
            {
                // The data path selects the MoneyMovements list of the same entity chosen for the
                // title.
                sb.AppendFormat("<s3Table id='table' data='MainViewModel/Originators/Originators/{0}/MoneyMovements' />", System.Security.SecurityElement.Escape(originator));
            }
            else if (!string.IsNullOrEmpty(company))
            {
                sb.AppendFormat("<s3Table id='table' data='MainViewModel/Companies/CompaniesForWebUI/{0}/MoneyMovements' />", System.Security.SecurityElement.Escape(company));
            }

            var page = sb.ToString();
            // Every s3 tag, including those holding escaped ids, is processed here before the page
            // is written with the encoded title.
            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);

            webServerCore.WriteContentPage(writer, page, title);
        }
    }
}
