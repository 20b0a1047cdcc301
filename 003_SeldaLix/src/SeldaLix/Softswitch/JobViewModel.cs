using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
namespace SeldaLix.Softswitch
{
    /// <summary>
    /// One scheduled call-script job for a tenant: its rate, concurrency and total limits, pause
    /// state, live counters and a capped log of its CallXML messages.
    /// </summary>
    public class JobViewModel : IDataElementForHtmlTable
    {
        public string JobId { get; set; }
        public string Name { get; set; }
        public string TenantId { get; set; }
        public XElement CallxmlScript;
        public Dictionary<string, string> CallxmlVariables;
        public bool Paused;
        public DateTime? NextScheduledTimeForCallUtc;
        public double IntervalMs
        {
            get
            {
                // Delay between starts in ms. A null rate, a rate of zero or less, or one above
                // 100 falls back to 10 ms, which is 100 per second. Otherwise it is 1000 / rate: 4
                // per second gives 250 ms, 0.5 gives 2000 ms.
                return MaxExecutionsCountPerSecond == null || MaxExecutionsCountPerSecond > 100 || MaxExecutionsCountPerSecond <= 0 ? 10 : 1000 / MaxExecutionsCountPerSecond.Value;
            }
        }
        public double? MaxExecutionsCountPerSecond;
        public int? MaxTotalExecutionsCount;
        public int? MaxConcurrentExecutionsCount;
        public int CurrentlyExecutingSessionsCount;
        public int SessionsCreated;
        internal MovingAverages MovingAverages = new MovingAverages();
        /// <summary>
        /// The log keeps only the newest 1000 entries. Older ones are dropped as new ones arrive.
        /// </summary>
        const int MaxLogMessagesCount = 1000;
        LinkedList<LogMessage> _logMessages = new LinkedList<LogMessage>();
        private class LogMessage
        {
            public DateTime Time;
            public string Message;
        }
        public override string ToString()
        {
            // Admin jobs have an empty TenantId and show the bare id. Tenant jobs show
            // "tenant_job".
            return String.IsNullOrEmpty(TenantId) ? JobId : TenantId + "_" + JobId;
        }
        public XElement ToXml()
        {
            // Only the configuration is written. Counters, variables, the next scheduled time and
            // the log are not written. JobId, Name and TenantId must be non-null, because
            // XAttribute rejects a null value.
            return new XElement("job",
                new XAttribute("id", JobId),
                new XAttribute("name", Name),
                new XAttribute("tenantId", TenantId),
                XmlHelper.ToXAttribute(MaxExecutionsCountPerSecond, "maxExecutionsCountPerSecond"),
                XmlHelper.ToXAttribute(Paused, "paused"),
                XmlHelper.ToXAttribute(MaxTotalExecutionsCount, "maxTotalExecutionsCount"),
                XmlHelper.ToXAttribute(MaxConcurrentExecutionsCount, "maxConcurrentExecutionsCount"),
                CallxmlScript
                );
        }
        /// <summary>
        /// A missing "paused" attribute reads as false. Missing limits stay null. Counters start at
        /// zero.
        /// </summary>
        public static JobViewModel FromXml(XElement e)
        {
            return new JobViewModel
            {
                JobId = (string)e.Attribute("id"),
                Name = (string)e.Attribute("name"),
                TenantId = (string)e.Attribute("tenantId"),
                MaxExecutionsCountPerSecond = XmlHelper.ToDoubleNullable(e.Attribute("maxExecutionsCountPerSecond")),
                Paused = XmlHelper.ToBooleanDefaultFalse(e.Attribute("paused")),
                MaxTotalExecutionsCount = XmlHelper.ToInt32Nullable(e.Attribute("maxTotalExecutionsCount")),
                MaxConcurrentExecutionsCount = XmlHelper.ToInt32Nullable(e.Attribute("maxConcurrentExecutionsCount")),
                CallxmlScript = e.Element("callxml"),
            };
        }
        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                return "<tr><th>Name</th><th>Max SPS</th><th>Concurrent</th><th>Total</th><th></th></tr>";
            }
        }
        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                // The button offers the opposite of the current state. Its command names match the
                // Pause, Resume and Delete properties.
                var pauseResumeHtml = Paused ? "<s3Button text='resume' command='Resume' />" : "<s3Button text='pause' command='Pause' />";
                // Only Name is HTML-encoded. A null limit prints as nothing after the slash, e.g.
                // "3/".
                return $"<tr><td>{HttpUtility.HtmlEncode(Name)}</td><td>{MaxExecutionsCountPerSecond}</td><td>{CurrentlyExecutingSessionsCount}/{MaxConcurrentExecutionsCount}</td><td>{SessionsCreated}/{MaxTotalExecutionsCount}</td><td>{pauseResumeHtml} <s3Button text='delete' command='Delete' refreshTable='true' confirmation='Do you really want to delete the job?' /></td></tr>";
            }
        }
        string IDataElementForHtmlTable.Id
        {
            get
            {
                return JobId;
            }
        }
        public ICommand Delete
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    // The jobs collection is shared across threads, so removal is locked.
                    // OnJobEdited runs after the lock is released. Calls already running are not
                    // ended here.
                    lock (MainViewModel.Instance.Jobs.Jobs)
                    {
                        MainViewModel.Instance.Jobs.Jobs.Remove(JobId);
                    }
                    MainViewModel.Instance.Jobs.OnJobEdited();
                });
            }
        }
        public ICommand Pause
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    Paused = true;
                    MainViewModel.Instance.Jobs.OnJobEdited();
                });
            }
        }
        public ICommand Resume
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    Paused = false;
                    MainViewModel.Instance.Jobs.OnJobEdited();
                });
            }
        }
        public string GetShortStatusHtml()
        {
            WebThreadContext.AssertReadAccessForWebAPI();
            StringBuilder sb = new StringBuilder();
            // A is sessions created against the total limit. C is sessions running now against the
            // concurrent limit. A null limit prints empty.
            sb.AppendFormat("<span>{0}; A:{1}/{2}; C:{3}/{4}</span>", Paused ? "paused" : "started", SessionsCreated, MaxTotalExecutionsCount, CurrentlyExecutingSessionsCount, MaxConcurrentExecutionsCount);
            return sb.ToString();
        }
        internal void StopOnMaxTotalExecutionsCount()
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.web, this, LogLevel.Debug, ">> JobViewModel.StopOnMaxTotalExecutionsCount()");
            }
            Paused = true;
        }
        internal void AbortAllCalls()
        {
            var waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            // The call table is walked on the processor queue. The caller blocks on the handle
            // until that work signals.
            StaticObjects.Processor.Enqueue(() =>
          {
              // ToList takes a snapshot, so the loop is not disturbed if terminating a call
              // changes SipCalls.
              foreach (var x in MainViewModel.Instance.CallxmlEngine.SSK.SipCalls.Values.Where(x => x.Job == this).ToList())
              {
                  // Each call has its own try block, so one failing call does not stop the others
                  // from being aborted.
                  try
                  {
                      if (!x.IsDisposed)
                      {
                          x.TerminateSipSessionAndDispose(StatusCode.OK);
                          var callXmlSession = x.CallXmlSession;
                          if (callXmlSession != null && !callXmlSession.IsDisposed)
                          {
                              callXmlSession.Dispose();
                          }
                      }
                  }
                  catch (Exception ex)
                  {
                      Logs.OnException(ex);
                  }
              }
              waitHandle.Set();
          }, false);
            // Waits at most 20 seconds. It returns after that even if the queued work has not
            // finished.
            waitHandle.WaitOne(20000);
            waitHandle.Dispose();
        }
        internal string GetCallXmlLog()
        {
            WebThreadContext.AssertReadAccessForWebAPI();
            var sb = new StringBuilder();
            // Builds a JavaScript array literal with unquoted keys: d is the time and t is the
            // escaped message. Newest entries come first, and every entry ends with a comma.
            sb.Append("[\r\n");
            lock (_logMessages)
            {
                foreach (var x in _logMessages)
                {
                    sb.AppendFormat("{{d:\"{0}\",t:\"{1}\"}},\r\n", CdrViewModel.CdrFieldToCsvString(x.Time), HttpUtility.JavaScriptStringEncode(x.Message));
                }
            }
            sb.Append("\r\n]");
            return sb.ToString();
        }
        internal void WriteToCallxmlLog(string message)
        {
            lock (_logMessages)
            {
                // New entries go at the head. The tail, which holds the oldest entries, is trimmed
                // down to the cap.
                _logMessages.AddFirst(new LogMessage { Time = MainViewModel.Instance.DateTimeNowNonInterrupted, Message = message });
                while (_logMessages.Count > MaxLogMessagesCount)
                {
                    _logMessages.RemoveLast();
                }
            }
        }
        internal string GetAllCurrentCalls()
        {
            WebThreadContext.AssertReadAccessForWebAPI();
            var callsJson = CdrViewModel.CallsToJSON(
                MainViewModel.Instance.CallxmlEngine.SSK.Calls
                .Where(x => x.Job == this && x.CallViewModel != null)
                .Select(x => x.CallViewModel)
                .ToList(),
                forHtmlControlOnTheLeft: false,
                forSelectedCallDetails: false);
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.web, this, LogLevel.Trace, "<< JobViewModel.GetAllCurrentCalls() returns {0}", callsJson);
            }
            return callsJson.ToString();
        }
        internal string GetCallsHistory(int maxCount)
        {
            WebThreadContext.AssertReadAccessForWebAPI();
            var callsJson = MainViewModel.Instance.Cdr.GetCallsJSON_Internal(null, true, maxCount, false, false, this);
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.web, this, LogLevel.Trace, "<< JobViewModel.GetCallsHistory() returns {0}", callsJson);
            }
            return callsJson.ToString();
        }
        /// <summary>
        /// Reads the next item of the tenant's number list named referenceName (each job keeps its own reading
        /// position, starting again after the last item; null for a missing or empty list). The read completes
        /// within the call, so no other read is ever pending and it returns true.
        /// </summary>
        public bool BeginReadSimpleList(string referenceName, AsyncCallback callback)
        {
            var op = new Operation(callback) { completedSynchronously = true };
            string value = null;
            try
            {
                value = MainViewModel.Instance.NumberListsManager.ReadLine(TenantId, referenceName, "job " + ToString());
            }
            catch (Exception exc)
            {
                op.OnException(exc);
            }
            op.DoCallback(value);
            return true;
        }
        public string EndReadSimpleList(IAsyncResult ar)
        {
            return (string)Operation.End(ar);
        }
        public void ResetCacheAndState()
        {
            // Replaces the log and the averages. Limits, pause state and counters are kept.
            _logMessages = new LinkedList<LogMessage>();
            MovingAverages = new MovingAverages();
        }
    }
}
