/*
 * Builds the audio files page from a heading, a multi-file upload button and a table bound to the
 * IVR audio file list, and renders the placeholder tags before writing.
 */
using System.Text;
using System.IO;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    class AudioFilesManagerPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();

            string heading = "Audio Files";
            // The upload goes to IvrAudioFilesManager/UploadFile and refreshes the page so new
            // files appear in the table.
            sb.AppendFormat("<h1>{0}</h1>upload new audio file(s): <s3UploadButton path='MainViewModel/IvrAudioFilesManager/UploadFile' text='upload' refreshPage='true' multiple='true' />", heading);

            sb.AppendFormat("<s3table data='MainViewModel/IvrAudioFilesManager/IvrAudioFiles' />", 1000);

            var page = sb.ToString();
            page = ClientSideBindingProcedures.RenderHtmlPlaceholders(page);

            webServerCore.WriteContentPage(writer, page, heading);
        }
    }
}
