using System;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    /// <summary>
    /// The API that test nodes call with their TestNodeApiKey: it stores the node's report and
    /// answers with the scripts the node is to run ("ping").
    /// </summary>
    public class ContinousMonitoringReportsHandlerController : Controller
    {
        /// <summary>
        /// Disabled: no colour. Offline, a score below the score threshold or a delay above the
        /// timeout threshold: red. Otherwise green.
        /// </summary>
        public static string GetContinuousTestStatusColorCss(TestNode testNode)
        {
            if (testNode.EnabledNonNullable == false)
            {
                return ColorConversionProcedures.ColorToCssColor(System.Drawing.Color.Transparent);
            }
            bool bad = !testNode.IsOnline
                || (testNode.ContinuousTestScoreThreshold != null && testNode.AvScore != null && testNode.AvScore < testNode.ContinuousTestScoreThreshold)
                || (testNode.ContinuousTestTimeoutThresholdS != null && testNode.DelayMs != null && testNode.DelayMs > testNode.ContinuousTestTimeoutThresholdS * 1000);
            return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.ValueToColor(bad ? 1.0 : 0.0));
        }

        /// <summary>
        /// Form fields: softwareVersion, status, upstreamMos, downstreamMos, avScore, delayMs,
        /// timeStartedUtc, timeFinishedUtc, ipconfigReport, tracertReport, and generic result
        /// fields as "field.{category}.{name}" (with "fieldColor.{category}.{name}" for their CSS
        /// colour). Numbers may use a comma or a dot.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult Index(string apiKey)
        {
            using (var db = new VoipStatusDatabase())
            {
                var testNode = apiKey == null ? null : db.TestNodes.Include("LinkedTestNode").Include("TestResultGenericFields").FirstOrDefault(x => x.TestNodeApiKey == apiKey);
                if (testNode == null)
                {
                    return new HttpStatusCodeResult(403, "invalid API key");
                }

                var form = Request.Form;
                testNode.LastTimeReceivedApiRequest_ServerTimeUtc = DateTime.UtcNow;
                testNode.SoftwareVersion = form["softwareVersion"] ?? testNode.SoftwareVersion;
                testNode.Status = form["status"] ?? testNode.Status;
                testNode.UpstreamMos = DoubleEx.ParseNullable(form["upstreamMos"]) ?? testNode.UpstreamMos;
                testNode.DownstreamMos = DoubleEx.ParseNullable(form["downstreamMos"]) ?? testNode.DownstreamMos;
                testNode.AvScore = DoubleEx.ParseNullable(form["avScore"]) ?? testNode.AvScore;
                testNode.DelayMs = DoubleEx.ParseNullable(form["delayMs"]) ?? testNode.DelayMs;
                testNode.TimeStartedUtc = ParseUtc(form["timeStartedUtc"]) ?? testNode.TimeStartedUtc;
                testNode.TimeFinishedUtc = ParseUtc(form["timeFinishedUtc"]) ?? testNode.TimeFinishedUtc;
                testNode.VoipReadinessTest_IpconfigReport = form["ipconfigReport"] ?? testNode.VoipReadinessTest_IpconfigReport;
                testNode.VoipReadinessTest_TracertReport = form["tracertReport"] ?? testNode.VoipReadinessTest_TracertReport;

                foreach (var key in form.AllKeys.Where(x => x != null && x.StartsWith("field.")))
                {
                    var parts = key.Split(new[] { '.' }, 3);
                    if (parts.Length != 3)
                    {
                        continue;
                    }
                    // one row per category and name: update it in place
                    var field = testNode.TestResultGenericFields.FirstOrDefault(x => x.FieldCategory == parts[1] && x.FieldName == parts[2]);
                    if (field == null)
                    {
                        field = new TestResultGenericField { FieldCategory = parts[1], FieldName = parts[2] };
                        testNode.TestResultGenericFields.Add(field);
                    }
                    field.FieldValue = form[key];
                    field.FieldColorCss = form["fieldColor." + parts[1] + "." + parts[2]];
                }
                db.SaveChanges();

                var response = new XElement("voipStatusPingResponse");
                if (testNode.EnabledNonNullable)
                {
                    var script = new XElement("scriptToExecute",
                        new XAttribute("id", "testNode" + testNode.Id),
                        new XAttribute("maxConcurrentCalls", testNode.MaxChannelsCount ?? 1),
                        new XAttribute("intervalMs", (int)(testNode.CallsPeriodMs ?? 60000)),
                        GetCallXml(testNode));
                    if (testNode.Type == TestNodeType.VoipReadinessTest)
                    {
                        // the readiness test runs once: its channels, one call each
                        script.Add(new XAttribute("maxCallsToAttempt", testNode.MaxChannelsCount ?? 1));
                    }
                    response.Add(script);
                }
                return Content(new XDocument(response).ToString(), "text/xml");
            }
        }

        /// <summary>
        /// The test call, with the node's TestNodeId as its test id: to the number to dial (at the linked node for a network test); when it is
        /// answered, an audio verification for an IVR audio verification test, else the test's
        /// duration, then the call's measurements and the hangup.
        /// </summary>
        private static XElement GetCallXml(TestNode testNode)
        {
            var destination = testNode.NumberToDial;
            if (testNode.LinkedTestNode != null)
            {
                destination += "@" + testNode.LinkedTestNode.SipIpAddress + ":" + (testNode.LinkedTestNode.SipPort ?? 5060);
            }
            var answered = new XElement("on", new XAttribute("event", "answer"));
            var callxml = new XElement("callxml",
                new XElement("call",
                    new XAttribute("value", "sip:" + destination),
                    new XAttribute("callerid", testNode.CallerId ?? ""),
                    new XAttribute("maxringtime", testNode.MaxRingingTimeSNonNullable.ToString(CultureInfo.InvariantCulture) + "s"),
                    // the node files the call's CDR under it: its result pages list the node's calls by it
                    new XAttribute("testId", testNode.TestNodeId),
                    answered));
            if (testNode.Type == TestNodeType.ContinuousIvrAudioVerificationTest)
            {
                answered.Add(new XElement("verifyaudio",
                    new XAttribute("reference", testNode.Id + ".wav"),
                    new XAttribute("maxtime", (testNode.AudioVerificationDurationS ?? 10).ToString(CultureInfo.InvariantCulture) + "s"),
                    new XAttribute("confidencevar", "avScore")));
            }
            else if (testNode.MaxDurationOfTestS != null)
            {
                answered.Add(new XElement("wait", new XAttribute("value", testNode.MaxDurationOfTestS.Value.ToString(CultureInfo.InvariantCulture) + "s")));
            }
            // the call's RTP and RTCP figures, which the node reports as MOS
            answered.Add(new XElement("getrtpmeasurements"), new XElement("hangup"));
            return callxml;
        }

        private static DateTime? ParseUtc(string s)
        {
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d))
            {
                return d;
            }
            return null;
        }
    }
}
