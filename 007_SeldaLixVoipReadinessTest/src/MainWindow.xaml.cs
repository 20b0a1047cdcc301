/*
 * Bootstraps a WPF window that downloads an XML configuration from a URL encoded in the
 * executable's own file name, shows an optional logo, then downloads a list of files into a fresh
 * local directory and hosts a UI element created by reflection from one of them. Control moves
 * through chained asynchronous WebClient callbacks: the constructor, then the two-argument
 * BeginDownloadSipTesterBinaries, then the per-file overload calling itself once per file, then
 * LoadDlls. A failure at any stage goes to OnExceptionWhileLoading, which switches back to the log
 * view. The log buffer and the hosted element are the shared state, and the element is disposed by
 * reflection when the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace SeldaLix.VoipReadinessTest
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Accumulates every log line across all stages; it is locked because callbacks may append
        /// from threads other than the window's.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// The hosted module's UI element. It stays null until LoadDlls succeeds, which is what the
        /// results button and the close handler check.
        /// </summary>
        private UIElement _voipReadinessTesterGui;

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                WriteToLog("started");

                // Starts the first link of the download chain; the completion handler below
                // continues to the file list download.
                var request = new WebClient();
                var autoConfigureUrl = AutoconfigureUrl;
                WriteToLog("downloading configuration from {0}...", autoConfigureUrl);
                request.DownloadStringAsync(new Uri(autoConfigureUrl));
                request.DownloadStringCompleted += (sender, args) =>
                {
                    if (args.Error != null)
                    {
                        OnExceptionWhileLoading(args.Error);
                        return;
                    }

                    // Parsing and every UI change are posted through the Dispatcher so they run on
                    // the window's thread.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            WriteToLog("successfully downloaded configuration: {0}", args.Result);

                            var autoConfigureDoc = XDocument.Parse(args.Result);
                            // Expects the root to contain a voipReadinessTestConfig element
                            // carrying logoUrl and sipTesterBinariesUrl attributes.
                            var configElem = autoConfigureDoc.Root.Element("voipReadinessTestConfig");
                            if (configElem == null)
                            {
                                throw new Exception("voipReadinessTestConfig is missing. API response = " + autoConfigureDoc);
                            }

                            var logoUrl = (string)configElem.Attribute("logoUrl");
                            // The logo is optional: with an empty or absent attribute the existing
                            // image is kept.
                            if (!string.IsNullOrEmpty(logoUrl))
                            {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = new Uri(logoUrl);
                                bitmap.EndInit();
                                logoImage.Source = bitmap;
                            }

                            // Swaps the startup log panel for the normal view;
                            // OnExceptionWhileLoading swaps them back on any later failure.
                            loadingLogGui.Visibility = Visibility.Collapsed;
                            normalGui.Visibility = Visibility.Visible;
                            WriteToTextOverLogo("loading...");

                            var sipTesterBinariesUrl = (string)configElem.Attribute("sipTesterBinariesUrl");
                            // The raw XML text is passed along so it can be saved beside the
                            // downloaded files.
                            BeginDownloadSipTesterBinaries(sipTesterBinariesUrl, args.Result);
                        }
                        catch (Exception exc)
                        {
                            OnExceptionWhileLoading(exc);
                        }
                    }));
                };
            }
            catch (Exception exc)
            {
                // Catches synchronous failures, such as a UriFormatException from a malformed URL
                // derived from the file name.
                OnExceptionWhileLoading(exc);
            }

            Closed += OnClosed;
        }

        private string AutoconfigureUrl
        {
            get
            {
                var fileName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
                fileName = fileName.Replace("http___", "http://");
                fileName = fileName.Replace("https___", "https://");
                fileName = fileName.Replace("https-__", "https://");
                fileName = fileName.Replace("_AutoConfigure_", "/AutoConfigure?");
                fileName = fileName.Replace("_AutoConfigure-", "/AutoConfigure?");
                fileName = fileName.Replace("_AutoConfigure%3f", "/AutoConfigure?");

                const string urlMarker = "%url";
                var urlMarkerPos = fileName.IndexOf(urlMarker);
                // Without the marker a fixed default endpoint is used.
                if (urlMarkerPos == -1)
                {
                    // for easier debugging
                    return "https://voipstatus.seldalix.com/AutoConfigure";
                }

                // Drops anything after the first space following the marker, such as a " (1)"
                // suffix.
                var spacePos = fileName.IndexOf(" ", urlMarkerPos);
                if (spacePos != -1)
                {
                    fileName = fileName.Substring(0, spacePos);
                }

                var encodedUrl = fileName.Substring(urlMarkerPos + urlMarker.Length);
                return HttpUtility.UrlDecode(encodedUrl);
            }
        }

        private void BeginDownloadSipTesterBinaries(string sipTesterBinariesUrl, string autoConfigureXml)
        {
            WriteToLog("downloading binaries from {0}", sipTesterBinariesUrl);
            WriteToTextOverLogo("downloading binary files...");
            var request = new WebClient();
            request.DownloadStringAsync(new Uri(sipTesterBinariesUrl));
            request.DownloadStringCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    OnExceptionWhileLoading(args.Error);
                    return;
                }

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // The response is read as one file name per line; blank lines and both CR
                        // and LF separators are discarded.
                        var sipTesterFileNames = args.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                        var binariesDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tmp");
                        var binariesDirectoriesAttemptIndex = 1;
                        // Tries "tmp" first, deleting any existing copy recursively, and on
                        // failure tries "tmp1", "tmp2" and so on up to "tmp99". That makes 100
                        // attempts before the last exception is rethrown.
                        while (true)
                        {
                            try
                            {
                                if (Directory.Exists(binariesDirectory))
                                {
                                    Directory.Delete(binariesDirectory, true);
                                }

                                Directory.CreateDirectory(binariesDirectory);
                                break;
                            }
                            catch (Exception exc)
                            {

                                if (binariesDirectoriesAttemptIndex < 100)
                                {
                                    binariesDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tmp" + binariesDirectoriesAttemptIndex);
                                    ++binariesDirectoriesAttemptIndex;
                                }
                                else
                                {
                                    throw exc;
                                }
                            }
                        }


                        // Stores the full configuration XML under a fixed name alongside the
                        // downloaded files.
                        File.WriteAllText(Path.Combine(binariesDirectory, "SeldaLix.VoipReadinessTester.settings.xml"), autoConfigureXml);
                        BeginDownloadSipTesterBinaries(binariesDirectory, sipTesterBinariesUrl, sipTesterFileNames, 0);
                    }
                    catch (Exception exc)
                    {
                        OnExceptionWhileLoading(exc);
                    }
                }));
            };
        }

        /// <summary>
        /// Downloads fileNames[fileNamesIndex] and, from its completion handler, starts the next
        /// one, so files arrive strictly one at a time. With an empty list the index lookup throws,
        /// and the caller's catch reports it.
        /// </summary>
        private void BeginDownloadSipTesterBinaries(string binariesDirectory, string sipTesterBinariesUrl, string[] fileNames, int fileNamesIndex)
        {
            var fileName = fileNames[fileNamesIndex];
            // The file name is appended to the query string without escaping.
            var fileUrl = sipTesterBinariesUrl + "?fileName=" + fileName;
            WriteToLog("downloading binary file from {0}", fileUrl);
            WriteToTextOverLogo("downloading {0}...", fileName);
            var request = new WebClient();
            request.DownloadFileAsync(new Uri(fileUrl), Path.Combine(binariesDirectory, fileName));
            request.DownloadFileCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    OnExceptionWhileLoading(args.Error);
                    return;
                }

                try
                {
                    // Increments the captured copy of the index. Once it reaches the list length,
                    // every file is on disk and loading begins on the UI thread.
                    if (++fileNamesIndex < fileNames.Length)
                    {
                        BeginDownloadSipTesterBinaries(binariesDirectory, sipTesterBinariesUrl, fileNames, fileNamesIndex);
                    }
                    else
                    {
                        Dispatcher.BeginInvoke((Action)(() => LoadDlls(binariesDirectory)));
                    }
                }
                catch (Exception exc)
                {
                    OnExceptionWhileLoading(exc);
                }
            };
        }

        /// <summary>
        /// Appends under the lock, then posts a full copy of the whole log to the text box, so the
        /// display always shows every line so far.
        /// </summary>
        private void WriteToLog(string format, params object[] args)
        {
            lock (_log)
            {
                _log.AppendFormat(format, args);
                _log.Append("\r\n");
            }

            Dispatcher.BeginInvoke((Action)(() => log.Text = _log.ToString()));
        }

        private void WriteToTextOverLogo(string format, params object[] args)
        {
            // Formats on the calling thread and posts only the finished string to the UI.
            var txt = string.Format(format, args);
            Dispatcher.BeginInvoke((Action)(() => textOverLogo.Text = txt));
        }

        /// <summary>
        /// Any loading failure is made visible by returning to the log panel and appending the
        /// exception's full text.
        /// </summary>
        private void OnExceptionWhileLoading(Exception exc)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                loadingLogGui.Visibility = Visibility.Visible;
                normalGui.Visibility = Visibility.Collapsed;
                WriteToLog("error: {0}", exc);
            }));
        }

        private void OnClosed(object sender, EventArgs eventArgs)
        {
            // Dispose is called by name because the element's type is only known at run time.
            // Clearing the field keeps a second close from disposing it again.
            if (_voipReadinessTesterGui != null)
            {
                _voipReadinessTesterGui.GetType().InvokeMember("Dispose", BindingFlags.InvokeMethod, null, _voipReadinessTesterGui, new object[] { });
                _voipReadinessTesterGui = null;
            }
        }

        private void LoadDlls(string path)
        {
            try
            {
                WriteToTextOverLogo("initializing VoIP module...");

                // Loads the assembly from the directory filled by the downloads and creates the
                // view by its full type name; the result must be a UIElement or the cast throws.
                var assembly = Assembly.LoadFrom(Path.Combine(path, "SeldaLix.SIP.dll"));
                _voipReadinessTesterGui = (UIElement)assembly.CreateInstance("SeldaLix.SIP.MvvmLevel.Views.VoipReadinessTesterGui");
                // Registers two callbacks through reflection. A null result from initialization is
                // shown as "testing...".
                _voipReadinessTesterGui.GetType().GetMethod("SubscribeToInitializingCompleted").Invoke(_voipReadinessTesterGui, new object[] { (Action<string>)(result => WriteToTextOverLogo(result ?? "testing...")) });
                _voipReadinessTesterGui.GetType().GetMethod("SubscribeToVoipStatusScriptsCompleted").Invoke(_voipReadinessTesterGui, new object[] { (Action)(() => WriteToTextOverLogo("test is complete")) });
                voipReadinessTesterGuiContainer.Children.Add(_voipReadinessTesterGui);
            }
            catch (Exception exc)
            {
                OnExceptionWhileLoading(exc);
            }
        }

        private void ViewResultsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The element is null while loading is still running or after loading failed.
            if (_voipReadinessTesterGui == null)
            {
                MessageBox.Show("The results are not ready yet");
                return;
            }

            // Asks the module for its "VoipResultsUrl" setting via reflection and hands the
            // returned string to Process.Start.
            Process.Start((string)_voipReadinessTesterGui.GetType().GetMethod("GetSettingStringValue").Invoke(_voipReadinessTesterGui, new object[] { "VoipStatusResultsUrl" }));
        }
    }
}
