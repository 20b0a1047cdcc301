/*
 * Renders the detail page for one company chosen by the companyId query parameter. An unknown ID
 * redirects to the company list. Otherwise the page shows bound editors for the ID, balance and
 * maximum credit, with the currency shown and a link to invoices.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class CompanyDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, System.Uri requestUri)
        {
            string companyId = HttpUtility.ParseQueryString(requestUri.Query)["companyId"];

            StringBuilder s = new StringBuilder();
            s.Append("<s3RefreshButton /> | <a href='/Companies.html'>go back to all companies</a><br/>");

            #region PageTitle
            // The ID is HTML-encoded here because the title appears both in the heading and in the
            // page head.
            string pageTitle = string.Format("Details of company '{0}'", HttpUtility.HtmlEncode(companyId));

            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            #endregion PageTitle

            #region Validate ID
            // The lookup compares IDs exactly, so a missing parameter or a name with different
            // case also redirects.
            if (MainViewModel.Instance.Companies.CompaniesForWebUI.FirstOrDefault(x => x.CompanyId == companyId) == null)
            {
                WebThreadContext.CurrentResponse.Redirect("/Companies.html");
                // Returning here means nothing is written to writer after the redirect.
                return; // ! ! ! redirected
            }
            #endregion Validate ID

            #region Common
            // The interpolated parts turn {{0}} into {0}, which AppendFormat then fills. {0} is
            // the XML-escaped ID inside binding paths, {1} the URL-encoded ID for the invoices
            // link, and {2} the base currency in the labels.
            s.AppendFormat("<table>" +
                    $"<tr><td>Company ID</td><td><s3EditText value='MainViewModel/Companies/CompaniesForWebUI/{{0}}/CompanyId' /></td><td><i>when changed, previous CDR records remain unchanged, with previous company ID</i></td></tr>" + // {0}: companyId !!!
                "</table>" +
                $"<h3>Billing</h3>" +
                "<table>" +
                $"<tr><td>Balance ({{2}})<s3SstLink id='gui_originators_balance' showTooltip='true'/></td><td><s3EditText  value='MainViewModel/Companies/CompaniesForWebUI/{{0}}/BalanceForWebUI' width='65px' /> <a href='/Invoices.html?company={{1}}'>invoices</a></td></tr>" +
                $"<tr><td>Max credit ({{2}})</td><td><s3EditText  value='MainViewModel/Companies/CompaniesForWebUI/{{0}}/MaxCredit' /></td><td>example: max. credit = 5000USD means post-paid billing with max possible client's debt of 5000USD, and balance can go down to -5000USD</td></tr>" +
                "</table>",
                SecurityElement.Escape(companyId), HttpUtility.UrlEncode(companyId), WebThreadContext.BaseCurrency
                );
            #endregion Common

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
