/*
 * Pulls originators, service plans, routing groups, suppliers, terminators and tenants as XML from
 * an OSS/BSS web server whose base URL comes from settings, and saves every module whose update
 * reports a change. Each call to the timer handler does work only once the scheduled time has
 * passed, then pushes the next run 6000 seconds ahead. Initialize resolves the server host into
 * TrustedIpAddresses and creates the CDR statistics processor, which CdrStatisticsThread hands out
 * and Dispose releases. The processor exists only if a URL was configured when Initialize ran.
 */
namespace SeldaLix
{
    using SeldaLix.SIP.MvvmLevel;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;

    internal static class OssBssConnectionManager
    {
        /// <summary>
        /// Returns null when the setting is empty or starts with "[", so callers test only for null
        /// or empty. Otherwise one trailing slash is cut so the appended "/SoftSwitchNodeAPI/..."
        /// paths do not get a double slash. For example "abc/" becomes "abc", while "abc//" becomes
        /// "abc/".
        /// </summary>
        internal static string OssBssServerUrl
        {
            get
            {
                string value = StaticObjects.GetSettingsStringValue(SettingsNames.OssBssWebServerUrl);
                if (!string.IsNullOrEmpty(value) && !value.StartsWith("["))
                {
                    if (value.EndsWith("/"))
                        value = value.Substring(0, value.Length - 1);
                    return value;
                }
                return null;
            }
        }


        /// <summary>
        /// Interval in seconds, which is 100 minutes between full updates.
        /// </summary>
        private const double OssBssFullUpdateIntervalS = 6000;
        /// <summary>
        /// Starts at the time the type is initialized, so the first handler call runs a full update
        /// at once.
        /// </summary>
        private static DateTime _nextScheduledOssBssFullUpdateTimeUtc = DateTime.UtcNow;

