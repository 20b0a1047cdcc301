using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// The node of the VoIP status site: when the settings VoipStatusReportUrl and VoipStatusApiKey are set, the
    /// report is posted there every VoipStatusPingPeriodS seconds and as soon as a call of the site's scripts has
    /// ended; the answer's scriptToExecute elements become the XyzApiInitiatedTimers. A script with
    /// maxCallsToAttempt runs once; when all such scripts have been executed VoipStatusScriptsCompleted is raised.
    /// </summary>
    public partial class MainViewModel
    {
        const int VoipStatusPingPeriodS = 30;
        DateTime? _voipStatusLastPingUtc, _voipStatusScriptsCompletedUtc;
        /// <summary>
        /// The calls of the site's scripts (seen each second while they go) that are not reported yet.
        /// </summary>
        readonly HashSet<CallViewModel> _voipStatusCalls = new HashSet<CallViewModel>();
        bool _voipStatusPingIsRunning;
        /// <summary>
        /// Scripts with maxCallsToAttempt that were started: id, true when all of its calls have been executed.
        /// </summary>
        readonly Dictionary<string, bool> _voipStatusLimitedScripts = new Dictionary<string, bool>();

        private void PingVoipStatus()
        {
            var url = StaticObjects.GetSettingsStringValue(SettingsNames.VoipStatusReportUrl);
            var apiKey = StaticObjects.GetSettingsStringValue(SettingsNames.VoipStatusApiKey);
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey) || !InitializingIsCompleted || _voipStatusPingIsRunning)
                return;
            foreach (var c in CallxmlEngine.SSK.Calls.Where(x => x.CallXmlSession != null && x.CallXmlSession.WebApiInitiatedTimer is XyzApiInitiatedTimer))
                _voipStatusCalls.Add(c.CallViewModel);
            var calls = _voipStatusCalls.Where(x => x.DateDestroyed != null).ToList();
            if (calls.Count == 0 && _voipStatusLastPingUtc != null && (DateTime.UtcNow - _voipStatusLastPingUtc.Value).TotalSeconds < VoipStatusPingPeriodS)
                return;

            var form = new NameValueCollection
            {
                { "softwareVersion", StaticObjects.AssemblyVersion },
                { "status", _voipStatusScriptsCompletedUtc != null ? "test is complete" : "testing" },
                { "timeStartedUtc", TimeStarted.ToUniversalTime().ToString("o") },
            };
            if (_voipStatusScriptsCompletedUtc != null)
                form.Add("timeFinishedUtc", _voipStatusScriptsCompletedUtc.Value.ToString("o"));
            // upstream and downstream as the node's own result page (ContinuousTestResultPage) names them
            AddAverageToVoipStatusReport(form, "upstreamMos", calls.Select(x => (double?)x.CalledToCallerRtpStreamG107MOS));
            AddAverageToVoipStatusReport(form, "downstreamMos", calls.Select(x => (double?)x.RtcpCallerMOS));
            AddAverageToVoipStatusReport(form, "delayMs", calls.Select(x => x.CallAnswerDelay == null ? (double?)null : x.CallAnswerDelay.Value.TotalMilliseconds));
            _voipStatusCalls.ExceptWith(calls);

            var uri = new Uri(url + (url.Contains("?") ? "&" : "?") + "apiKey=" + Uri.EscapeDataString(apiKey));
            _voipStatusPingIsRunning = true;
            _voipStatusLastPingUtc = DateTime.UtcNow;
            var client = new WebClient();
            client.UploadValuesCompleted += (s, e) =>
            {
                client.Dispose();
                _voipStatusPingIsRunning = false;
                try
                {
                    if (e.Error != null)
                        Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Warning, "VoIP status report to {0} failed: {1}", url, e.Error.Message);
                    else
                        OnVoipStatusPingResponse(XDocument.Parse(Encoding.UTF8.GetString(e.Result)).Root.Elements("scriptToExecute").ToList());
                }
                catch (Exception exc)
                {
                    OnException(exc);
                }
            };
            client.UploadValuesAsync(uri, form);
        }

        private static void AddAverageToVoipStatusReport(NameValueCollection form, string name, IEnumerable<double?> values)
        {
            var v = values.Where(x => x != null).ToList();
            if (v.Count != 0)
                form.Add(name, v.Average().Value.ToString(CultureInfo.InvariantCulture));
        }

        private void OnVoipStatusPingResponse(List<XElement> scriptToExecuteElements)
        {
            lock (_xyzApiInitiatedTimers)
            {
                // a script with a limit is not started again once its timer has made its calls
                scriptToExecuteElements = scriptToExecuteElements.Where(e => !_voipStatusLimitedScripts.ContainsKey((string)e.Attribute("id"))
                    || _xyzApiInitiatedTimers.ContainsKey((string)e.Attribute("id"))).ToList();
                UpdateXyzApiInitiatedTimersFromVoipStatusPingResponse(scriptToExecuteElements);
                foreach (var e in scriptToExecuteElements.Where(x => x.Attribute("maxCallsToAttempt") != null))
                {
                    XyzApiInitiatedTimer t;
                    if (_xyzApiInitiatedTimers.TryGetValue((string)e.Attribute("id"), out t) && !_voipStatusLimitedScripts.ContainsKey(t.Id))
                    {
                        _voipStatusLimitedScripts.Add(t.Id, false);
                        t.MaxCallsToAttempt = (int)e.Attribute("maxCallsToAttempt");
                        t.AllScriptsExecuted = () => OnVoipStatusScriptExecuted(t.Id);
                    }
                }
            }
        }

        private void OnVoipStatusScriptExecuted(string id)
        {
            lock (_xyzApiInitiatedTimers)
            {
                _voipStatusLimitedScripts[id] = true;
                if (_voipStatusLimitedScripts.Values.Any(x => !x) || _voipStatusScriptsCompletedUtc != null)
                    return;
                _voipStatusScriptsCompletedUtc = DateTime.UtcNow;
                _voipStatusLastPingUtc = null; // reports the finish at the next tick
            }
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, "the VoIP status scripts are completed");
            var h = VoipStatusScriptsCompleted;
            if (h != null)
                h();
        }
    }
}
