/*
 * Builds the system settings page as one HTML string and writes it out through the web server.
 * Most of the markup is custom tags such as s3EditText, s3CheckBox, s3Text, s3UploadButton and
 * s3table, each bound by a path under MainViewModel (mostly CurrentTenant). The finished string
 * goes through ClientSideBindingProcedures.RenderHtmlPlaceholders, and its result is what
 * WriteContentPage sends. Which blocks appear depends on the product flags in ProductInfo and on
 * the admin and tenant state in WebThreadContext for the current request.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    static class SettingsPage
    {
        public static void ProcessPage(WebServer webServerCore, MainViewModel mainVM, StreamWriter writer, System.Uri requestUri)
        {
            // The whole page body is collected here before anything is written, so the writer
            // receives a single call at the end.
            StringBuilder sb = new StringBuilder();
            string title = "System settings";
            sb.AppendFormat("<h1>{0}</h1>", title);

            // All tenant-level blocks (UI customization, license, general, marketplace, PayPal)
            // sit under this product check. When it is false, an admin sees only the heading and
            // the settings table, and a non-admin sees only the heading.
            if (ProductInfo.ProductIsSeldalixSoftswitch)
            {
                sb.Append("<div style='background-color: #EEE'>");
                sb.Append("<b>Web UI customization</b>");
                sb.Append("<table>");
                // The preview image and its link both use /logo, so the picture on this page is
                // whatever that path serves at load time.
                sb.Append("<tr><td>Logo for login page, originators and suppliers: preview</td><td><a href='/logo' title='view in full size'><img style='height: 1.2em' src='/logo' /></a></td></tr>");
                // refreshPage='true' is set only on the logo uploads and the top-menu offset.
                // Those are the settings whose previews or layout appear on this page.
                sb.Append("<tr><td>Logo for login page, originators and suppliers: replace</td><td><s3UploadButton text='upload' path='MainViewModel/CurrentTenant/ReplaceWebUiLogoImage' refreshPage='true' /></td></tr>");
                sb.Append("<tr><td>Logo for top panel: preview</td><td><a href='/topPanelLogo' title='view in full size'><img style='height: 1.2em' src='/topPanelLogo' /></a></td><td><i>100px height</i></td></tr>");
                sb.Append("<tr><td>Logo for top panel: replace</td><td><s3UploadButton text='upload' path='MainViewModel/CurrentTenant/ReplaceWebUiTopPanelLogoImage' refreshPage='true' /></td></tr>");
                sb.Append("<tr><td>Top panel: horisontal menu offset</td><td><s3EditText value='MainViewModel/CurrentTenant/TopMenuMarginLeftPx' refreshPage='true' /> px</td></tr>");
                sb.Append("<tr><td>Title prefix for web pages for originators and suppliers</td><td><s3EditText value='MainViewModel/CurrentTenant/OriginatorAndSupplierWebInterfaceAppTitlePrefix' /></td></tr>");
                sb.Append("<tr><td>HTML code to insert into web pages</td><td><s3EditText value='MainViewModel/CurrentTenant/CustomHtmlToInsertIntoWebUI' singleLine='false' height='70px' width='300px' /></td></tr>");
                sb.Append("</table>");
                sb.Append("</div>");
                sb.Append("<br/>");

                // The license block needs both a current tenant and a non-admin user, so an admin
                // never sees it, even when a tenant is set.
                if (WebThreadContext.CurrentTenant != null && !WebThreadContext.CurrentUserIsAdmin)
                {
                    sb.Append("<div style='background-color: #EEE'>");
                    sb.Append("<b>License information</b>");
                    sb.Append("<table>");
                    sb.Append("<tr><td>Current channels count:</td><td><s3Text value='MainViewModel/CurrentTenant/CurrentChannelsCount' /></td></tr>");
                    sb.Append("<tr><td>Max channels count:</td><td><s3Text value='MainViewModel/CurrentTenant/MaxChannelsCount' /></td></tr>");
                    sb.Append("<tr><td>Max calls per second:</td><td><s3Text value='MainViewModel/CurrentTenant/MaxCps' /></td></tr>");
                    sb.Append("<tr><td>Licensed days remaining:</td><td><s3Text value='MainViewModel/CurrentTenant/LicensedDaysRemaining' /></td><td><i>0 means last licensed day</i></td></tr>");
                    sb.Append("</table>");
                    sb.Append("</div>");
                    sb.Append("<br/>");
                }

                sb.Append("<div style='background-color: #EEE'>");
                sb.Append("<table>");
                // This field and the Email field in the marketplace block are bound to the same
                // EmailsCsv path, so an admin with marketplace features sees two editors for one
                // value.
                sb.Append("<tr><td>Email for notifications</td><td><s3EditText value='MainViewModel/CurrentTenant/EmailsCsv' /></td></tr>");
                sb.Append("<tr><td>Base currency</td><td><s3EditText value='MainViewModel/CurrentTenant/BaseCurrency' /></td></tr>");
                sb.Append("<tr><td>Enable originators with service plan 'no billing'</td><td><s3CheckBox value='MainViewModel/CurrentTenant/EnableOriginatorServicePlanNoBilling' /></td></tr>");
                sb.Append("<tr><td>Min. number lists item length</td><td><s3EditText value='MainViewModel/CurrentTenant/MinNumberListItemLengthInclusive' /></td></tr>");
                sb.Append("</table>");
                sb.Append("</div>");
                sb.Append("<br/>");

                // This block is independent of the license block above. An admin sees it only when
                // marketplace features are enabled, whether or not a tenant is set.
                if (WebThreadContext.CurrentUserIsAdmin && ProductInfo.EnableVoipMarketplaceFeatures)
                {
                    sb.Append("<div style='background-color: #EEE'>");
                    sb.Append("<b>VoIP marketplace company details</b>");
                    sb.Append("<table>");
                    sb.Append("<tr><td>Email</td><td><s3EditText value='MainViewModel/CurrentTenant/EmailsCsv' /></td></tr>");
                    sb.Append("<tr><td>Customer name</td><td><s3EditText value='MainViewModel/CurrentTenant/CustomerName' /></td></tr>");
                    sb.Append("<tr><td>Address</td><td><s3EditText value='MainViewModel/CurrentTenant/Address' /></td></tr>");
                    sb.Append("<tr><td>Bank name</td><td><s3EditText value='MainViewModel/CurrentTenant/CompanyBankAccountDetails_Name' /></td></tr>");
                    sb.Append("<tr><td>Bank address</td><td><s3EditText value='MainViewModel/CurrentTenant/CompanyBankAccountDetails_Address' /></td></tr>");
                    sb.Append("<tr><td>Bank SWIFT code</td><td><s3EditText value='MainViewModel/CurrentTenant/CompanyBankAccountDetails_SwiftCode' /></td></tr>");
                    sb.Append("<tr><td>Bank account name</td><td><s3EditText value='MainViewModel/CurrentTenant/CompanyBankAccountDetails_AccountName' /></td></tr>");
                    sb.Append("<tr><td>Bank account number</td><td><s3EditText value='MainViewModel/CurrentTenant/CompanyBankAccountDetails_AccountNumber' /></td></tr>");
                    sb.Append("<tr><td>Contact person name</td><td><s3EditText value='MainViewModel/CurrentTenant/ContactPersonName' /></td></tr>");
                    sb.Append("<tr><td>Contact person skype</td><td><s3EditText value='MainViewModel/CurrentTenant/ContactPersonSkype' /></td></tr>");
                    sb.Append("<tr><td>Contact person phone</td><td><s3EditText value='MainViewModel/CurrentTenant/ContactPersonPhone' /></td></tr>");
                    sb.Append("</table>");
                    sb.Append("</div>");
                    sb.Append("<br/>");
                }

                sb.Append("<div style='background-color: #EEE'>");
                sb.Append("<b>PayPal API settings</b>");

                sb.Append("<table>");
                // checkedVisibleIds lists, separated by semicolons, the id attributes of the rows
                // below that follow this checkbox. Renaming one of those ids without updating this
                // list breaks the link. The min-payment row has no id, so it is not in the list.
                sb.Append("<tr><td>Enable PayPal payments from originators</td><td><s3CheckBox value='MainViewModel/CurrentTenant/PaypalApiEnableForOriginators' checkedVisibleIds='paypalApiUserName;paypalApiPassword;paypalApiSignature;paypalApiSandboxOrLive;paypalApiEnableCreditCardPaymentsForOriginators'  /></td></tr>");

                // The base currency is inserted as plain text after the input as a unit label,
                // e.g. "10 USD" when BaseCurrency is USD.
                sb.AppendFormat(@"<tr><td>Min. payment amount</td><td><s3EditText value='MainViewModel/CurrentTenant/OriginatorMinPaymentAmount' /> {0}</td></tr>", WebThreadContext.BaseCurrency);
                sb.AppendFormat(@"<tr id='paypalApiEnableCreditCardPaymentsForOriginators'><td>Enable payments from credit card to PayPal</td><td><s3CheckBox value='MainViewModel/CurrentTenant/PaypalApiEnableCreditCardPaymentsForOriginators' /></td></tr>");
                sb.AppendFormat(@"<tr id='paypalApiUserName'><td>User name</td><td><s3EditText value='MainViewModel/CurrentTenant/PaypalApiUserName' /></td></tr>");
                sb.AppendFormat(@"<tr id='paypalApiPassword'><td>Password</td><td><s3EditText value='MainViewModel/CurrentTenant/PaypalApiPassword' /></td></tr>");
                sb.AppendFormat(@"<tr id='paypalApiSignature'><td>Signature</td><td><s3EditText value='MainViewModel/CurrentTenant/PaypalApiSignature' /></td></tr>");
                // Unlike the other rows, this one has a single cell, with the label text placed
                // after the checkbox.
                sb.Append("<tr id='paypalApiSandboxOrLive'><td><s3CheckBox value='MainViewModel/CurrentTenant/PaypalSandboxOrLive' /> use sandbox API</td></tr>");
                sb.Append("</table>");

                sb.Append("</div>");
            }

            // This check sits outside the product check, so admins get the generic settings table
            // for every product variant.
            if (WebThreadContext.CurrentUserIsAdmin)
            {
                sb.AppendFormat("<s3table data='MainViewModel/SettingsItems' />");
            }


            // The same title string used for the h1 heading is passed as the page title, so the
            // heading and the page title stay in step.
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(sb.ToString(), null, false), title, "");
        }
    }
}
