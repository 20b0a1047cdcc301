using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The incoming calls' CallXML script (MainViewModel.IncomingCallXmlForVisualWebUI; a tenant's own one for a
    /// tenant): /Incoming.html edits it as text, /IncomingVisual.html in the CallXML editor. The next call runs it.
    /// </summary>
    static class IncomingPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, bool visual)
        {
            var content = new StringBuilder();
            string title = "Incoming calls script";
            content.AppendFormat("<h1>{0}</h1>", title);
            content.Append(visual ? "<a href='/Incoming.html'>edit as text</a>" : "<a href='/IncomingVisual.html'>visual editor</a>");
            content.Append(" | <a href='/CallXmlDocumentation.html'>CallXML documentation</a><br/><br/>");
            content.Append(visual ? "<s3CallXmlEditor value='MainViewModel/IncomingCallXmlForVisualWebUI' />"
                : "<s3EditText value='MainViewModel/IncomingCallXmlForVisualWebUI' singleLine='false' width='800px' height='300px' />");
            webServerCore.WriteContentPage(writer, content.ToString().RenderHtmlPlaceholders(), title);
        }
    }
}
