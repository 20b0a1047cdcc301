/*
 * Renders the SIM events log page: a heading and a table bound to the SimEvents view-model path,
 * expanded by RenderHtmlPlaceholders and written in the shared page frame.
 */
using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    class SimEventsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            var content = new StringBuilder();
            string titleText = "SIM events log";

            content.AppendFormat("<h1>{0}</h1>", titleText);
            content.Append("<s3table data='MainViewModel/Sims/SimEvents' />");

            webServerCore.WriteContentPage(writer, content.ToString().RenderHtmlPlaceholders(), titleText, "");
        }
    }
}
