/*
 * Shows one number list by id and handles four query parameters that redirect from a campaign to
 * its number list. A dialer or SMS campaign id is turned into the matching list id, and the
 * browser is redirected back to this page with that id. Only a request without those parameters
 * renders the page. The page is markup of s3 placeholder elements bound to
 * MainViewModel/NumberListsManager/Lists/<id>, which RenderHtmlPlaceholders expands before
 * writing.
 */
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SMPP;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    class NumberListDetailsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            // These four checks read the query from WebThreadContext.CurrentRequest rather than
            // requestUri, and the first non-empty one wins, in the order cld, cli, dst, src.
            // Example: ?dialerCampaignId_NumberListId_cld=C1, where campaign C1 has
            // NumberListId_cld "L7", redirects to /NumberListDetails.html?id=L7.
            string dialerCampaignId_NumberListId_cld = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["dialerCampaignId_NumberListId_cld"];
            if (!String.IsNullOrEmpty(dialerCampaignId_NumberListId_cld))
            {
                string numberListId;
                // If no campaign matches, FirstOrDefault yields null, and the redirect carries an
                // empty id.
                numberListId = MainViewModel.Instance.DialerCampaigns.DialerCampaigns.Where(x => x.DialerCampaignId == dialerCampaignId_NumberListId_cld).Select(x => x.NumberListId_cld).FirstOrDefault();
                WebThreadContext.CurrentResponse.Redirect("/NumberListDetails.html?id=" + HttpUtility.UrlEncode(numberListId));
                // Returning right after Redirect keeps any page body from being written to the
                // redirected response.
                return;
            }

            string dialerCampaignId_NumberListId_cli = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["dialerCampaignId_NumberListId_cli"];
            if (!String.IsNullOrEmpty(dialerCampaignId_NumberListId_cli))
            {
                string numberListId;
                numberListId = MainViewModel.Instance.DialerCampaigns.DialerCampaigns.Where(x => x.DialerCampaignId == dialerCampaignId_NumberListId_cli).Select(x => x.NumberListId_cli).FirstOrDefault();
                WebThreadContext.CurrentResponse.Redirect("/NumberListDetails.html?id=" + HttpUtility.UrlEncode(numberListId));
                return;
            }

            string smsCampaignId_NumberListId_dst = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["smsCampaignId_NumberListId_dst"];
            if (!String.IsNullOrEmpty(smsCampaignId_NumberListId_dst))
            {
                string numberListId;
                numberListId = SmppModule.Instance.SmsCampaigns.SmsCampaignsForWebUI.Where(x => x.SmsCampaignId == smsCampaignId_NumberListId_dst).Select(x => x.NumberListId_dst).FirstOrDefault();
                WebThreadContext.CurrentResponse.Redirect("/NumberListDetails.html?id=" + HttpUtility.UrlEncode(numberListId));
                return;
            }


            string smsCampaignId_NumberListId_src = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["smsCampaignId_NumberListId_src"];
            if (!String.IsNullOrEmpty(smsCampaignId_NumberListId_src))
            {
                string numberListId;
                numberListId = SmppModule.Instance.SmsCampaigns.SmsCampaignsForWebUI.Where(x => x.SmsCampaignId == smsCampaignId_NumberListId_src).Select(x => x.NumberListId_src).FirstOrDefault();
                WebThreadContext.CurrentResponse.Redirect("/NumberListDetails.html?id=" + HttpUtility.UrlEncode(numberListId));
                return;
            }

            // A missing id leaves this null, and String.Format then renders the title as "Number
            // list '' details".
            string id = HttpUtility.ParseQueryString(requestUri.Query)["id"];
            StringBuilder sb = new StringBuilder();

            string title = String.Format("Number list '{0}' details", id);
            // The heading gets an HTML-encoded title, while the raw title string is what goes to
            // WriteContentPage as the page title.
            sb.AppendFormat("<h1>{0}</h1>", HttpUtility.HtmlEncode(title));

            // The id is XML-escaped because it is embedded inside single-quoted attribute paths.
            // The editor, Add button and upload button all target the same list path, and
            // refreshPage reloads the page after each action.
            sb.AppendFormat("<div style='background:#DDD; padding:3px; margin: 2px'>Add new items (one per line): <br/><s3EditText  value='MainViewModel/NumberListsManager/Lists/{0}/NewItems' applyWithCommand='true' width='150px' singleLine='false' height='30px'/><br/> <s3Button command='MainViewModel/NumberListsManager/Lists/{0}/AddNewItems' text='Add' refreshPage='true' /><br/>Append numbers from file (TXT, CSV): <s3UploadButton path='MainViewModel/NumberListsManager/Lists/{0}/AppendFile' text='upload' refreshPage='true' /></div>", System.Security.SecurityElement.Escape(id));
            // Changing FilterDisplayPrefix refreshes the page, so the ItemsForUi table below is
            // rebuilt under the new prefix setting.
            sb.AppendFormat("<div style='background:#DDD; padding:3px; margin: 2px'>Filter by prefix: <s3EditText value='MainViewModel/NumberListsManager/Lists/{0}/FilterDisplayPrefix' refreshPage='true' /> total count: <s3Text value='MainViewModel/NumberListsManager/Lists/{0}/ItemsCount' /></div>", System.Security.SecurityElement.Escape(id));
            sb.AppendFormat("<s3table data='MainViewModel/NumberListsManager/Lists/{0}/ItemsForUi' />", System.Security.SecurityElement.Escape(id));
            
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(sb.ToString()), title);
        }
    }
}
