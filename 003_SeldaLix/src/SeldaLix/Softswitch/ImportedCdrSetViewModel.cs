using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.VoipStatus;
namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A named set of uploaded CSV files for a tenant. The column names say which uploaded header
    /// holds each field.
    /// </summary>
    public class ImportedCdrSetViewModel : IDataElementForHtmlTable
    {
        public ImportedCdrSetViewModel()
        {
        }
        /// <summary>
        /// A call with no arguments binds to the parameterless constructor. Only an explicit true
        /// marks the instance as the new-item form.
        /// </summary>
        public ImportedCdrSetViewModel(bool instanceToAddNewItems = false)
        {
            InstanceToAddNewItems = instanceToAddNewItems;
            if (instanceToAddNewItems)
            {
                InitializeDefaultFieldsForNewImportedCdrSet();
            }
        }
        public void InitializeDefaultFieldsForNewImportedCdrSet()
        {
            ImportedCdrSetId = "";
        }
        public override string ToString()
        {
            return String.IsNullOrEmpty(TenantId) ? ImportedCdrSetId : TenantId + "_" + ImportedCdrSetId;
        }
        public bool InstanceToAddNewItems { get; set; }
        public string ImportedCdrSetId { get; set; }
        public string TenantId { get; set; }
        private string _callerIdColumnName;
        private string _calledIdColumnName;
        private string _statusCodeColumnName;
        private string _answeredDurationSecColumnName;
        private string _destroyedTimeColumnName;
        public string CallerIdColumnName
        {
            get { return _callerIdColumnName; }
            // Stored in lower case so header matching in ImportFile ignores case. Each change
            // saves the settings unless this is the form instance.
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _callerIdColumnName = value?.ToLower(); MainViewModel.Instance.ImportedCdrSets.OnImportedCdrSetEdited(this); }
        }
        public string CalledIdColumnName
        {
            get { return _calledIdColumnName; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _calledIdColumnName = value?.ToLower(); MainViewModel.Instance.ImportedCdrSets.OnImportedCdrSetEdited(this); }
        }
        public string StatusCodeColumnName
        {
            get { return _statusCodeColumnName; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _statusCodeColumnName = value?.ToLower(); MainViewModel.Instance.ImportedCdrSets.OnImportedCdrSetEdited(this); }
        }
        public string AnsweredDurationSecColumnName
        {
            get { return _answeredDurationSecColumnName; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _answeredDurationSecColumnName = value?.ToLower(); MainViewModel.Instance.ImportedCdrSets.OnImportedCdrSetEdited(this); }
        }
        public string DestroyedTimeColumnName
        {
            get { return _destroyedTimeColumnName; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _destroyedTimeColumnName = value?.ToLower(); MainViewModel.Instance.ImportedCdrSets.OnImportedCdrSetEdited(this); }
        }
        public TenantViewModel Tenant
        {
            get
            {
                // The form instance belongs to whichever tenant is signed in for the current
                // request.
                if (InstanceToAddNewItems)
                {
                    return WebThreadContext.CurrentTenantCL;
                }
                else
                {
                    return MainViewModel.Instance.Tenants.GetTenantById(TenantId, false);
                }
            }
        }
        public ICommand Remove
        {
            get
            {
                return new DelegateCommand(
              () =>
              {
                  WebThreadContext.AssertWriteAccessForWebAPI();
                  // The path uses the current request's tenant, not this set's TenantId, so this
                  // must run in the owning tenant's context.
                  var directory = GetFilesDirectoryPath(createDirectories: false);
                  if (Directory.Exists(directory))
                  {
                      Directory.Delete(directory, recursive: true);
                  }
                  // The files are deleted first. The set is then dropped from the list and the
                  // settings are saved.
                  MainViewModel.Instance.ImportedCdrSets.ImportedCdrSetsForAllTenants.Remove(this);
                  MainViewModel.Instance.ImportedCdrSets.OnImportedCdrSetEdited(this);
              });
            }
        }
        public XElement ToXml()
        {
            var e =
                new XElement("importedCdrSet",
                  new XAttribute("tenantId", TenantId),
                  new XAttribute("importedCdrSetId", ImportedCdrSetId),
                  new XAttribute("callerIdColumnName", _callerIdColumnName ?? ""),
                  new XAttribute("calledIdColumnName", _calledIdColumnName ?? ""),
                  new XAttribute("statusCodeColumnName", _statusCodeColumnName ?? ""),
                  new XAttribute("answeredDurationSecColumnName", _answeredDurationSecColumnName ?? ""),
                  new XAttribute("destroyedTimeColumnName", _destroyedTimeColumnName ?? "")
                );
            return e;
        }
        public static ImportedCdrSetViewModel FromXml(XElement e)
        {
            // Fields are assigned directly, bypassing the setters. Loading therefore checks no
            // write access and triggers no save. Missing attributes give null.
            var x = new ImportedCdrSetViewModel()
            {
                TenantId = (string)e.Attribute("tenantId"),
                ImportedCdrSetId = (string)e.Attribute("importedCdrSetId"),
                _callerIdColumnName = (string)e.Attribute("callerIdColumnName"),
                _calledIdColumnName = (string)e.Attribute("calledIdColumnName"),
                _statusCodeColumnName = (string)e.Attribute("statusCodeColumnName"),
                _answeredDurationSecColumnName = (string)e.Attribute("answeredDurationSecColumnName"),
                _destroyedTimeColumnName = (string)e.Attribute("destroyedTimeColumnName"),
            };
            return x;
        }
        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                return "<tr><th>ID</th><th></th></tr>";
            }
        }
        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                return $"<tr><td>{System.Web.HttpUtility.HtmlEncode(ImportedCdrSetId)}</td><td><a href='/ImportedCdrSetDetails.html?id={System.Web.HttpUtility.UrlEncode(ImportedCdrSetId)}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the imported CDR set?' /></td></tr>";
            }
        }
        string IDataElementForHtmlTable.Id
        {
            get
            {
                return ImportedCdrSetId;
            }
        }
        /// <summary>
        /// Layout is Base/[tenant]/ImportedCDR/&lt;id&gt;, with no tenant level for the admin. With
        /// createDirectories false the path is only computed.
        /// </summary>
        private string GetFilesDirectoryPath(bool createDirectories = false)
        {
            string path = StaticObjects.BaseDirectory;
            if (!String.IsNullOrEmpty(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin))
            {
                path = Path.Combine(path, WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
                if (createDirectories && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            path = Path.Combine(path, "ImportedCDR");
            if (createDirectories && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The id is HTML-encoded for the folder name, e.g. "a&b" becomes "a&amp;b".
            path = Path.Combine(path, System.Web.HttpUtility.HtmlEncode(ImportedCdrSetId));
            if (createDirectories && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
        public bool IgnoreErrors { get; set; }
        public void ImportFile(string fileName, byte[] data)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("file name is required to upload audio file");
            }
            // The stored name always ends in .csv, e.g. "calls.txt" becomes "calls.csv". An
            // existing file is never overwritten.
            var fullFilePath = Path.Combine(GetFilesDirectoryPath(createDirectories: true), Path.GetFileNameWithoutExtension(fileName) + ".csv");
            if (File.Exists(fullFilePath))
            {
                throw new ArgumentException("file with same file name already exists");
            }
            var lines = Encoding.ASCII.GetString(data).Split('\r', '\n');
            // A header followed by a line break already gives three entries, so it passes and
            // produces a file holding only the header.
            if (lines.Length < 2)
            {
                throw new ArgumentException("file must contain at least 2 lines");
            }
            char[] delimiters = new char[] { ',', ';' };
            int answeredDurationIndex = -1;
            int callerIdIndex = -1;
            int calledIdIndex = -1;
            int destroyedIndex = -1;
            int disconnectionCodeIndex = -1;
            // Commas and semicolons both split fields. Quotes are not handled, so a delimiter
            // inside a quoted value shifts the columns.
            var fields = lines[0].Split(delimiters);
            for (int i = 0; i < fields.Length; i++)
            {
                // A column name that is not set (null) never matches, since header fields are
                // never null.
                string field = fields[i].ToLower();
                if (field == AnsweredDurationSecColumnName)
                {
                    answeredDurationIndex = i;
                }
                else if (field == CallerIdColumnName)
                {
                    callerIdIndex = i;
                }
                else if (field == CalledIdColumnName)
                {
                    calledIdIndex = i;
                }
                else if (field == DestroyedTimeColumnName)
                {
                    destroyedIndex = i;
                }
                else if (field == StatusCodeColumnName)
                {
                    disconnectionCodeIndex = i;
                }
            }
            // Status code, answered duration and called id are required. Caller id and destroyed
            // time are optional.
            if (disconnectionCodeIndex == -1)
            {
                throw new ArgumentException("status code column is not found");
            }
            if (answeredDurationIndex == -1)
            {
                throw new ArgumentException("answered duration column is not found");
            }
            if (calledIdIndex == -1)
            {
                throw new ArgumentException("CLD column is not found");
            }
            var sb = new StringBuilder();
            string delimiter = StaticObjects.GetSettingsStringValue_NonEmpty(SettingsNames.CsvDelimiter, SeldaLix.CallXml.CallXmlEngine.CsvReader.DefaultCsvDelimiter);
            // Output columns are Answered_Duration and CalledId, then any optional columns, then
            // DisconnectionCode. The duration is written in milliseconds despite the column name.
            sb.AppendFormat("{1}{0}{2}", delimiter, "Answered_Duration", "CalledId");
            if (callerIdIndex != -1)
            {
                sb.AppendFormat("{0}{1}", delimiter, "CallerId");
            }
            if (destroyedIndex != -1)
            {
                sb.AppendFormat("{0}{1}", delimiter, "Destroyed");
            }
            if (disconnectionCodeIndex != -1)
            {
                sb.AppendFormat("{0}{1}", delimiter, "DisconnectionCode");
            }
            sb.Append("\r\n");
            for (int l = 1; l < lines.Length; l++)
            {
                string line = lines[l];
                if (String.IsNullOrEmpty(line))
                {
                    continue;
                }
                var values = line.Split(delimiters);
                {
                    int? answeredDurationMs = null;
                    string calledId = null;
                    string callerId = null;
                    DateTime? destroyed = null;
                    // The value stays "200" only when a row is too short to reach the status
                    // column.
                    string disconnectionCode = "200";
                    for (int i = 0; i < values.Length; i++)
                    {
                        string value = values[i];
                        if (i == answeredDurationIndex)
                        {
                            double answeredDurationSec;
                            if (!DoubleEx.TryParse(value, out answeredDurationSec))
                            {
                                if (!IgnoreErrors)
                                {
                                    throw new ArgumentException("answered duration is not valid at line " + l + ": " + line);
                                }
                            }
                            else
                            {
                                // Seconds become whole milliseconds, truncated: 12.3456 gives
                                // 12345.
                                answeredDurationMs = (int)(answeredDurationSec * 1000);
                            }
                        }
                        else if (i == callerIdIndex)
                        {
                            callerId = value;
                        }
                        else if (i == calledIdIndex)
                        {
                            calledId = value;
                        }
                        else if (i == disconnectionCodeIndex)
                        {
                            disconnectionCode = value;
                        }
                        else if (i == destroyedIndex)
                        {
                            DateTime dt;
                            // Four layouts are tried in this order with en-US culture. A value
                            // that fits none leaves destroyed null, which rejects the row.
                            if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss.fff", StaticObjects.CultureInfoEnUs, System.Globalization.DateTimeStyles.None, out dt))
                            {
                                destroyed = dt;
                            }
                            else if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", StaticObjects.CultureInfoEnUs, System.Globalization.DateTimeStyles.None, out dt))
                            {
                                destroyed = dt;
                            }
                            else if (DateTime.TryParseExact(value, "yy-MM-dd HH:mm:ss", StaticObjects.CultureInfoEnUs, System.Globalization.DateTimeStyles.None, out dt))
                            {
                                destroyed = dt;
                            }
                            else if (DateTime.TryParseExact(value, "yy-MM-dd HH:mm:ss.fff", StaticObjects.CultureInfoEnUs, System.Globalization.DateTimeStyles.None, out dt))
                            {
                                destroyed = dt;
                            }
                        }
                    }
                    // Only the first failing check applies. With IgnoreErrors set, a failing row
                    // is dropped without a message. Rows too short to reach a required column fail
                    // here too.
                    if (answeredDurationMs == null)
                    {
                        if (!IgnoreErrors)
                        {
                            throw new ArgumentException("answered duration is not valid at line " + l + ": " + line);
                        }
                    }
                    else if (callerIdIndex != -1 && callerId == null)
                    {
                        if (!IgnoreErrors)
                        {
                            throw new ArgumentException("Caler ID is not valid at line " + l + ": " + line);
                        }
                    }
                    else if (calledId == null)
                    {
                        if (!IgnoreErrors)
                        {
                            throw new ArgumentException("Caled ID is not valid at line " + l + ": " + line);
                        }
                    }
                    else if (destroyedIndex != -1 && destroyed == null)
                    {
                        if (!IgnoreErrors)
                        {
                            throw new ArgumentException("Destroyed time is not valid at line " + l + ": " + line);
                        }
                    }
                    else
                    {
                        sb.AppendFormat("{1}{0}{2}", delimiter, answeredDurationMs, calledId);
                        if (callerIdIndex != -1)
                        {
                            sb.AppendFormat("{0}{1}", delimiter, callerId);
                        }
                        if (destroyedIndex != -1)
                        {
                            // The time is rewritten in the CDR CSV format, whatever the input
                            // layout was.
                            sb.AppendFormat("{0}{1}", delimiter, CdrViewModel.CdrFieldToCsvString(destroyed.Value));
                        }
                        if (disconnectionCodeIndex != -1)
                        {
                            sb.AppendFormat("{0}{1}", delimiter, disconnectionCode);
                        }
                        sb.Append("\r\n");
                    }
                }
            }
            data = Encoding.ASCII.GetBytes(sb.ToString());
            File.WriteAllBytes(fullFilePath, data);
        }
        public IEnumerable<ImportedCdrFileViewModel> Files
        {
            get
            {
                var set = new List<ImportedCdrFileViewModel>();
                string path = GetFilesDirectoryPath();
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFiles(path, "*.csv"))
                    {
                        string shortFileName = Path.GetFileName(file);
                        // The list is sorted by file name, and each name is listed once.
                        if (!set.Any(x => x.ShortFileName == shortFileName))
                        {
                            set.Add(new ImportedCdrFileViewModel { ShortFileName = shortFileName, FullFileName = file });
                        }
                    }
                }
                return set.OrderBy(x => x.ShortFileName);
            }
        }
    }
}
