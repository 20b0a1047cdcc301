/*
 * Renders the jobs page: a heading and one table bound to MainViewModel/Jobs/JobsForWebUi,
 * expanded and written like the other pages.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Text;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class JobsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder s = new StringBuilder();

            string pageTitle = $"Jobs";

            s.AppendFormat("<h1>{0}</h1>", pageTitle);


            s.AppendFormat("<s3Table data='MainViewModel/Jobs/JobsForWebUi' />");

            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle, "");
        }
    }
}
