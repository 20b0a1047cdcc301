/*
 * Renders the DID list page in three parts. An add form binds a number and terminator into NewDID
 * and runs AddNewDID. A bulk block imports a CSV file for a chosen terminator or assigns a number
 * range to an originator and user. A sortable table is bound to DIDsForWebUi.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class DidsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = "DIDs";

            string didTable = "";


            // ADD NEW ITEM
            {
                s.Append("<span style='background:#DDD; padding:3px'>");
                s.Append($"<b>Add new item: </b>");
                s.Append("&emsp;&emsp;");

                // Both add fields are bound to NewDID and marked applyWithCommand, alongside the
                // Add button that runs AddNewDID.
                s.Append("DID number: <s3EditText value='MainViewModel/DIDs/NewDID/DidNumber' applyWithCommand='true' width='150px'/>");
                s.Append(" <a href='/Terminators.html' title='Manage terminators'>Terminator</a>: <s3DropDown value='MainViewModel/DIDs/NewDID/TerminatorId' applyWithCommand='true' values='MainViewModel/Terminators/TerminatorIds' />");
                
                s.Append(" <s3Button command='MainViewModel/DIDs/AddNewDID' text='Add' refreshPage='true' />");

                s.Append("</span><hr/>");
            }

            s.Append("<div style='background:#DDD; padding:3px'>");
            s.Append("<b>Bulk operations: </b>");
            s.Append("<ul><li>");
            // The CSV import uses the terminator picked in the drop-down just before it.
            s.Append("Terminator: <s3DropDown value='MainViewModel/DIDs/UploadDidsCsvFile_TerminatorId' values='MainViewModel/Terminators/TerminatorIds' /> <s3UploadButton path='MainViewModel/DIDs/UploadDidsCsvFile' text='Import from CSV file' refreshPage='true' /><br/></li>");

            // The range assignment reads the originator, its user ID, and RangeFrom and RangeTo.
            // The originator drop-down refreshes the page when changed, and the user ID choices
            // come from AssignRangeToOriginatorUserIds.
            s.Append("<li><s3Button command='MainViewModel/DIDs/AssignRangeToOriginator' text='assign to originator' refreshPage='true' />: <s3DropDown value='MainViewModel/DIDs/AssignRangeToOriginatorId' refreshPage='true' values='MainViewModel/Originators/OriginatorIds' /> User ID: <s3DropDown value='MainViewModel/DIDs/AssignRangeToOriginatorUserId' applyWithCommand='true' values='MainViewModel/DIDs/AssignRangeToOriginatorUserIds' /> | number range from <s3EditText value='MainViewModel/DIDs/RangeFrom' width='100px'  /> to <s3EditText value='MainViewModel/DIDs/RangeTo' width='100px'  /></li>");
            s.Append("</div><hr/>");


            // SORTABLE LIST OF DIDS
            didTable = $"<s3table data='MainViewModel/DIDs/DIDsForWebUi' />";

            s.Append(didTable);


            // Each page in this folder ends the same way: placeholders are expanded, and the
            // result is wrapped with the title.
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }

	}
}
