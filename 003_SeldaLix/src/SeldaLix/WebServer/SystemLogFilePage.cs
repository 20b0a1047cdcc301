/*
 * Streams one log file to the response as plain text, chosen by the date folder and file name in
 * the query string under Logs.Log.path. Both names are checked for path separators, and date is
 * also checked for "..", before the read-access assertion runs. The file is opened with
 * FileShare.ReadWrite so that a log still held open for writing can be read.
 */
using System;
using System.IO;
using System.Web;

namespace SeldaLix.WebServer
{
    static class SystemLogFilePage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer, Uri requestUri)
        {
            string date = HttpUtility.ParseQueryString(requestUri.Query)["date"];
            string file = HttpUtility.ParseQueryString(requestUri.Query)["file"];

            if (file.Contains(@"\") || file.Contains(@"/")) throw new UnauthorizedAccessException();
            if (date.Contains(@"\") || date.Contains(@"/") || date == "..") throw new UnauthorizedAccessException();

            WebThreadContext.AssertReadAccessForWebAPI();

            var log = File.Open(Path.Combine(Logs.Log.path, date, file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                WebThreadContext.CurrentResponse.ContentType = "text/plain";
                // Flush sends any text already buffered in the writer to BaseStream before the raw
                // file bytes are copied, which keeps the output in order.
                writer.Flush();
                log.CopyTo(writer.BaseStream);
            }
            finally
            {
                log.Close();
            }
        }
    }
}
