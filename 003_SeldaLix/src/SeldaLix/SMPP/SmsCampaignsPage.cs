/*
 * Builds the SMS campaigns page as HTML with s3 placeholders bound to MainViewModel/SmsCampaigns,
 * then renders it and writes it out. The add form binds its fields to NewSmsCampaign, its button
 * runs AddNewSmsCampaign, and the table lists SmsCampaignsForWebUI.
 */
using System.Text;

namespace SeldaLix.SMPP
{
    class SmsCampaignsPage
    {
        public static void ProcessPage(WebServer.WebServer webServerCore,
                        System.IO.StreamWriter writer)
        {
            StringBuilder text = new StringBuilder();

            string title = "SMS campaigns";
            text.AppendFormat("<h1>{0}</h1>", title);

            text.Append("The SMS campaigns generate outgoing SMSes to some provider/vendor/MC<br/><br/>");
            text.Append("<div style='background:#DDD; padding:3px'>");
            text.Append("<b>Add new SMS campaign: </b>");
            // Choosing a script type refreshes the page, so the shown description matches the new
            // type.
            text.Append("&emsp;&emsp;script type: <s3DropDown value='MainViewModel/SmsCampaigns/NewSmsCampaign/CallxmlScriptType' values='MainViewModel/SmsCampaigns/NewSmsCampaign/CallxmlScriptTypes' refreshPage='true' /> <i><s3Text value='MainViewModel/SmsCampaigns/NewSmsCampaign/CallxmlScriptDescription' /></i><br/> ");
            // The MC choices come from MainViewModel/Mcs/McIds, and AddNewSmsCampaign rejects an
            // empty selection.
            text.Append("<span title='Identifies the campaign in the system. It must be unique'>ID</span>: <s3EditText value='MainViewModel/SmsCampaigns/NewSmsCampaign/SmsCampaignId' applyWithCommand='true' width='100px'/> MC: <s3DropDown value='MainViewModel/SmsCampaigns/NewSmsCampaign/McId' values='MainViewModel/Mcs/McIds' applyWithCommand='true' /> <a href='/Mcs.html'>configure MCs</a>");
            text.Append(" Max MPS: <s3EditText value='MainViewModel/SmsCampaigns/NewSmsCampaign/MaxMps' applyWithCommand='true' width='60px' />");

            text.Append("&emsp;&emsp;<s3Button command='MainViewModel/SmsCampaigns/AddNewSmsCampaign' text='Add' refreshPage='true' /></div>");

            text.AppendFormat("<s3RefreshButton /> <s3Table data='MainViewModel/SmsCampaigns/SmsCampaignsForWebUI' />");

            // The s3 tags are replaced with rendered HTML on the server before the page wrapper is
            // written.
            string content = WebServer.ClientSideBindingProcedures.RenderHtmlPlaceholders(text.ToString(), null, false);
            webServerCore.WriteContentPage(writer, content, title, "");
        }

    }
}
