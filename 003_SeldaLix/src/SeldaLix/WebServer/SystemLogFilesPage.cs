/*
 * Renders the system log files page as s3 placeholders expanded by RenderHtmlPlaceholders. It
 * holds a delete-all button behind a confirmation prompt, a log level drop-down that binds
 * MainViewModel/LogLevel with its choices from LogLevels, and a table bound to SystemLogFiles.
 */
using System.IO;
using System.Text;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    static class SystemLogFilesPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string title = "System log files";
            sb.AppendFormat("<h1>{0}</h1><s3Button text='delete all files' command='MainViewModel/DeleteAllSystemLogFiles' refreshPage='true' confirmation='Do you really want to delete all log files?' /> | log level: <s3DropDown value='MainViewModel/LogLevel' values='MainViewModel/LogLevels' />", title);
            sb.AppendFormat("<s3table data='MainViewModel/SystemLogFiles' />");
            webServerCore.WriteContentPage(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(sb.ToString()), title);
        }
    }
}
