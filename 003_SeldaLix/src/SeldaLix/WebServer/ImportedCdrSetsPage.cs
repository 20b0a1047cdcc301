/*
 * Renders the list of imported CDR sets: a form for adding a new set by ID, and a bound table of
 * the existing sets. The output goes through placeholder rendering and WriteContentPage, like the
 * other pages.
 */
using System;
using System.Text;
using System.IO;

namespace SeldaLix.WebServer
{ 

    internal class ImportedCdrSetsPage
    {


        static public void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder page = new StringBuilder();

            String title = "Imported CDR sets";
            page.AppendFormat("<h1>{0}</h1>", title);
            page.Append("<div style='background:#DDD; padding:3px'>");

            page.Append("<b>Add new CDR set: </b>");
            page.Append("&emsp;&emsp;");
            // applyWithCommand='true' is set on this editor, and the entered ID is used by the
            // AddNewImportedCdrSet button below. The tooltip states that the ID must be unique and
            // cannot be changed later.
            page.Append("<span title='Identifies the imported CDR set in the system. It must be unique. It can not be changed later'>ID</span>: <s3EditText value='MainViewModel/ImportedCdrSets/NewImportedCdrSet/ImportedCdrSetId' applyWithCommand='true' width='100px'/>");

            page.Append("&emsp;&emsp;<s3Button command='MainViewModel/ImportedCdrSets/AddNewImportedCdrSet' text='Add' refreshPage='true' /></div>");

            page.AppendFormat("<s3Table data='MainViewModel/ImportedCdrSets/ImportedCdrSets' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(page.ToString()), title);
        }
    }
}