        internal static void SettingsManagerProcessorOnTimerOn1S()
        {
            if (DateTime.UtcNow >= _nextScheduledOssBssFullUpdateTimeUtc)
            {
                // Rescheduled before any download, so a failed or slow run still waits the full
                // interval. This also holds when no URL is configured below.
                _nextScheduledOssBssFullUpdateTimeUtc = DateTime.UtcNow.AddSeconds(OssBssFullUpdateIntervalS);

                string baseUrl = OssBssServerUrl;
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    // Collects only the modules whose update returned true, so they are saved
                    // together in one call at the end.
                    var settingsModulesToSave = new List<ISettingsModule>();
                    Stopwatch sw = Stopwatch.StartNew();
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "@SettingsManagerProcessorOnTimerOn1S loading originators from OSS/BSS {0}", baseUrl);

                    // Each module is null-checked and gets its own try block. A download or parse
                    // failure is logged, that module is left out of the save, and the next module
                    // is still attempted.
                    if (MainViewModel.Instance.Originators != null)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            // The whole response is parsed and its root element is handed to the
                            // module, which returns true when it changed something.
                            XDocument xDocument = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetOriginators"));
                            if (MainViewModel.Instance.Originators.UpdateFromOssBss(xDocument.Root))
                            {
                                settingsModulesToSave.Add(MainViewModel.Instance.Originators);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, "updating originators config from OSS/BSS");
                        }
                    }

                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "@SettingsManagerProcessorOnTimerOn1S loading service plans from OSS/BSS {0}", baseUrl);
                    if (MainViewModel.Instance.ServicePlans != null)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            XDocument xDocument = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetServicePlans"));
                            if (MainViewModel.Instance.ServicePlans.UpdateFromOssBss(xDocument.Root))
                            {
                                settingsModulesToSave.Add(MainViewModel.Instance.ServicePlans);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, "updating service plans from OSS/BSS");
                        }
                    }

                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "@SettingsManagerProcessorOnTimerOn1S loading routing groups from OSS/BSS {0}", baseUrl);
                    if (MainViewModel.Instance.RoutingGroups != null)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            XDocument xDocument = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetRoutingGroups"));
                            if (MainViewModel.Instance.RoutingGroups.UpdateFromOssBss(xDocument.Root))
                            {
                                settingsModulesToSave.Add(MainViewModel.Instance.RoutingGroups);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, "updating routing groups from OSS/BSS");
                        }
                    }

                    // Pricelists refresh through their own method with no download here and no try
                    // block. An exception from it leaves the handler, and the later sections and
                    // the save do not run.
                    if (MainViewModel.Instance.Pricelists != null
                        && MainViewModel.Instance.Pricelists.UpdateFromOssBssInternal3())
                    {
                        settingsModulesToSave.Add(MainViewModel.Instance.Pricelists);
                    }
                   

                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "@SettingsManagerProcessorOnTimerOn1S loading suppliers from OSS/BSS {0}", baseUrl);
                    if (MainViewModel.Instance.Suppliers != null)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            XDocument xDocument = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetSuppliers"));
                            if (MainViewModel.Instance.Suppliers.UpdateFromOssBss(xDocument.Root))
                            {
                                settingsModulesToSave.Add(MainViewModel.Instance.Suppliers);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, "updating suppliers from OSS/BSS");
                        }
                    }

                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "@SettingsManagerProcessorOnTimerOn1S loading terminators from OSS/BSS {0}", baseUrl);
                    if (MainViewModel.Instance.Terminators != null)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            XDocument xDocument = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetTerminators"));
                            if (MainViewModel.Instance.Terminators.UpdateFromOssBss(xDocument.Root))
                            {
                                settingsModulesToSave.Add(MainViewModel.Instance.Terminators);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, "updating terminators from OSS/BSS");
                        }
                    }

                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "@SettingsManagerProcessorOnTimerOn1S loading tenants from OSS/BSS {0}", baseUrl);
                    if (MainViewModel.Instance.Tenants != null)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            XDocument xDocument = XDocument.Parse(wc.DownloadString(baseUrl + "/SoftSwitchNodeAPI/GetTenants"));
                            if (MainViewModel.Instance.Tenants.UpdateFromOssBss(xDocument.Root))
                            {
                                settingsModulesToSave.Add(MainViewModel.Instance.Tenants);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, null, "updating tenants from OSS/BSS");
                        }
                    }

                    sw.Stop();
                    // The elapsed time covers every download and update above. For example, 750 ms
                    // logs a Warning, 1200 ms logs an Error, and 400 ms logs nothing.
                    if (sw.Elapsed.TotalMilliseconds > 500)
                    {
                        Logs.WriteToLog(LogModule.ssk, null,
                            sw.Elapsed.TotalMilliseconds > 1000 ? LogLevel.Error : LogLevel.Warning,
                            "big delay in OSS/BSS configuration update procedure: {0}ms", sw.Elapsed.TotalMilliseconds);
                    }

                    // Writes only when at least one module reported a change, so unchanged data
                    // causes no file write.
                    if (settingsModulesToSave.Count > 0)
                    {
                        Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug,
                            "@SettingsManagerProcessorOnTimerOn1S saving to configuration to local file...");
                        StaticObjects.InvokeSaveSettingsModules(settingsModulesToSave);
                    }
                }
            }
        }

        /// <summary>
        /// Filled by Initialize with every address that DNS returns for the server host. Nothing
        /// shown clears it, so calling Initialize again appends the same addresses once more.
        /// </summary>
        internal static readonly List<string> TrustedIpAddresses = new List<string>();

        /// <summary>
        /// Throws InvalidOperationException until Initialize has created the processor. When no URL
        /// was configured at that time, this getter always throws.
        /// </summary>
        internal static Processor CdrStatisticsThread
        {
            get
            {
                if (_cdrStatisticsThread == null)
                    throw new InvalidOperationException("oss/bss cdr stats thread is not initialized");
                return _cdrStatisticsThread;
            }
        }

        internal static void Initialize()
        {
            if (!string.IsNullOrEmpty(OssBssServerUrl))
            {
                // The Uri constructor throws on a value it cannot parse, and the DNS lookup can
                // throw. Either way, Initialize stops before the processor is created.
                Uri ossBssServerUri = new Uri(OssBssServerUrl);
                foreach (IPAddress ipAddress in Dns.GetHostAddresses(ossBssServerUri.DnsSafeHost))
                {
                    TrustedIpAddresses.Add(ipAddress.ToString());
                }

                // Queued actions are allowed 90 s of waiting and 30 s of running. The handlers
                // attached below log a warning when either limit is reported.
                _cdrStatisticsThread = new Processor("oss/bss cdr statistics thread", 1)
                {
                    MaxActionDelayTime = TimeSpan.FromMilliseconds(90000),
                    MaxActionExecutionTime = TimeSpan.FromMilliseconds(30000),
                };
                // Logs the action's method, so the slow work item can be identified in the log.
                _cdrStatisticsThread.OnMaxActionExecutionTime += (executionTime, action) =>
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning,
                        "critical execution time = {0} for action {1}", executionTime, action.Method);
                _cdrStatisticsThread.OnMaxActionDelayTime += (executionTime, action) =>
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning,
                        "critical queue delay time = {0} for action {1}", executionTime, action.Method);
                // Exceptions from queued actions are logged here instead of being rethrown to the
                // caller.
                _cdrStatisticsThread.OnException += (exc, action) =>
                    Logs.OnException(exc, "oss/bss cdr stats thread");
            }
        }

        /// <summary>
        /// Does nothing when Initialize never created the processor. The field is not reset, so
        /// CdrStatisticsThread returns the disposed instance afterwards.
        /// </summary>
        internal static void Dispose()
        {
            if (_cdrStatisticsThread != null)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "disposing oss/bss cdr statistics processor...");
                _cdrStatisticsThread.Dispose();
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "...disposed oss/bss cdr statistics processor");
            }
        }

        /// <summary>
        /// Null until Initialize runs with a configured server URL.
        /// </summary>
        private static Processor _cdrStatisticsThread;
    }
}
