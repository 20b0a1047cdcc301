/*
 * Renders a credit card payment form for the current originator, bound to PayWithCreditCard paths
 * under MainViewModel/CurrentOriginator. Access is checked first. The form markup is then built
 * with the title and base currency, passed through RenderHtmlPlaceholders and written as a content
 * page. Fields carry applyWithCommand='true' and are sent together by the payment button. The
 * outcome is shown through PayWithCreditCard_Status.
 */
using System.IO;
using System.Text;
using WebServerLib;
using WebServerLib.Exceptions;

namespace SeldaLix.WebServer
{
    partial class OriginatorCreditCardToPaypalPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            // Throws UnauthorizedException before any markup is built in two cases: no originator
            // is logged in, or its tenant has not enabled credit card payments for originators.
            // The null test comes first, so Tenant is read only on a non-null originator.
            if (WebThreadContext.CurrentOriginator == null || !WebThreadContext.CurrentOriginator.Tenant.PaypalApiEnableCreditCardPaymentsForOriginators) throw new UnauthorizedException();

            StringBuilder t = new StringBuilder();

            string pageTitle = "Pay with credit card";
            // {0} is the title, and {1} is WebThreadContext.BaseCurrency, shown after the amount
            // field. The button's applyValuesRoot='formTable' names this table's id. Expiry uses
            // two dropdowns, year then month.
            t.AppendFormat("<h3>{0}</h3>"
                + "<table id='formTable'>"
                + "<tr><td>Card Number</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_CardNumber' applyWithCommand='true' /></td></tr>"
                + "<tr><td>Expires</td><td><s3DropDown value='MainViewModel/CurrentOriginator/PayWithCreditCard_Expiry_Year' values='MainViewModel/CurrentOriginator/PayWithCreditCard_Expiry_Years' applyWithCommand='true' /><s3DropDown value='MainViewModel/CurrentOriginator/PayWithCreditCard_Expiry_Month' values='MainViewModel/CurrentOriginator/PayWithCreditCard_Expiry_Months' applyWithCommand='true' /></td></tr>"
                + "<tr><td>CVV</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_Expiry_CVV' applyWithCommand='true' /></td></tr>"
                + "<tr><td>First name</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_FirstName' applyWithCommand='true' /></td></tr>"
                + "<tr><td>Last name</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_LastName' applyWithCommand='true' /></td></tr>"
                + "<tr><td>Street</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_Street' applyWithCommand='true' /></td></tr>"
                + "<tr><td></td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_Street2' applyWithCommand='true' /></td></tr>"
                + "<tr><td>City</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_City' applyWithCommand='true' /></td></tr>"
                + "<tr><td>State</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_State' applyWithCommand='true' /></td></tr>"
                + "<tr><td>Country</td><td><s3DropDown value='MainViewModel/CurrentOriginator/PayWithCreditCard_Country' values='MainViewModel/CurrentOriginator/PayWithCreditCard_Countries' applyWithCommand='true' /></td></tr>"
                + "<tr><td>ZIP</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_ZIP' applyWithCommand='true' /></td></tr>"
                + "<tr><td>Amount to pay</td><td><s3EditText value='MainViewModel/CurrentOriginator/PayWithCreditCard_AmountUsd' applyWithCommand='true' /> {1}</td></tr>"
                + "<tr><td colspan='2'><s3Button text='Make payment' command='MainViewModel/CurrentOriginator/PayWithCreditCardToPaypal' applyValuesRoot='formTable' refreshPage='true' /></td></tr>"
                + "<tr><td colspan='2'><s3Text value='MainViewModel/CurrentOriginator/PayWithCreditCard_Status' /></td></tr>"
                + "</table> ",
                pageTitle, WebThreadContext.BaseCurrency);

            webServerCore.WriteContentPage(writer,
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }
}
