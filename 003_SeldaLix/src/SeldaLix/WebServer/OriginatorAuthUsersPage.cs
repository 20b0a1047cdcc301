/*
 * Renders the SIP credential list of one originator: a batch-add form with a user name prefix and
 * count, a delete-all command with confirmation, and a table bound to the originator's AuthUsers.
 */
using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class OriginatorAuthUsersPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            StringBuilder s = new StringBuilder();

            string originatorId;
            // When the request belongs to a signed-in originator, that originator's own ID is used
            // and the originatorId query parameter is ignored.
            if (WebThreadContext.CurrentOriginator != null)
            {
                originatorId = WebThreadContext.CurrentOriginator.OriginatorId;
            }
            else
            {
                originatorId = HttpUtility.ParseQueryString(requestUri.Query)["originatorId"];
            }

            // The ID is HTML-encoded for the title; the back link uses the URL-encoded form as
            // {1}.
            string pageTitle = "Originator " + HttpUtility.HtmlEncode(originatorId) + " SIP authentication credentials";

            s.AppendFormat("<s3RefreshButton /> | <a href='/OriginatorDetails.html?originatorId={1}'>go back to originator details</a><br/><h1>{0}</h1>", pageTitle, HttpUtility.UrlEncode(originatorId));
            // {0} is the XML-escaped ID in every binding path. The prefix and count are bound to
            // the originator, and the Add command uses them.
            s.AppendFormat(@"<span style='background:#DDD; padding:3px'><b>Add batch of new items: </b>user name prefix: <s3EditText value='MainViewModel/Originators/Originators/{0}/AddNewAuthUsers_UserPrefix' applyWithCommand='true' width='80px'/> count: <s3EditText value='MainViewModel/Originators/Originators/{0}/AddNewAuthUsers_Count' applyWithCommand='true' width='80px'/> <s3Button command='MainViewModel/Originators/Originators/{0}/AddNewAuthUsers' text='Add' refreshPage='true' /> | <s3Button command='MainViewModel/Originators/Originators/{0}/DeleteAllAuthUsers' text='Delete all' refreshPage='true' confirmation='Do you really want to delete all items?' /></span><hr/>", SecurityElement.Escape(originatorId));
            
            
            s.AppendFormat("<s3table data='MainViewModel/Originators/Originators/{0}/AuthUsers' />", SecurityElement.Escape(originatorId));

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }

	}
}
