/*
 * Lists routing groups in a table and offers a bar for adding one. The bar has an id field bound
 * to NewRoutingGroup/RoutingGroupId and an Add button that runs AddNewRoutingGroup and reloads the
 * page.
 */
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    partial class RoutingGroupsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder t = new StringBuilder();

            string pageTitle = "Routing groups";
            t.AppendFormat("<h1>{0}<s3SstLink id='db_entities_routinggroups' /></h1>", pageTitle);
            t.Append("<span style='background:#DDD; padding:3px'>");
            t.Append("<b>Add new routing group: </b>");
            t.Append("&emsp;&emsp;");
            // The field's label text comes from CommonHtml.IdName, the only format argument.
            t.AppendFormat("{0}: <s3EditText " +
                            " value='MainViewModel/RoutingGroups/NewRoutingGroup/RoutingGroupId'"
                            +" applyWithCommand='true' width='150px'/> ", CommonHtml.IdName);
                      
            t.Append(" <s3Button command='MainViewModel/RoutingGroups/AddNewRoutingGroup' text='Add' refreshPage='true' />");
            t.Append("</span><hr/>");
            
            t.Append("<s3table data='MainViewModel/RoutingGroups/RoutingGroups' />");


            webServerCore.WriteContentPage(writer,
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }
}
