using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The CDR columns that the tenant's CDR pages show (TenantViewModel.CdrColumnsForWebUI): a column
    /// unchecked here is hidden on /CDR.html.
    /// </summary>
    static class CdrColumnsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            var content = new StringBuilder("<h1>CDR columns</h1><a href='/CDR.html'>go back to CDR</a><br/><br/>");
            content.Append("<s3Table data='MainViewModel/CurrentTenant/CdrColumnsForWebUI' />");
            webServerCore.WriteContentPage(writer, content.ToString().RenderHtmlPlaceholders(), "CDR columns");
        }
    }
}
