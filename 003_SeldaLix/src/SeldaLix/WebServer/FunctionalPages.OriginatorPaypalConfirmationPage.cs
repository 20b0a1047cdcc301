/*
 * Completes a pending PayPal payment for the current originator and reports the result. On success
 * it shows a thank-you message with the gross amount, fee and currency. On failure it logs the
 * error and shows the exception message. Either way a content page is written.
 */
using System;
using System.IO;
using System.Text;
using WebServerLib;
using WebServerLib.Exceptions;

namespace SeldaLix.WebServer
{
    partial class OriginatorPaypalConfirmationPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            if (WebThreadContext.CurrentOriginator == null) throw new UnauthorizedException();

            StringBuilder t = new StringBuilder();

            try
            {
                // The gross amount, fee and currency come back through out parameters and are used
                // only when the call returns normally.
                WebThreadContext.CurrentOriginator.ConfirmPaypalPayment_GetExpressCheckoutDetails_DoExpressCheckoutPayment(out decimal amountGross,
                    out decimal amountFee,
                    out string currency);
                t.AppendFormat("<b>Thank you for payment</b><br/>Payment of {0} {1} has been processed successfully. PayPal transaction fee: {2} {1}", 
                    amountGross, currency, amountFee);
            }
            catch (Exception ex)
            {
                Logs.WriteToLog(LogModule.WebUi,
                    WebThreadContext.CurrentOriginator,
                    LogLevel.Error,
                    @"paypal confirmation error: " + ex);

                t.AppendFormat("Payment is not confirmed: {0}", ex.Message);
            }

            webServerCore.WriteContentPage(writer,
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                "Paypal payment confirmation");
        }
    }
}
