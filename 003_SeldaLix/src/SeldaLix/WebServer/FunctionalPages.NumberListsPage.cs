/*
 * Builds the number lists page and writes it as a content page after its s3 placeholders are
 * rendered. The page has a heading with a description, an upload button with a row-separator
 * choice, and a table bound to the lists.
 */
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    partial class NumberListsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder t = new StringBuilder();

            string pageTitle = "Lists of numbers (whitelists, blacklists)";
            // {0} is the title. The upload button posts to the UploadFile path and reloads the
            // page. The separator dropdown has no refreshPage, so choosing a separator does not
            // reload.
            t.AppendFormat("<h1>{0}</h1>"
                + "<p>Number lists are general lists of numbers, or pairs of numbers - dialed numbers for call generator (dialer campaigns), CLI(A)/CLD(B)/CLI;CLD(A;B) numbers for static filters (blacklists, whitelists) - exact numbers, prefixes, suffixes</p>"
                + "upload new list (TXT, CSV): <s3UploadButton"+
                " path='MainViewModel/NumberListsManager/UploadFile'"
                + " text='upload'"
                + " refreshPage='true' />"
                + "<br/>"
                + "rows separator: <s3DropDown value='MainViewModel/NumberListsManager/UploadFile_RowsSeparator' values='MainViewModel/NumberListsManager/UploadFile_RowsSeparators'/>",
                pageTitle);

            // Called without arguments, so braces in this string would still be parsed as format
            // items.
            t.AppendFormat("<s3Table data='MainViewModel/NumberListsManager/Lists' />");


            webServerCore.WriteContentPage(writer, 
                ClientSideBindingProcedures.RenderHtmlPlaceholders(t.ToString()),
                pageTitle);
        }
    }
}
