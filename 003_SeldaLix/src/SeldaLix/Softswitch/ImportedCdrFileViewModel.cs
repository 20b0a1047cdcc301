/*
 * Represents one imported CDR file as a row of an HTML table. It supplies the header and row
 * markup and uses the short file name as the row id. It also exposes a command that deletes the
 * file and a property that returns the file's whole contents, and both of these work on the full
 * path.
 */
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System.IO;
using System.Windows.Input;

namespace SeldaLix.Softswitch
{
    public class ImportedCdrFileViewModel : IDataElementForHtmlTable
    {
        public string ShortFileName { get; set; }
        public string FullFileName { get; set; }

        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get { return "<tr><th>File Name</th><th></th></tr>"; }
        }
        string IDataElementForHtmlTable.HtmlTableRow
        {
            // Both places in the row markup receive the HTML-encoded short name, and the markup's
            // command='Delete' and source='FileData' match the names of the members below.
            get { return string.Format("<tr><td>{0}</td><td><s3Button text='delete' command='Delete' refreshTable='true' confirmation='Do you really want to delete the CDR file?' /> | <s3DownloadButton text='download' fileName=\"{0}\" source='FileData' /></td></tr>", System.Web.HttpUtility.HtmlEncode(ShortFileName), System.Web.HttpUtility.UrlEncode(ShortFileName)); }
        }
        string IDataElementForHtmlTable.Id
        {
            get { return ShortFileName; }
        }

        public ICommand Delete
        {
            get
            {
                return new DelegateCommand(() => File.Delete(FullFileName));
            }
        }

        public byte[] FileData
        {
            get
            {
                return File.ReadAllBytes(FullFileName);
            }
        }
    }
}
