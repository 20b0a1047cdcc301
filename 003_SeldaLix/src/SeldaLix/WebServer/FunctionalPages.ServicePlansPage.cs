/*
 * Lists service plans and offers a bar for adding one. Data for the new plan sits under
 * NewServicePlan: an id field labelled with CommonHtml.IdName and a dropdown of tariff ids. The
 * Add button runs AddNewServicePlan and reloads the page. The markup passes through
 * RenderHtmlPlaceholders before it is written.
 */
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    partial class ServicePlansPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder t = new StringBuilder();

            string pageTitle = "Service plans";
            t.AppendFormat("<h1>{0}<s3SstLink id='db_entities_serviceplans' /></h1>", pageTitle);
            t.Append("<s3SstText id='gui_serviceplans' />");

            t.Append("<div style='background:#DDD; padding:3px'>");
            t.Append("<b>Add new service plan: </b>");
            t.Append("&emsp;&emsp;");
            t.AppendFormat("{0}: <s3EditText "
                           + " value='MainViewModel/ServicePlans/NewServicePlan/ServicePlanId'"
                           + " applyWithCommand='true' width='150px'/> ", CommonHtml.IdName);
            
            // The Tariff label links to /Tariffs.html. Its dropdown lists the ids from
            // MainViewModel/Pricelists/TariffIds.
            t.Append("<a href='/Tariffs.html' title='Manage tariffs'>Tariff</a><s3SstLink id='gui_serviceplans_tariff' showTooltip='true'/>: <s3DropDown"
                     + " value='MainViewModel/ServicePlans/NewServicePlan/PricelistId'"
                     + " values='MainViewModel/Pricelists/TariffIds'"
                     + " applyWithCommand='true' width='150px'/> ");
            t.Append(" <s3Button"
                     + " command='MainViewModel/ServicePlans/AddNewServicePlan'"
                     + " text='Add'"
                     + " refreshPage='true' />");
            t.Append("</div>");

            // Table of all service plans, bound to MainViewModel/ServicePlans/ServicePlans.
            t.Append("<s3table data='MainViewModel/ServicePlans/ServicePlans' />");

            webServerCore.WriteContentPage(writer, 
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }
}
