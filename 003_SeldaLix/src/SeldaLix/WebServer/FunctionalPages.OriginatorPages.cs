/*
 * Builds the originator home page: call instructions, SIP configuration and recording settings, a
 * billing table, and a DID forwarding table when there are entries. Before any markup is built, it
 * requires a logged-in originator and calls a PayPal confirmation step on it. The billing table
 * opens in the first AppendFormat and stays open while optional PayPal rows are appended. It
 * closes only with the max credit row, so new billing rows belong in that window. What is shown
 * depends on ProductInfo.EnableVoipMarketplaceFeatures and the tenant's PayPal flags.
 */
using System.IO;
using System.Text;
using WebServerLib;
using WebServerLib.Exceptions;

namespace SeldaLix.WebServer
{
    partial class OriginatorHomePage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            // Guards every later use of CurrentOriginator, which is read below without further
            // null tests.
            if (WebThreadContext.CurrentOriginator == null) throw new UnauthorizedException();
            // Runs before the page reads originator state such as the PayPal token and the
            // balance.
            WebThreadContext.CurrentOriginator.ConfirmPaypalPayment_GetExpressCheckoutDetails_DoExpressCheckoutPayment_IfPaymentIsStillInProgress();

            StringBuilder t = new StringBuilder();

            // {0} is the instructions HTML, taken from MainViewModel.Instance.CurrentOriginator
            // rather than WebThreadContext. {1} is a credit card link after the balance, present
            // only when the tenant enables both PayPal and credit card payments for originators.
            // {2} is the base currency in the balance label. With marketplace features on, the six
            // SIP rows are left out and the table starts with the recording rows. The instructions
            // arrive as an argument, so braces inside them are not parsed.
            t.AppendFormat("<h3>How to make a call</h3>{0}<br/>" +
                "<h3>Configuration</h3>"
                           + "<table>"
                           + (
                               ProductInfo.EnableVoipMarketplaceFeatures
                                   ? "" 
                                   : "<tr><td>IP address</td><td><s3Text value='MainViewModel/LocalIpAddress' /></td></tr>"
                                     + "<tr><td>SIP port</td><td><s3Text value='MainViewModel/LocalSipPort' /></td></tr>"
                                     + "<tr><td>SIP auth. user</td><td><s3Text "
                                     + " value='MainViewModel/CurrentOriginator/AuthUser' /></td></tr>"
                                     + "<tr><td>SIP auth. password</td><td><s3Text "
                                     + " value='MainViewModel/CurrentOriginator/AuthPassword' /></td></tr>"
                                     + "<tr><td>SIP auth. IP address (your IP)</td><td><s3Text "
                                     + " value='MainViewModel/CurrentOriginator/AuthIpAddresses' /></td></tr>"
                                     + "<tr><td>Max channels count</td><td><s3Text "
                                     + " value='MainViewModel/CurrentOriginator/MaxChannelsCount' /></td></tr>"
                           )
                           + "<tr><td>Record RX streams<s3SstLink id='gui_originators_record_rx' showTooltip='true'/></td>" +
                "<td><s3CheckBox value='MainViewModel/CurrentOriginator/RecordCallsRX' /></td>" +
                "</tr>" +
                "<tr><td>Record TX streams<s3SstLink id='gui_originators_record_tx' showTooltip='true'/></td>" +
                "<td><s3CheckBox value='MainViewModel/CurrentOriginator/RecordCallsTX' /></td>" +
                "</tr>" +
                "<tr><td>Record mixed streams<s3SstLink id='gui_originators_record_mixed' showTooltip='true'/></td>" +
                "<td><s3CheckBox value='MainViewModel/CurrentOriginator/RecordCallsMixed' /></td>" +
                "</tr>" +
                "<tr><td>Custom CLI<s3SstLink id='gui_originators_customcli' showTooltip='true'/></td>" +
                "<td><s3EditText value='MainViewModel/CurrentOriginator/CustomCallerId' /></td>" +
                "</tr>" +
                "</table>" +
                "<h3>Billing</h3>" +
                "<table>" + 
                "<tr><td>Balance ({2})</td><td><s3Text value='MainViewModel/CurrentOriginator/Balance' width='65px' /> {1}</td></tr> "

                ,
                SIP.MvvmLevel.MainViewModel.Instance.CurrentOriginator.HowToMakeCallInstructionsHtmlForOriginatorWebUi,
                WebThreadContext.CurrentOriginator.Tenant.PaypalApiEnableForOriginators && (WebThreadContext.CurrentOriginator.Tenant.PaypalApiEnableCreditCardPaymentsForOriginators)
                    ? "<a href='/OriginatorCreditCardToPaypal.html'>pay with credit card</a>" : "",
                WebThreadContext.BaseCurrency
                    );

            // Adds the PayPal row and the minimum payment row only when the tenant enables PayPal
            // for originators. Otherwise the table goes straight to the max credit row.
            if (WebThreadContext.CurrentOriginator.Tenant.PaypalApiEnableForOriginators)
            {
                t.Append("<tr><td>Pay with PayPal/credit card</td><td>");

                // A null or empty token means no payment is pending, so the amount field and pay
                // button are shown. Otherwise a link to the confirmation page and a cancel button
                // take their place.
                if (string.IsNullOrEmpty(WebThreadContext.CurrentOriginator.PaypalApiCurrentToken))
                {
                    t.AppendFormat("amount: "
                                   + "<s3EditText"
                                   + " value='MainViewModel/CurrentOriginator/PayWithPaypal_Amount'"
                                   + " applyWithCommand='true'"
                                   + " width='60px' /> {0} " +
                                   "<s3Button command='MainViewModel/CurrentOriginator/PayWithPaypal' text='make payment'  />",
                        WebThreadContext.BaseCurrency);
                }
                else
                {
                    t.Append("payment operation is in progress. <a href='/OriginatorPaypalConfirmation.html'>check status</a> <s3Button command='MainViewModel/CurrentOriginator/PayWithPaypal_Cancel' text='cancel' refreshPage='true' />");
                }

                t.Append("</td>" +
                "</tr>");

                // The minimum amount is read from the originator's tenant and shown with the base
                // currency.
                t.AppendFormat("<tr><td>Min. payment amount</td><td><s3Text "+
                " value='MainViewModel/CurrentOriginator/Tenant/OriginatorMinPaymentAmount' /> {0}</td></tr>",
                    WebThreadContext.BaseCurrency);
            }

            // Adds the last billing row and closes the table opened in the first AppendFormat.
            t.AppendFormat("<tr><td>Max credit ({0})</td><td><s3Text value='MainViewModel/CurrentOriginator/MaxCredit' /></td></tr>"
                + "</table>",
                WebThreadContext.BaseCurrency);

            // The DID forwarding heading and table are written only when the originator has at
            // least one entry.
            if (WebThreadContext.CurrentOriginator.DidForwardModeEntries.Count != 0)
            {
                t.Append("<h4>Unconditional DID forwarding mode<s3SstLink id='gui_originators_unconditional_did_forwarding' showTooltip='true'/></h4>" +
                         "<s3Table data='MainViewModel/CurrentOriginator/DidForwardModeEntries' />");
            }

            // The page title is the fixed text Home, not taken from a heading.
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()), "Home");
        }
    }
}
