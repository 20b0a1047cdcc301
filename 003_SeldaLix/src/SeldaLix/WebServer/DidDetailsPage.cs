/*
 * Renders the editor for one DID taken from the didId query parameter. Every field is a
 * client-side binding into DIDsForWebUi at that ID: enabled flag, terminator, number, and the
 * assigned originator and auth user.
 */
using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class DidDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            // The ID is not checked against existing DIDs here; it is only escaped before going
            // into the binding paths.
            string didId = HttpUtility.ParseQueryString(requestUri.Query)["didId"];

            StringBuilder s = new StringBuilder();
            s.Append("<s3RefreshButton /> | <a href='/DIDs.html'>go back to all DIDs</a><br/>");

            string pageTitle = $"DID details";

            s.AppendFormat("<h1>{0}</h1>", pageTitle);
            // {0} is the XML-escaped ID. The originator drop-down refreshes the page when changed,
            // and the user ID drop-down takes its choices from the same DID's
            // OriginatorAuthUserIds.
            s.AppendFormat("<table>" +
                "<tr><td>Enabled</td>" +
                    "<td><s3CheckBox  value='MainViewModel/DIDs/DIDsForWebUi/{0}/Enabled' /></td></tr>" +
                "<tr><td>Terminator</td>" +
                    "<td><s3Text  value='MainViewModel/DIDs/DIDsForWebUi/{0}/TerminatorId' /></td></tr>" +
                "<tr><td>DID number</td>" +
                    "<td><s3EditText  value='MainViewModel/DIDs/DIDsForWebUi/{0}/DidNumber' /></td></tr>" +
                "<tr><td>Assigned originator</td>" +
                    "<td><s3DropDown  value='MainViewModel/DIDs/DIDsForWebUi/{0}/OriginatorId' refreshPage='true' values='MainViewModel/Originators/OriginatorIds'  /></td>" +
                    "<td><a href='/Originators.html'>configure originators</a></td></tr>" +
                "<tr><td>Assigned originator auth. user ID</td>" +
                    "<td><s3DropDown  value='MainViewModel/DIDs/DIDsForWebUi/{0}/OriginatorUserId'  values='MainViewModel/DIDs/DIDsForWebUi/{0}/OriginatorAuthUserIds'  /></td></tr>" +
                "</table>"
                , SecurityElement.Escape(didId), HttpUtility.UrlEncode(didId));

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }

	}
}
