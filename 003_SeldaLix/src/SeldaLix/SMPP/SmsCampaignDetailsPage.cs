using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.SMPP
{
    class SmsCampaignDetailsPage
    {
        /// <summary>
        /// Settings of the SMS campaign named by id; the rows follow the script type. An unknown id goes back to the list.
        /// </summary>
        public static void ProcessPage(WebServer.WebServer webServerCore, System.IO.StreamWriter writer, Uri requestUri)
        {
            string id = HttpUtility.ParseQueryString(requestUri.Query)["id"];
            var smsc = MainViewModel.Instance.SmsCampaigns.SmsCampaignsForWebUI.FirstOrDefault(x => x.SmsCampaignId == id);
            if (smsc == null)
            {
                WebThreadContext.CurrentResponse.Redirect("/SmsCampaigns.html");
                return;
            }

            StringBuilder text = new StringBuilder();
            text.Append("<s3RefreshButton /> | <a href='/SmsCampaigns.html'>go back to all SMS campaigns</a><br/>");
            string title = "SMS campaign " + HttpUtility.HtmlEncode(id);
            text.AppendFormat("<h1>{0}</h1>", title);
            text.AppendFormat("<table>" +
                "<tr><td>State</td><td><s3Text value='{0}/State' /> | enabled: <s3CheckBox value='{0}/Enabled' refreshPage='true' /></td></tr>" +
                "<tr><td>MC</td><td><s3DropDown value='{0}/McId' values='MainViewModel/Mcs/McIds' /> <a href='/Mcs.html'>configure MCs</a></td></tr>" +
                "<tr><td>Max MPS</td><td><s3EditText value='{0}/MaxMps' width='60px' /></td></tr>" +
                "<tr><td>Max total SMS count</td><td><s3EditText value='{0}/MaxTotalSmsCountToAttempt' width='80px' /> attempted: <s3Text value='{0}/TotalAttemptedSmsCount' /> <s3Button text='reset' command='{0}/ResetTotalAttemptedSmsCount' refreshPage='true' /></td></tr>" +
                "<tr><td>Script type</td><td><s3DropDown value='{0}/CallxmlScriptType' values='{0}/CallxmlScriptTypes' refreshPage='true' /> <i><s3Text value='{0}/CallxmlScriptDescription' /></i></td></tr>" +
                (smsc.CallxmlScriptType == SmsCampaign.CallxmlScriptType_sendSms
                    ? "<tr><td>Source / destination pattern</td><td><s3EditText value='{0}/Pattern_src' width='120px' /> <s3EditText value='{0}/Pattern_dst' width='120px' /></td></tr>" +
                      "<tr><td>Source / destination number list</td><td><s3DropDown value='{0}/NumberListId_src' values='MainViewModel/NumberListsManager/ListIds' /> <s3DropDown value='{0}/NumberListId_dst' values='MainViewModel/NumberListsManager/ListIds' /></td></tr>" +
                      "<tr><td>Message text</td><td><s3EditText value='{0}/MessageText' width='300px' singleLine='false' /></td></tr>"
                    : "<tr><td>CallXML script</td><td><s3EditText value='{0}/CallxmlScriptType_custom_xml' singleLine='false' width='500px' height='300px' /></td></tr>") +
                "</table>", "MainViewModel/SmsCampaigns/SmsCampaignsForWebUI/" + SecurityElement.Escape(id));

            webServerCore.WriteContentPage(writer, WebServer.ClientSideBindingProcedures.RenderHtmlPlaceholders(text.ToString(), null, false), title, "");
        }
    }
}
