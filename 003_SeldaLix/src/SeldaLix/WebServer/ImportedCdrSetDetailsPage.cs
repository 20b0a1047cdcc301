/*
 * Renders the settings page for one imported CDR set, chosen by the "id" query parameter. The page
 * has bound editors for the CSV column names used to read caller, called, status, duration and
 * destroyed-time values. It also has an upload control for adding files and a table of the files
 * already imported. The id is inserted, escaped, into every binding path. No lookup is made here,
 * so an unknown id still produces the page.
 */
using System;
using System.Text;
using System.IO;
using System.Web;
using SeldaLix.Softswitch;
using System.Linq;
using System.Security;

namespace SeldaLix.WebServer
{ 
    internal class ImportedCdrSetDetailsPage
    {

        static public void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            // The value is null when the query has no "id" key. String.Format then renders the
            // title with empty quotes.
            String importedCdrSetId = HttpUtility.ParseQueryString(requestUri.Query)["id"];
            StringBuilder page = new StringBuilder();
            page.Append("<a href='/ImportedCdrSets.html'>go back to all imported CDR sets</a><br/>");
            String title = String.Format("Details of imported CDR set '{0}'", importedCdrSetId);
            page.AppendFormat("<h1>{0}</h1>", SecurityElement.Escape(title));
            // Every {0} becomes the escaped id, so for id set1 the caller column editor binds to
            // MainViewModel/ImportedCdrSets/ImportedCdrSets/set1/CallerIdColumnName. The ID itself
            // is shown as read-only s3Text, not as an editor. The upload button targets that set's
            // ImportFile path and reloads the page afterwards.
            page.AppendFormat("<table><tr><td>Imported CDR set ID</td><td><s3Text value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/ImportedCdrSetId'  /></td></tr>" +
                "<tr><td>Caller ID column name</td><td><s3EditText value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/CallerIdColumnName' width='150px' /></td></tr>" +
                "<tr><td>Called ID column name</td><td><s3EditText value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/CalledIdColumnName' width='150px' /></td></tr>" +
                "<tr><td>Status code column name</td><td><s3EditText value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/StatusCodeColumnName' width='150px' /></td></tr>" +
                "<tr><td>Answered/connected/billed duration (seconds) column name</td><td><s3EditText value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/AnsweredDurationSecColumnName' width='150px' /></td></tr>" +
                "<tr><td>Destroyed time column name</td><td><s3EditText value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/DestroyedTimeColumnName' width='150px' /></td></tr></tr></table>" +
                "<h3>CDR Files</h3>Import CSV file: <s3UploadButton path='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/ImportFile' text='upload' refreshPage='true' /><s3CheckBox value='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/IgnoreErrors' /> ignore errors in single rows" +
                "<s3Table data='MainViewModel/ImportedCdrSets/ImportedCdrSets/{0}/Files' />",
                SecurityElement.Escape(importedCdrSetId));
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(page.ToString()), title);
        }
    }
}
