/*
 * Builds the CallXML documentation page from a fixed heading followed by the prebuilt HTML
 * fragment of each value in CallXmlDocs, then passes it to the server's content-page writer.
 */
using SeldaLix.SIP.MvvmLevel;
using static SeldaLix.SIP.MvvmLevel.Lib.HtmlDocParser;
using System.IO;
using System.Linq;
using System.Text;

namespace SeldaLix.WebServer
{
    static class CallXmlDocumentationPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string title = "CallXML documentation";
            sb.AppendFormat("<h1>{0}</h1>", title);
            
            foreach(var callXmlAction in CallXmlDocs.Values)
            {
                // Fragments are appended unescaped, so each one must already be valid HTML.
                sb.Append(callXmlAction.HtmlForCallXmlDocumentationPage);
            }

            webServerCore.WriteContentPage(writer, sb.ToString(), title);
        }
    }
}
