/*
 * Reads name/value pairs from the command line into static fields and locals. It then takes one of
 * two paths. One path activates a license and returns. The other builds a MainViewModel with a
 * console Launcher, configures it, starts call generation or passive processing, and waits until
 * _vm becomes null. A one-second Timer runs TimerOnTick, which prints progress and decides when
 * the test is over: after MaxTestDurationSec, or once the outgoing and incoming targets are met
 * and no calls or measurements remain. It then saves reports, calls StopTest and exits with the
 * code a CallXML script set through Launcher.TrySetCliExitCode. The static fields are shared by
 * the main thread, the timer callback and the Launcher's Processor thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SeldaLix.CallXml;
using SeldaLix.SIP;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.SIPTester.CLI
{
    /// <summary>
    /// All members are static, so the timer callback, the Ctrl+C handler and the nested Launcher
    /// reach the same view model and settings without passing references.
    /// </summary>
    internal class SipTesterCliProgram
    {
        /// <summary>
        /// Stays null when TotalCalls is missing, not numeric or "infinite". TimerOnTick then sees
        /// the lifted comparison "AttemptedCallsCount &lt; null" as false, so outgoing generation
        /// counts as finished. Main passes null to MaxNumberOfOutgoingCallsToAttempt as 0.
        /// </summary>
        private static int? _totalCallsToAttempt = null;
        /// <summary>
        /// Set only by "TotalCalls infinite". While it is true, the outgoing target never counts as
        /// reached in TimerOnTick.
        /// </summary>
        private static bool _infiniteTotalCalls = false;
        /// <summary>
        /// Null unless TotalIncomingCalls is given. A non-numeric value becomes 0, and TimerOnTick
        /// treats 0 as having no incoming target.
        /// </summary>
        private static int? _totalCallsToReceive = null;
        /// <summary>
        /// Zero, including a failed parse, leaves the view model's own concurrent-call limit and
        /// limit mode untouched.
        /// </summary>
        private static int _maxCurrentCalls = 0;
        /// <summary>
        /// Zero means no duration limit, and TimerOnTick skips the duration check.
        /// </summary>
        private static int _maxTestDurationSec = 0;
        /// <summary>
        /// Zero leaves the view model's default creation period.
        /// </summary>
        private static int _outgoingCallsPeriodMs = 0;
        /// <summary>
        /// Kept in the case it was given. Only the exact strings "random", "random_exp" and "fixed"
        /// change the interval type; any other value is ignored.
        /// </summary>
        private static string _outgoingCallsMode = null;
        private static string _outgoingCallXmlFile = null;
        private static string _incomingCallXmlFile = null;
        /// <summary>
        /// An HTML report is written only when this is non-empty.
        /// </summary>
        private static string _customHtmlReportFileName;
        private static string _customJsonReportFileName;
        /// <summary>
        /// When set, Main runs only the license activation and returns. It also waives the
        /// TotalCalls requirement.
        /// </summary>
        private static string _activateLicenseOrderId = null;
        private static string _activateLicensePassword = null;
        /// <summary>
        /// Becomes the process exit code in Exit(). It stays 0 unless a CallXML script reports a
        /// code through the Launcher.
        /// </summary>
        private static int _exitCodeFromCallXmlScript = 0;
        /// <summary>
        /// Null disables the incoming-call inactivity check in TimerOnTick.
        /// </summary>
        private static int? _incomingCallsExitTimeoutSec = null;

        /// <summary>
        /// Held in a static field so the one-second timer stays referenced for the whole run.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Main's wait loop runs until this is null. StopTest is the only place that sets it to
        /// null, so every handler checks it first.
        /// </summary>
        private static MainViewModel _vm;
        private static SeldaLix.WebServer.WebServer _webServer;
        private static Stopwatch _stopwatch;
        /// <summary>
        /// Incremented with Interlocked by StopTest, so only the first caller gets past the check
        /// (value 1). Any later caller sees 2 or more and returns.
        /// </summary>
        private static int _alreadyStoppingTest = 0;
        /// <summary>
        /// Started on the first tick that finds nothing left to do. The duration path then waits
        /// more than 5 seconds and the completion path more than 2 seconds before exiting.
        /// </summary>
        private static Stopwatch _exitTimer;
        /// <summary>
        /// 0 when no tick is running, 1 while one is. Interlocked.Exchange makes a tick that
        /// arrives during a slow tick return at once instead of running alongside it.
        /// </summary>
        private static volatile int _timerHandlerIsBeingExecuted;

        /// <summary>
        /// Writes up to three reports: a custom HTML file, a custom JSON file and the copy in the
        /// logs directory. It calls UpdateGui_SskThread(true) before each one so the measurements
        /// are current. Any exception is logged and swallowed, so the exit paths that call this
        /// still go on to StopTest and Exit. It can run more than once in a run, and each run
        /// rewrites the same files.
        /// </summary>
        static void SaveReportHtmFileBeforeDisposing()
        {
            if (_vm == null)
                return;

            try
            {
                if (!string.IsNullOrEmpty(_customHtmlReportFileName)){
                    _vm.UpdateGui_SskThread(true);
                    _vm.MeasuredEffect.SaveReport(_customHtmlReportFileName);
                }

                if (!string.IsNullOrEmpty(_customJsonReportFileName))
                {
                    _vm.UpdateGui_SskThread(true);
                    _vm.SaveJsonReport(_customJsonReportFileName);
                }

                // The setting defaults to 1, so the logs-directory copy is written unless the
                // setting is explicitly 0.
                if (StaticObjects.GetSettingsIntValue(SettingsNames.SaveReportToFileDirectory_EnableYN, 1) != 0)
                {
                    _vm.UpdateGui_SskThread(true);
                    _vm.MeasuredEffect.SaveReportToLogsDirectory(true);
                }
            }
            catch (Exception e)
            {
                Logs.OnException(e, null, "saving report to file when disposing CLI");
            }
        }

        /// <summary>
        /// Parses the arguments, checks that active mode has TotalCalls, then either activates a
        /// license or runs a test. In a test run it blocks on the _vm wait loop. Errors inside the
        /// try print the exception and exit with -1.
        /// </summary>
        static void Main(string[] args)
        {
            bool incomingCallsOnly = false;
            bool enableCallMeasurements = true;
            string logLevel = null;
            string operationMode = null;
            string saveSipAndRtpPacketsToDisk = null;
            string saveSipPacketsToDisk = null;
            string uacRegistrationsCsvFile = null;
            bool dontRetryToOpenLocalSipPort = false;
            bool totalCallsGiven = false;

            var customSettingsBeforeLoadingFile = new Dictionary<string, string>();
            int numberOfCallsPerBurst = 1;
            string pcapFileName = null;
            string[] settingsFileNames = null;
            string testId = null;
            string maxCurrentCallsLimitMode = null;

            // Arguments are read in pairs with a step of 2, and the condition i + 1 < args.Length
            // drops a trailing unpaired name. For example, "TotalCalls 50 MaxCurrentCalls 10" is
            // read at i = 0 and i = 2. Names are compared in lower case, so "totalcalls" and
            // "TOTALCALLS" match the same option. A repeated known option simply overwrites the
            // earlier value.
            for (int i = 0; i + 1 < args.Length; i+=2)
            {
                var arg = args[i].ToLower();
                var value = args[i+1];

                if (arg == "TotalCalls".ToLower())
                {
                    if (value.ToLower() == "infinite")
                    {
                        totalCallsGiven = true;
                        _infiniteTotalCalls = true;
                        _totalCallsToAttempt = null;
                    }
                    else
                    {
                        // A numeric TotalCalls also sets totalCallsGiven, which is what
                        // satisfies the "TotalCalls is required" check below. A value that is not
                        // a number leaves both fields unchanged.
                        int totalCalls;
                        if (int.TryParse(value, out totalCalls))
                        {
                            _totalCallsToAttempt = totalCalls;
                            totalCallsGiven = true;
                        }
                    }
                }
                else if (arg == "TotalIncomingCalls".ToLower())
                {
                    int totalIncomingCalls;
                    // On a failed parse TryParse leaves 0, so a bad value still assigns 0 rather
                    // than leaving the field null.
                    int.TryParse(value, out totalIncomingCalls);
                    _totalCallsToReceive = totalIncomingCalls;
                }
                else if (arg == "MaxCurrentCalls".ToLower())
                {
                    // Parses straight into the static field. A failed parse writes 0, which later
                    // means keep the default.
                    int.TryParse(value, out _maxCurrentCalls);
                }
                else if (arg == "MaxCurrentCallsLimitMode".ToLower())
                {
                    maxCurrentCallsLimitMode = value.ToLower();
                }
                else if (arg == "NumberOfCallsPerBurst".ToLower())
                {
                    // A failed parse overwrites the default of 1 with 0.
                    int.TryParse(value, out numberOfCallsPerBurst);
                }
                else if (arg == "MaxTestDurationSec".ToLower())
                {
                    int.TryParse(value, out _maxTestDurationSec);
                }
                else if (arg == "OutgoingCallsPeriodMs".ToLower())
                {
                    int.TryParse(value, out _outgoingCallsPeriodMs);
                }
                else if (arg == "OutgoingCallsMode".ToLower())
                {
                    _outgoingCallsMode = value;
                }
                else if (arg == "OutgoingCallXmlFile".ToLower())
                {
                    _outgoingCallXmlFile = value;
                }
                else if (arg == "IncomingCallXmlFile".ToLower())
                {
                    _incomingCallXmlFile = value;
                }
                else if (arg == "HtmlReportFile".ToLower())
                {
                    _customHtmlReportFileName = value;
                }
                else if (arg == "JsonReportFile".ToLower())
                {
                    _customJsonReportFileName = value;
                }
                else if (arg == "activateLicenseOrderId".ToLower())
                {
                    _activateLicenseOrderId = value;
                }
                else if (arg == "activateLicensePassword".ToLower())
                {
                    _activateLicensePassword = value;
                }
                else if (arg == nameof(incomingCallsOnly).ToLower())
                {
                    // Only the literal "true" (any case) turns incoming-only mode on.
                    incomingCallsOnly = value.ToLower() == "true";
                }
                else if (arg == nameof(enableCallMeasurements).ToLower())
                {
                    // Any value other than "false" keeps measurements on.
                    enableCallMeasurements = value.ToLower() != "false";
                }
                else if (arg == "logLevel".ToLower())
                {
                    logLevel = value.ToLower();
                }
                else if (arg == "RetryToOpenLocalSipPort".ToLower())
                {
                    // Passed to Launcher.DontRetryToOpenLocalSipPort, so only the literal "false" sets it.
                    dontRetryToOpenLocalSipPort = value.ToLower() == "false";
                }
                else if (arg == "OperationMode".ToLower())
                {
                    operationMode = value.ToLower();
                }
                else if (arg == "SaveSipAndRtpPacketsToDisk".ToLower())
                {
                    saveSipAndRtpPacketsToDisk = value.ToLower();
                }
                else if (arg == "SaveSipPacketsToDisk".ToLower())
                {
                    saveSipPacketsToDisk = value.ToLower();
                }
                else if (arg == "PcapFileName".ToLower())
                {
                    pcapFileName = value;
                }
                else if (arg == "SettingsFile".ToLower())
                {
                    // Only one settings file can be passed. A later SettingsFile replaces the
                    // earlier one.
                    settingsFileNames = new[] {value};
                }
                else if (arg == "IncomingCallsExitTimeoutSec".ToLower())
                {
                    // Unlike the TryParse options, a non-numeric value here throws. This happens
                    // before the try block below.
                    _incomingCallsExitTimeoutSec = int.Parse(value);
                }
                else if (arg == "TestId".ToLower())
                {
                    testId = value;
                }
                else if (arg == nameof(uacRegistrationsCsvFile).ToLower())
                {
                    uacRegistrationsCsvFile = value;
                }
                else
                {
                    // Any unrecognised name is kept, lowercased, as a custom setting for
                    // MainViewModel. Unlike the known options, giving the same unknown name twice
                    // stops the program with exit code -1.
                    if (customSettingsBeforeLoadingFile.ContainsKey(arg))
                    {
                        System.Console.WriteLine("duplicate parameter: " + arg);
                        Environment.Exit(-1);
                        return;
                    }

                    customSettingsBeforeLoadingFile.Add(arg, value);
                }
            }

            // Passive mode needs OperationMode "passive" (any case). Every other value, or none,
            // leaves the run able to generate calls.
            var passiveMode = operationMode != null && operationMode == "passive";

            // TotalCalls may be omitted only in passive mode, with IncomingCallsOnly true, or when
            // activating a license. Otherwise the usage text is printed and the process exits with
            // -1.
            if (totalCallsGiven == false && passiveMode == false && !incomingCallsOnly && _activateLicenseOrderId == null)
            {
                System.Console.WriteLine("TotalCalls parameter is required for active mode." +
                             "\r\n" + $"Example#1: {Process.GetCurrentProcess().ProcessName}.exe TotalCalls 50 MaxCurrentCalls 10 OutgoingCallXmlFile \"c:\\test.xml\"" +
                             "\r\n" + $"Example#2: {Process.GetCurrentProcess().ProcessName}.exe TotalCalls 1 MaxCurrentCalls 1 OutgoingCallXmlFile \"c:\\test.xml\" " +
                             "\r\n" + $"Example#3: {Process.GetCurrentProcess().ProcessName}.exe OperationMode passive SaveSipAndRtpPacketsToDisk true SaveSipPacketsToDisk true" +
                             "\r\nParameters:" +
                             "\r\n" + "TotalCalls (required for active mode when generating calls) - total number of calls to generate, or 'infinite'. After exceeding this number, SIP Tester waits for current calls to complete" +
                             "\r\n" + "TotalIncomingCalls - total number of calls to receive before exiting. After exceeding this number, SIP Tester waits for current calls to complete" +
                             "\r\n" + "MaxCurrentCalls - max number of concurrent calls" +
                             "\r\n" + "MaxCurrentCallsLimitMode - mode to limit max number of concurrent calls: 'incoming+outgoing' (default), 'outgoing', 'incoming'" +
                             "\r\n" + "MaxTestDurationSec - max duration of test in seconds" +
                             "\r\n" + "IncomingCallsExitTimeoutSec</b> (optional) - max time between incoming calls to stop test. Is used when you expect incoming calls to arrive during the test. If the 'IncomingCallsExitTimeout' fires, SIP Tester waits for current calls to complete and exits with status -1" +
                             "\r\n" + "OutgoingCallsPeriodMs - interval between simulated calls in milliseconds" +
                             "\r\n" + "NumberOfCallsPerBurst (optional, default is 1) - number of calls to generate per burst (tick)" +
                             "\r\n" + "OutgoingCallsMode - mode of interval between simulated calls: fixed or random" +
                             "\r\n" + "OutgoingCallXmlFile - CallXML file name to generate outgoing calls. If not specified, it uses previously saved CallXML script from settings" +
                             "\r\n" + "IncomingCallXmlFile - CallXML file name to process incoming calls. If not specified, it uses previously saved CallXML script from settings" +
                             "\r\n" + "IncomingCallsOnly - if 'true', SIP Tester will only receive incoming calls and not generate outgoing calls. Default is 'false'" +
                             "\r\n" + "LogLevel - level of details in system file log: Error, Warning, Info, Debug, Trace" +
                             "\r\n" + "OperationMode - 'active' or 'passive'" +
                             "\r\n" + "PcapFileName - pcap file name to process (in passive mode)" +
                             "\r\n" + "SaveSipPacketsToDisk - 'true' or 'false'" +
                             "\r\n" + "SaveSipAndRtpPacketsToDisk - 'true' or 'false'" +
                             "\r\n" + "HtmlReportFile - file name to save HTML report after completion of the test" +
                             "\r\n" + "JsonReportFile - file name to save JSON report after completion of the test" +
                             "\r\n" + "RetryToOpenLocalSipPort - 'true' or 'false', default 'true' - wait if another program already uses SIP port, keep on trying to open it" +
                             "\r\n" + "EnableCallMeasurements - if 'false', SIP Tester will not measure call quality parameters and will not generate CDRs. It can be used to reduce CPU load. Default is 'true'" +
                             "\r\n" + "SettingsFile - full path to settings XML file" +
                             "\r\n" + "TestId - custom test ID for 'Test_ID' CDR column" +
                             "\r\n" + "UacRegistrationsCsvFile - full path to CSV file with UAC registrations (same format as exported from SIP Tester GUI)" +
                             "\r\n" + "ActivateLicenseOrderId - order ID for license activation" +
                             "\r\n" + "ActivateLicensePassword - password for license activation"
                );

                Environment.Exit(-1);
                return;
            }

            try
            {
                // Activation needs only StaticObjects and the machine ID, so no view model, web
                // server or timer is created on this path.
                if (_activateLicenseOrderId != null)
                {
                    StaticObjects.Initialize(SeldaLix.SIP.MvvmLevel.MainViewModel.SettingsFileNamesForSipTester, "SipTesterL");

                    var machineId = MediaGatewayDLLEx.GetMachineId_DontCreateMG();
                    // The server is the LicenseServerUrl setting (a Name Value argument), runs and tests point it at 127.0.0.1.
                    string licenseServerUrl;
                    // The key is looked up in lower case because all unknown argument names were
                    // lowercased during parsing.
                    if (!customSettingsBeforeLoadingFile.TryGetValue("licenseserverurl", out licenseServerUrl))
                        licenseServerUrl = "https://license-server.example/";
                    var webClient = new WebClient();
                    // TrimEnd('/') lets the server setting be given with or without a trailing
                    // slash without producing "//". Each query value is URI-escaped.
                    var licenseKey = webClient.DownloadString(licenseServerUrl.TrimEnd('/') + "/FastSpringLicenseGenerator.ashx?orderId=" + Uri.EscapeDataString(_activateLicenseOrderId) + "&password=" + Uri.EscapeDataString(_activateLicensePassword) + "&machineId=" + Uri.EscapeDataString(machineId));

                    // An empty response counts as a failure. The exception reaches the outer
                    // catch, which prints it and exits with -1.
                    if (string.IsNullOrEmpty(licenseKey))
                        throw new Exception("Error returned from license server");

                    // The key is stored in the LicenseProgram0 setting and saved before the
                    // success message is printed.
                    StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.LicenseProgram0, licenseKey);

                    Thread.Sleep(3000);

                    System.Console.WriteLine("License is successfully activated, license key is: " + licenseKey);

                    StaticObjects.Dispose();
                    return;
                }

                // Product identity is set before the view model is built.
                ProductInfo.ProductIsSeldalixSipTester = true;
                ProductInfo.WebInterfaceAppTitlePrefix = "SeldaLix SIP Tester";
                ProductInfo.ProductTypeAndVersion = "SipTester " + CompilationInfo.GetCompilationDateTimeUtc();

                // The Launcher starts its Processor right away. Its 10 ms handler does nothing
                // until _vm is assigned below.
                var launcher = new Launcher();
                launcher.DontRetryToOpenLocalSipPort = dontRetryToOpenLocalSipPort;

                ObservableCollection<UacRegistration> uacRegistrationsCollection = null;

                // Reading the file can fail with an IOException. In that case only a message is
                // printed, the collection stays null, and the registration wait loop further down
                // still runs because the file name is set.
                if (uacRegistrationsCsvFile != null)
                {
                    try
                    {
                        var csvLines = File.ReadAllLines(uacRegistrationsCsvFile);
                        uacRegistrationsCollection = new ObservableCollection<UacRegistration>();
                        UacRegistration.LoadFromCsvLines(csvLines, uacRegistrationsCollection);

                        // Rows missing either RegistrarAddress or UserName are dropped, and the
                        // rest are copied into a new collection.
                        uacRegistrationsCollection = new ObservableCollection<UacRegistration>(uacRegistrationsCollection.Where(x => !string.IsNullOrEmpty(x.RegistrarAddress) && !string.IsNullOrEmpty(x.UserName)));
                    }
                    catch (IOException e)
                    {
                        System.Console.WriteLine("Could not read UAC registrations file: " + e.Message);
                    }
                }

                _vm = new MainViewModel(launcher, customSettingsBeforeLoadingFile,
                    true,
                    "SipTesterCLI", settingsFileNames, uacRegistrationsCollection);
                
                // Without a GUI the CDR columns (CSV CDR files, reports) come from CdrViewModel.
                _vm.CdrDataGridColumnVisibilityManager.BeginInitializeColumnsFromXamlResourcesForNonGui();
                // The web UI, as the softswitch's: WebServerAddress:WebServerPort of the settings (port 0: none).
                _webServer = new SeldaLix.WebServer.WebServer(_vm.Firewall);
                _webServer.Start();
                // Applied after construction, so these values override whatever the settings files
                // loaded.
                _vm.EnableCallMeasurements = enableCallMeasurements;
                _vm.DontUpdateVersionAutomatically = true;

                if (!string.IsNullOrEmpty(testId))
                    _vm.CurrentTestId = testId;

                Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info, "running in CLI mode. args: {0}", string.Join(" ", args));

                // Values other than "active" and "passive" leave the operation mode from the
                // settings.
                if (operationMode != null)
                {
                    if (operationMode == "active")
                        _vm.OperationMode = "Active - generation and receiving SIP calls";
                    if(passiveMode) 
                        _vm.OperationMode = "Passive - detecting (sniffing) SIP calls";
                }
            
                if (saveSipPacketsToDisk != null)
                    _vm.SaveSipPacketsToDisk = saveSipPacketsToDisk == "true";

                if (saveSipAndRtpPacketsToDisk != null)
                    _vm.SaveSipAndRtpPacketsToDisk = saveSipAndRtpPacketsToDisk == "true";

                // Parsed ignoring case. An unknown level name throws, and the outer catch exits
                // with -1.
                if (logLevel != null)
                    _vm.LogLevel = (LogLevel) Enum.Parse(typeof (LogLevel), logLevel, true);

                // Assigns the incoming limit only when TotalIncomingCalls was given. A non-numeric
                // value passes 0 here.
                if (_totalCallsToReceive != null)
                    _vm.RejectAllNewIncomingCallsAfterThisNumber(_totalCallsToReceive.Value);

                // Null (not given, or "infinite") becomes 0.
                _vm.OutgoingCallsStressParameters.MaxNumberOfOutgoingCallsToAttempt = _totalCallsToAttempt ?? 0;

                if (_outgoingCallsPeriodMs != 0)
                    _vm.OutgoingCallsStressParameters.OutgoingCallsCreationPeriod = _outgoingCallsPeriodMs;

                // These strings are the view model's own option texts, so they must match exactly
                // for the selection to take effect.
                if (_outgoingCallsMode == "random" || _outgoingCallsMode == "random_exp")
                    _vm.OutgoingCallsStressParameters.CallIntervalPdfType = "with random interval between calls (exponential distribution)";

                if (_outgoingCallsMode == "fixed")
                    _vm.OutgoingCallsStressParameters.CallIntervalPdfType = "with fixed interval between calls";

                // The limit mode is applied only together with a non-zero MaxCurrentCalls, and
                // defaults to "incoming+outgoing".
                if (_maxCurrentCalls != 0)
                {
                    _vm.OutgoingCallsStressParameters.MaxNumberOfCurrentCalls = _maxCurrentCalls;
                    _vm.OutgoingCallsStressParameters.CurrentCallsLimitMode = string.IsNullOrEmpty(maxCurrentCallsLimitMode) ? "incoming+outgoing" : maxCurrentCallsLimitMode;
                }

                // A relative script path is resolved against the current directory. A missing file
                // throws and ends the run through the outer catch.
                if (!string.IsNullOrEmpty(_outgoingCallXmlFile))
                {
                    if (!Path.IsPathRooted(_outgoingCallXmlFile))
                        _outgoingCallXmlFile = Path.Combine(Environment.CurrentDirectory, _outgoingCallXmlFile);

                    _vm.OutgoingCallXml = File.ReadAllText(_outgoingCallXmlFile);
                }

                if (!string.IsNullOrEmpty(_incomingCallXmlFile))
                {
                    if (!Path.IsPathRooted(_incomingCallXmlFile))
                        _incomingCallXmlFile = Path.Combine(Environment.CurrentDirectory, _incomingCallXmlFile);

                    _vm.IncomingCallXml = File.ReadAllText(_incomingCallXmlFile);
                }

                // The stopwatch starts before the registration wait below, so MaxTestDurationSec
                // also counts that wait.
                _stopwatch = Stopwatch.StartNew();
                // A due time of 0 makes the first tick fire at once, and later ticks fire every
                // 1000 ms.
                _timer = new Timer(TimerOnTick, null, 0, 1000);

                // Call generation starts only in active mode with IncomingCallsOnly not set.
                if (!incomingCallsOnly && !passiveMode)
                {
                    // ask SIP Tester to start creating test calls
                    if (uacRegistrationsCsvFile != null)
                    {
                        var sw = Stopwatch.StartNew();

                        // Registration status is polled once per second for at most about 30
                        // seconds. The loop stops once every registration is registered, and call
                        // generation starts afterwards in either case.
                        while (true)
                        {
                            if (_vm.InitializingIsCompleted)
                            {
                                try
                                {
                                    string text;
                                    bool success;
                                    _vm.GetUacRegistrationsStatus(out text, out success);
                                    System.Console.WriteLine("UAC registrations status: " + text);
                                    if (success)
                                        break;
                                }
                                catch (Exception e)
                                {
                                    Logs.OnException(e);
                                }
                            }

                            Thread.Sleep(1000);

                            // Checked after each sleep, so the loop ends on the first check past
                            // 30 seconds, about 31 passes at most.
                            if (sw.Elapsed.TotalSeconds > 30)
                            {
                                System.Console.WriteLine("UAC registrations wait timeout");
                                break;
                            }
                        }
                    }

                    // The burst size is set before the generator is switched on, so the first tick
                    // already uses it.
                    _vm.OutgoingCallsStressParameters.NumberOfCallsPerTick = numberOfCallsPerBurst;
                    _vm.SetCreateCallsOnTimer(true, true);

                    System.Console.WriteLine("turned on call generator: max. {0} concurrent calls, {1} calls per second, {2} calls per burst",
                        _vm.OutgoingCallsStressParameters.MaxNumberOfCurrentCalls, 
                        _vm.OutgoingCallsStressParameters.OutgoingCallsPerSecond,
                        _vm.OutgoingCallsStressParameters.NumberOfCallsPerTick);
                }

                StaticObjects.SendDemoEvent("debug",
                    $"started SIPTester CLI with parameters: {string.Join(" ", args)}\r\n" +
                    $"incoming callxml: {_vm.IncomingCallXml}\r\n" +
                    $"outgoing callxml: {_vm.OutgoingCallXml}");

                // For example, with LocalSipPort 5060 and LocalSipPortRange 3 the message reads
                // "5060..5062".
                if (!passiveMode)
                    System.Console.WriteLine("receiving SIP calls at port(s) {0}..{1}", _vm.LocalSipPort, _vm.LocalSipPort + _vm.LocalSipPortRange - 1);
                else
                {
                    if (pcapFileName != null)
                    {
                        System.Console.WriteLine("processing pcap file " + pcapFileName);

                        // Polls every 100 ms, with no time limit, until the view model has created
                        // the analyser. Only then can the pcap file be fed to it.
                        while (_vm.PacketAnalyser.PacketAnalyser == null)
                            Thread.Sleep(100);

                        _vm.PacketAnalyser.ProcessPcapFileProcedure(pcapFileName);
                    }

                    System.Console.WriteLine("processing traffic in passive mode");
                }

                // Registered only after setup. A Ctrl+C before this point uses the console's
                // default handling, which ends the process.
                System.Console.CancelKeyPress += Console_CancelKeyPress;

                // wait until SIP Tester finishes all work
                while (_vm != null)
                    Thread.Sleep(100);

                // Returns at once when _vm is already null, which is always the case once the wait
                // loop above has ended.
                SaveReportHtmFileBeforeDisposing();

                launcher.Dispose();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error: " + e.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Starts a graceful exit with code -1, but only if the CallXML engine's SSK exists.
        /// Setting e.Cancel to true stops the console from killing the process. Because of that, a
        /// Ctrl+C that arrives before SSK exists does nothing.
        /// </summary>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            string s = string.Format("stopping test: Ctrl+C detected");
            Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info, s);
            System.Console.WriteLine(s);

            if (_vm != null && _vm.CallxmlEngine != null && _vm.CallxmlEngine.SSK != null)
                ExitCli.BeginGracefulExitIfNotAlreadyExiting(-1, _vm.CallxmlEngine.SSK);

            e.Cancel = true;
        }

        /// <summary>
        /// The first caller disposes the web server and the view model and sets _vm to null, which
        /// releases Main's wait loop. Callers then call Exit.
        /// </summary>
        private static void StopTest()
        {
            if(Interlocked.Increment(ref _alreadyStoppingTest) > 1)
                return;

            System.Console.WriteLine("stopping test..");

            // The call stack is logged so the log shows which path stopped the test.
            Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info, ">> SipTesterCliProgram.StopTest() stack: {0}", new StackTrace(true));

            if (_webServer != null)
                _webServer.Dispose();
            if (_vm != null)
            {
                _vm.Dispose(false);
                _vm = null;
            }
        }

        /// <summary>
        /// Exits with the code a CallXML script reported, or 0 if none did.
        /// </summary>
        private static void Exit()
        {
            System.Console.WriteLine("exiting..");
            Environment.Exit(_exitCodeFromCallXmlScript);
        }

        /// <summary>
        /// Runs once per second. It prints progress and ends the test in one of two ways. The
        /// duration path stops generation, waits for calls and measurements to drain, and exits
        /// after a 5-second grace period. The completion path exits 2 seconds after the targets are
        /// met with nothing left running. The inactivity timeout does not exit directly; it hands
        /// off to ExitCli.
        /// </summary>
        private static void TimerOnTick(object o)
        {
            try
            {
                if (Interlocked.Exchange(ref _timerHandlerIsBeingExecuted, 1) != 0)
                    return;

                try
                {
                    if (_vm == null)
                        return;

                    var measuredEffect = _vm.MeasuredEffect;

                    if (measuredEffect == null)
                        return;

                    // An infinite run keeps generating until MaxTestDurationSec or Ctrl+C. Zero is
                    // treated as not generating.
                    bool activeModeAndInOutgoingCallsGenerationState = _infiniteTotalCalls || _totalCallsToAttempt != 0 && measuredEffect.AttemptedCallsCount < _totalCallsToAttempt;
                    // For example, with TotalIncomingCalls 20 this becomes false when
                    // ReceivedCallsCount reaches 20.
                    bool activeModeAndInIncomingCallsGenerationState = _totalCallsToReceive != null && _totalCallsToReceive != 0 && measuredEffect.ReceivedCallsCount < _totalCallsToReceive;

                    // The inactivity timeout is checked only while an incoming target is still
                    // unmet. It is skipped once RejectAllNewIncomingCalls2 is set. For example,
                    // with 60 seconds the graceful exit with -1 begins on the first tick after
                    // more than 60 seconds without an incoming call.
                    if (_incomingCallsExitTimeoutSec != null)
                    {
                        if (activeModeAndInIncomingCallsGenerationState)
                        {
                            if (_vm.TimeAfterStartingOrReceivingLastIncomingCall.TotalSeconds > _incomingCallsExitTimeoutSec && !_vm.RejectAllNewIncomingCalls2)
                            {
                                string s = string.Format(
                                    "stopping test: IncomingCallsExitTimeout. received {0}/{1} calls",
                                    measuredEffect.ReceivedCallsCount, _totalCallsToReceive);
                                Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info, s);
                                System.Console.WriteLine(s);

                                if (_vm != null && _vm.CallxmlEngine != null && _vm.CallxmlEngine.SSK != null)
                                    ExitCli.BeginGracefulExitIfNotAlreadyExiting(-1, _vm.CallxmlEngine.SSK);
                            }
                        }
                    }

                    // For example, with MaxTestDurationSec 120 the generator is turned off on the
                    // first tick after 120 seconds. When calls and pending measurements both reach
                    // zero, _exitTimer starts. The first tick more than 5 seconds after that saves
                    // the reports, stops the test and exits.
                    if (_stopwatch != null && _maxTestDurationSec != 0)
                    {
                        if (_maxTestDurationSec < _stopwatch.Elapsed.TotalSeconds)
                        {
                            if (_vm.CreateCallsOnTimer)
                                _vm.SetCreateCallsOnTimer(false, false);

                            // Takes the larger of the engine's call count and the measured count,
                            // so the test waits until both are at zero.
                            var currentActiveCallsCount = Math.Max(_vm.CallxmlEngine.SSK.CallsCount, measuredEffect.CurrentSskCallsCount);
                            var pendingMeasurementsCount = _vm.PendingCallMeasurementsCount;

                            var s = string.Format(
                                "stopping test: elapsed {1}/{0} seconds. waiting for {2} current calls to complete, {3} pending measurements",
                                _maxTestDurationSec, (int) _stopwatch.Elapsed.TotalSeconds, currentActiveCallsCount,
                                pendingMeasurementsCount);
                            Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info,
                                s);
                            System.Console.WriteLine(s);

                            if (currentActiveCallsCount == 0 && pendingMeasurementsCount == 0)
                            {
                                if (_exitTimer == null)
                                {
                                    _exitTimer = Stopwatch.StartNew();
                                }
                                else
                                {
                                    if (_exitTimer.Elapsed.TotalSeconds > 5)
                                    {
                                        Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info,
                                            "stopping test: max test duration");
                                        SaveReportHtmFileBeforeDisposing();
                                        StopTest();
                                        Exit();
                                    }
                                }
                            }

                            // Returns on every tick past the duration limit, so neither the
                            // progress line nor the completion check below runs on the duration
                            // path.
                            return;
                        }
                    }

                    // Matches only the exact active-mode text set in Main. In passive mode this
                    // block never runs, so passive runs end only on duration, Ctrl+C or a script
                    // exit.
                    if (_vm.OperationMode == "Active - generation and receiving SIP calls" && _vm.CallxmlEngine.SSK != null)
                    {
                        var currentActiveCallsCount = Math.Max(_vm.CallxmlEngine.SSK.CallsCount, measuredEffect.CurrentSskCallsCount);
                        var pendingMeasurementsCount = _vm.PendingCallMeasurementsCount;

                        // Placeholders are out of order: attempted {0} of {4}, received {1} of
                        // {5}, current {2}, elapsed {6} of {3} seconds, pending measurements {7}.
                        // Unset limits print as "[unlimited]".
                        var s = string.Format(
                            "attempted: {0}/{4}, received: {1}/{5}, current: {2}, duration: {6}/{3} seconds, pend.measurements: {7}",
                            measuredEffect.AttemptedCallsCount,
                            measuredEffect.ReceivedCallsCount,
                            currentActiveCallsCount,
                            _maxTestDurationSec != 0 ? _maxTestDurationSec.ToString() : "[unlimited]",
                            _totalCallsToAttempt != null ? _totalCallsToAttempt.Value.ToString() : "[unlimited]",
                            _totalCallsToReceive != null ? _totalCallsToReceive.Value.ToString() : "[unlimited]",
                            _stopwatch != null ? (int)_stopwatch.Elapsed.TotalSeconds : 0, pendingMeasurementsCount);
                        Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info, s);
                        System.Console.WriteLine(s);

                        // All four conditions must hold: no outgoing target left, no incoming
                        // target left, no live calls and no pending measurements. The first idle
                        // tick saves the reports early, so they exist even if the process is
                        // killed during the grace period; the exit saves them again with every call.
                        if (!activeModeAndInOutgoingCallsGenerationState && !activeModeAndInIncomingCallsGenerationState && currentActiveCallsCount == 0 && pendingMeasurementsCount == 0)
                        {
                            if (_exitTimer == null)
                            {
                                _exitTimer = Stopwatch.StartNew();
                                SaveReportHtmFileBeforeDisposing();
                            }
                            else
                            {
                                // Exits on the first tick more than 2 seconds after the idle state
                                // was first seen.
                                if (_exitTimer.Elapsed.TotalSeconds > 2)
                                {
                                    Logs.WriteToLog(LogModule.MW1, null, LogLevel.Info, "stopping test: all calls complete");
                                    SaveReportHtmFileBeforeDisposing();
                                    StopTest();
                                    Exit();
                                }
                            }
                        }
                    }

                    // Printed on every tick that gets this far, meaning any tick that did not
                    // return early.
                    System.Console.WriteLine(string.Format("sign. thread delay: {0}, media: {1}, UI: {2:0.00}ms", measuredEffect.SignalizationThreadCurrentDelayString,
                        measuredEffect.MediaThreadsCurrentDelayString, _vm.LastGuiThreadDelayMs));
                }
                catch (Exception exception)
                {
                    Logs.OnException(exception, null, "executing CLI timer procedure");
                }
            }
            finally
            {
                // Runs even after the early returns inside the inner try, so the flag is cleared
                // on every path.
                Interlocked.Exchange(ref _timerHandlerIsBeingExecuted, 0);
            }
        }

        /// <summary>
        /// Connects MainViewModel to the console. It prints user messages, records exit codes, and
        /// runs queued UI actions on its own Processor thread instead of a window dispatcher.
        /// </summary>
        private class Launcher : IMainViewModelLauncher, IDisposable
        {
            private Processor _processor;

            public Launcher()
            {
                // Creates a single Processor named "CLI GUI thread" and registers the roughly 10
                // ms handler that stands in for a UI loop.
                _processor = new Processor("CLI GUI thread",1);
                _processor.TimerOnAbout10ms += ProcessorOnTimerOn10ms;
            }

            /// <summary>
            /// About every 10 ms it runs the actions the view model queued for its UI thread.
            /// Exceptions go to the view model's OnException so the processor keeps running.
            /// </summary>
            private void ProcessorOnTimerOn10ms()
            {
                try
                {
                    if(SipTesterCliProgram._vm != null)
                        SipTesterCliProgram._vm.ExecuteQueuedActionsInGuiThread();
                }
                catch (Exception exception)
                {
                    SipTesterCliProgram._vm?.OnException(exception);
                }
            }

            public bool DontRetryToOpenLocalSipPort { get; set; }

            /// <summary>
            /// Always false, telling the view model no window exists.
            /// </summary>
            public bool GuiIsEnabled { get { return false; } }
            /// <summary>
            /// Gives the scheduler local time, not UTC.
            /// </summary>
            public DateTime DateTimeNowForScheduler { get { return DateTime.Now; } }

            public void TryShowStringToUser(string str)
            {
                System.Console.WriteLine(str);
            }

            /// <summary>
            /// Only records the code. Exit() applies it when the timer ends the test.
            /// </summary>
            public void TrySetCliExitCode(int exitCode)
            {
                _exitCodeFromCallXmlScript = exitCode;
            }

            /// <summary>
            /// errorOrNormal true sends the text to standard error, and false sends it to standard
            /// output.
            /// </summary>
            public void TryOutputCliString(string str, bool errorOrNormal)
            {
                if (errorOrNormal)
                    System.Console.Error.WriteLine(str);
                else
                    System.Console.WriteLine(str);
            }

            /// <summary>
            /// Automatic download and install of the capture driver is always declined in the
            /// console.
            /// </summary>
            public void OnWinpcapInitializationFailed(string messageToUserYN, out bool tryDownloadAndInstallAutomaticallyYN)
            {
                tryDownloadAndInstallAutomaticallyYN = false;
            }

            /// <summary>
            /// Called by the CallXML app level. It saves the reports, pauses 100 ms, then exits
            /// with the given code directly, without StopTest or the timer's grace period.
            /// </summary>
            void IMainViewModelLauncher.ExitCli(int code)
            {
                Logs.WriteToLog(LogModule.MW1, null, LogLevel.Error, ">> Launcher.ExitCli(code = {0}) stack: {1}", code, new StackTrace(true));
                System.Console.WriteLine("exiting CLI on request from CallXML app. level");
                SaveReportHtmFileBeforeDisposing();
                Thread.Sleep(100);
                Environment.Exit(code);
            }

            LauncherType IMainViewModelLauncher.LauncherType
            {
                get { return LauncherType.CLI; }
            }

            /// <summary>
            /// Disposes the Processor and sets it to null, so a second Dispose call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (_processor != null)
                {
                    _processor.Dispose();
                    _processor = null;
                }
            }
        }
    }
}
