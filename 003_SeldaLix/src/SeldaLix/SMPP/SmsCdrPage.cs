using System.Text;

namespace SeldaLix.SMPP
{
    /// <summary>
    /// The SMS CDR: the messages received and sent by the SMPP module, newest first.
    /// </summary>
    class SmsCdrPage
    {
        public static void ProcessPage(WebServer.WebServer webServerCore, System.IO.StreamWriter writer)
        {
            StringBuilder text = new StringBuilder();
            string title = "SMS CDR";
            text.AppendFormat("<h1>{0}</h1>", title);
            text.Append("Max. displayed SMS count: <s3EditNumber value='MainViewModel/SmsCdr/MaxDisplayedSmsCount' width='60px' /> <s3RefreshButton />");
            text.Append("<s3Table data='MainViewModel/SmsCdr/CdrForWebUi' />");
            webServerCore.WriteContentPage(writer, WebServer.ClientSideBindingProcedures.RenderHtmlPlaceholders(text.ToString(), null, false), title, "");
        }
    }
}
