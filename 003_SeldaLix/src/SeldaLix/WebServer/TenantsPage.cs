/*
 * Renders the tenant administration page, and throws UnauthorizedAccessException when multitenancy
 * is disabled. The editors bind to fields of MainViewModel/Tenants/NewTenant, the Add button runs
 * AddNewTenant, and a table lists TenantsForWebUi next to a checkbox bound to ShowExpiredTenants.
 * Everything is s3 placeholder markup passed through RenderHtmlPlaceholders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    class TenantsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            // The check runs before any markup is built, so a disabled setup produces no partial
            // page.
            if (!WebThreadContext.EnableMultitenancy)
            {
                throw new UnauthorizedAccessException();
            }

            StringBuilder sb = new StringBuilder();
            string title = "Tenants";

            sb.AppendFormat("<h1>{0}</h1>", title);
            sb.Append("The software can be used by multiple users at a time ('tenants'). Each tenant is independent from others<br/><br/>");

            sb.Append("<div style='background:#DDD; padding:3px'>");
            sb.Append("<b>Add new item: </b>");
            sb.Append("&emsp;&emsp;");
            // Each editor sets applyWithCommand='true'. The Add button below has
            // refreshPage='true', so the page reloads after AddNewTenant runs.
            sb.Append("<span title='Email identifies the tenant in the system. It must be unique. It can not be changed later'>Email</span>: <s3EditText  value='MainViewModel/Tenants/NewTenant/TenantId' applyWithCommand='true' width='200px'/>");
            sb.Append(" Password: <s3EditText  value='MainViewModel/Tenants/NewTenant/Password' applyWithCommand='true' width='100px' />");
            sb.Append(" Max channels: <s3EditText  value='MainViewModel/Tenants/NewTenant/MaxChannelsCount' applyWithCommand='true' width='80px' />");
            sb.Append(" <br/>Registered from IP: <s3EditText  value='MainViewModel/Tenants/NewTenant/RegisteredFromIpAddress' applyWithCommand='true' width='100px' />");
            sb.Append(" Reg. info: <s3EditText  value='MainViewModel/Tenants/NewTenant/RegistrationInfo' applyWithCommand='true' width='100px' />");
            sb.Append(" <s3Button command='MainViewModel/Tenants/AddNewTenant' text='Add' refreshPage='true' /></div>");

            // Unlike the delete-all button on the log files page, this cleanup button has neither
            // a confirmation prompt nor refreshPage.
            sb.Append(@"<s3Button command='MainViewModel/Tenants/ClearDatabaseNotUsedByTenants' text='clean database records that are not used by tenants' />");
            // Toggling the checkbox sets ShowExpiredTenants and reloads the page, which re-renders
            // the tenants table.
            sb.Append("<s3CheckBox value='MainViewModel/Tenants/ShowExpiredTenants' refreshPage='true' /> show expired trials");

            sb.AppendFormat(@"<s3Table data='MainViewModel/Tenants/TenantsForWebUi' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(sb.ToString()), title);
        }
    }
}
