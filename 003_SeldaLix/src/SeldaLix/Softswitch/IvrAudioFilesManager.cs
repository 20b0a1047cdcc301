using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// The audio files that the web UI uploads for playing (the "Audio files" page, the dialer campaigns' audio
    /// drop-down): files in &lt;BaseDirectory&gt;/IvrAudioFiles/[&lt;tenantId&gt;/], named by their short file names.
    /// </summary>
    public class IvrAudioFilesManager
    {
        internal static string GetDirectory(string tenantId)
        {
            var d = Path.Combine(StaticObjects.BaseDirectory, "IvrAudioFiles");
            if (!string.IsNullOrEmpty(tenantId)) d = Path.Combine(d, tenantId);
            return d;
        }

        public IEnumerable<IvrAudioFile> IvrAudioFiles
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                var d = GetDirectory(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
                if (!Directory.Exists(d))
                    return new List<IvrAudioFile>();
                return Directory.GetFiles(d).OrderBy(x => x).Select(x => new IvrAudioFile(x)).ToList();
            }
        }

        public IEnumerable<string> IvrAudioFiles_ShortFileNames => new[] { "" }.Concat(IvrAudioFiles.Select(x => x.ShortFileName));

        /// <summary>
        /// Saves (or replaces) the file under its short name.
        /// </summary>
        public void UploadFile(string fileName, byte[] data)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var shortFileName = Path.GetFileName(fileName);
            var d = GetDirectory(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
            Directory.CreateDirectory(d);
            File.WriteAllBytes(Path.Combine(d, shortFileName), data);
        }

        public class IvrAudioFile : IDataElementForHtmlTable
        {
            public readonly string FullFileName;
            public string ShortFileName => Path.GetFileName(FullFileName);
            public IvrAudioFile(string fullFileName) { FullFileName = fullFileName; }
            public ICommand Delete => new DelegateCommand(() =>
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                File.Delete(FullFileName);
            });
            string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>File</th><th>Size, bytes</th><th></th></tr>";
            string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td>{1}</td><td><s3Button text='delete' command='Delete' refreshTable='true' /></td></tr>", HttpUtility.HtmlEncode(ShortFileName), new FileInfo(FullFileName).Length);
            string IDataElementForHtmlTable.Id => ShortFileName;
        }
    }
}
