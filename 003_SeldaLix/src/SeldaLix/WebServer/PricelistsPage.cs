/*
 * Renders the list page for either tariffs or destination sets, with a form for adding a new entry
 * and a table bound to the matching MainViewModel collection; the flag chooses every label,
 * binding path and command.
 */
using System.Text;
using WebServerLib;
using System.IO;

namespace SeldaLix.WebServer
{
    static class PricelistsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, bool tariffsOrDestinationSetsPage)
        {
            StringBuilder content = new StringBuilder();

            string title = tariffsOrDestinationSetsPage ? "Tariffs" : "Destination sets";
            content.AppendFormat("<h1>{0}<s3SstLink id='db_entities_tariffs_destination_sets' /></h1>", title);
            content.Append(tariffsOrDestinationSetsPage ? "<s3SstText id='gui_tariffs' /><br/><br/>" : "<s3SstText id='gui_destination_sets' /><br/><br/>");

            content.Append("<span style='background:#DDD; padding:3px'>");
            content.Append(tariffsOrDestinationSetsPage ? "<b>Add new tariff: </b>" : "<b>Add new destination set: </b>");
            content.Append("&emsp;&emsp;");
            // The entered id goes to PricelistId of NewTariff or NewDestinationSet, and the Add
            // button runs AddNewTariff or AddNewDestinationSet, then refreshes the page.
            content.AppendFormat("{0}: <s3EditText  value='MainViewModel/Pricelists/{1}/PricelistId' applyWithCommand='true' width='150px'/>", CommonHtml.IdName, tariffsOrDestinationSetsPage ? "NewTariff" : "NewDestinationSet");
            content.AppendFormat(" <s3Button command='MainViewModel/Pricelists/{0}' text='Add' refreshPage='true' />", tariffsOrDestinationSetsPage ? "AddNewTariff" : "AddNewDestinationSet");
            content.Append("</span><hr/>");

            // These are the same Tariffs and DestinationSets collection names that the details
            // page uses in its binding paths.
            content.AppendFormat("<s3table data='MainViewModel/Pricelists/{0}' />", tariffsOrDestinationSetsPage ? "Tariffs" : "DestinationSets");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(content.ToString(), null), title, "");
        }
    }
}
