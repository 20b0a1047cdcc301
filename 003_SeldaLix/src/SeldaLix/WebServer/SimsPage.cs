/*
 * Renders the SIM cards list page, with a gateway filter, bulk action buttons and a refresh button
 * above a table bound to the filtered SIM list.
 */
using System.Linq;
using System.Text;
using System.IO;

namespace SeldaLix.WebServer
{
    class SimsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string heading = "SIM cards";
            sb.AppendFormat("<h1>{0}</h1>", heading);
            // Choosing a gateway stores it in WebUserCommonFields/Sims_FilterGatewayId and reloads
            // the page, and the table reads SimsFiltered. The bulk buttons reload the page too,
            // and only the delete button asks for confirmation first.
            sb.Append("Gateway: <s3DropDown values='MainViewModel/Sims/GatewayIdsForFilter' value='MainViewModel/WebUserCommonFields/Sims_FilterGatewayId' refreshPage='true' />&emsp;&emsp;<s3Button text='enable all' command='MainViewModel/Sims/EnableAll' refreshPage='true'/> <s3Button text='disable all' command='MainViewModel/Sims/DisableAll' refreshPage='true'/> <s3Button text='block all' command='MainViewModel/Sims/MarkAllAsBlocked' refreshPage='true'/> <s3Button text='unblock all' command='MainViewModel/Sims/MarkAllAsUnblocked' refreshPage='true'/> <s3Button text='delete offline SIMs' command='MainViewModel/Sims/DeleteOfflineSims' refreshPage='true' confirmation='Do you really want to delete all offline SIMs?'/> &emsp;<s3RefreshButton /><s3table data='MainViewModel/Sims/SimsFiltered' />");

            var page = sb.ToString();
            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);

            webServerCore.WriteContentPage(writer, page, heading);
        }
    }
}
