/*
 * Runs CallXml script sessions on top of a softswitch kernel and serves the data sources those
 * scripts read from. Once the kernel exists, incoming SIP calls and incoming SMS go through a
 * script lookup into CreateSession. CreateSession seeds session variables, starts node execution
 * either on the shared StaticObjects.Processor queue or directly, and decides on disposal when
 * execution ends. Nested CsvReader and DbReader classes keep per-source cursors with repeat
 * passes, and the engine caches them in dictionaries keyed by file name or URL, or by connection,
 * SQL and parameters, so every script step naming the same source continues from the same
 * position. None of these caches is locked, and CsvReader is documented as not thread safe.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SMPP;

namespace SeldaLix.CallXml
{
    [ComVisible(false)]
    public class CallXmlEngine: IDisposable
    {
        /// <summary>
        /// Expected CSV column layout for destination lines read by ReadNextSipUri. It is only
        /// quoted in the error message thrown for a line with fewer than two fields, so changing it
        /// changes no parsing.
        /// </summary>
        public static string csvHeadersFormat = "{destination number};{dest.host};[(optional fields){dest.port};{auth.user/callerId};{auth.password};{transport}]";

        /// <summary>
        /// Stays null until the kernel is created. With the deferred constructor it is assigned
        /// inside the creation callback, so nothing that uses it, including event subscription, may
        /// run before createdCallback fires.
        /// </summary>
        public SoftswitchKernel SSK;

        /// <summary>
        /// Sets the counter passed to each new CallXmlSession back to zero, so later sessions
        /// receive numbers already handed out before the reset.
        /// </summary>
        public void ResetSessionsCounter()
        {
            _sessionsCounter = 0;
        }

        /// <summary>
        /// Post-incremented in CreateSession, so the first session after construction or reset gets
        /// 0, the next 1, and so on. It is incremented without a lock.
        /// </summary>
        private int _sessionsCounter;

        /// <summary>
        /// Resolves the script for incoming calls and for SMS that carry no script of their own. It
        /// is null when the kernel-only constructor is used, and then ssk_IncomingCallCreated
        /// throws InvalidOperationException.
        /// </summary>
        readonly IScriptProviderForIncomingCalls _scriptProviderForIncomingCalls;

        /// <summary>
        /// Builds the kernel either synchronously or asynchronously, and is disposed last in
        /// Dispose.
        /// </summary>
        readonly SoftswitchKernelCreator _sskCreator = new SoftswitchKernelCreator();

        public readonly FileCache CallXmlFileCache = new FileCache();

        internal readonly MovingAverages MovingAverages = new MovingAverages();

        public readonly MainViewModel MainViewModel;

        /// <summary>
        /// When createdCallback is given, the constructor returns before the kernel exists, and
        /// EndCreate, the event hookup and the callback all run later inside the BeginCreate
        /// completion. Without it, the kernel is created on the calling thread and the engine is
        /// ready on return. CallXmlActions.Initialize runs first in both cases, so action types are
        /// registered before any session can start.
        /// </summary>
        public CallXmlEngine(IScriptProviderForIncomingCalls scriptProviderForIncomingCalls, string[] settingsFileNames, string logNamePrefix, MainViewModel mainVM,
            Action createdCallback = null)
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> CallXmlEngine.ctor()");
            MainViewModel = mainVM;
            CallXmlActions.Initialize();
            _scriptProviderForIncomingCalls = scriptProviderForIncomingCalls;
            if (createdCallback != null)
            {
                // отложенное создание
                _sskCreator.BeginCreate(settingsFileNames, logNamePrefix, mainVM, ar =>
                                                                   {
                                                                       // SSK must be assigned before CommonConstructor
                                                                       // subscribes to its modules, and createdCallback
                                                                       // fires only after the handlers are attached.
                                                                       SSK = _sskCreator.EndCreate(ar);
                                                                       CommonConstructor();
                                                                       createdCallback();
                                                                   });
            }
            else
            {
                SSK = _sskCreator.CreateSync(settingsFileNames, logNamePrefix, mainVM);
                CommonConstructor();
            }
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "<< CallXmlEngine.ctor()");
        }

        // Другой ctor, когда поддержка внешних скриптов отсутствует
        public CallXmlEngine(SoftswitchKernel ssk)
        {
            // Wraps an existing kernel and its view model. No script provider is stored, so
            // incoming SIP calls cannot be served by this instance.
            CallXmlActions.Initialize();
            SSK = ssk;
            MainViewModel = ssk.MainViewModel;
            CommonConstructor();
        }

        /// <summary>
        /// Attaches the incoming-call handler unconditionally and the SMS handler only when the
        /// kernel has an SMPP module. It must run once per engine, after SSK is set.
        /// </summary>
        private void CommonConstructor()
        {
            SSK.SipModule.IncomingCallCreated += ssk_IncomingCallCreated;
            if (SSK.SmppModule != null)
            {
                SSK.SmppModule.ReceivedSms += Smppm_IncomingSmsCreated;
            }
        }

        /// <summary>
        /// Lets every registered action type release application-wide resources by creating a
        /// throwaway instance and calling OnApplicationServerDisposing. The try covers the whole
        /// loop, so the first exception ends it and is logged, and disposal still proceeds to the
        /// kernel creator.
        /// </summary>
        public void Dispose()
        {
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, ">> CallXmlEngine.Dispose()");
            try
            {
                foreach (var type in CallXmlActions.ActionsByTag.Values)
                {
                    var action = (CallXmlAction) Activator.CreateInstance(type);
                    action.OnApplicationServerDisposing();
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, this, "disposing actions");
            }
            _sskCreator.Dispose();
        }

        /// <summary>
        /// Convenience overload for sessions not tied to a SIP call; it forwards null as the call.
        /// </summary>
        public CallXmlSession CreateSession(CallXmlSession parentSession, XElement callXml, string callXmlLocationLocalPath, bool enqueueToSskThread,
            Dictionary<string, string> optionalVariables,
            string tenantIdFromSessionCreator = null, DialerCampaignViewModel dialerCampaign = null, SmsCampaign smsCampaign = null, Sms sms = null)
        {
            return CreateSession(null, parentSession, callXml, callXmlLocationLocalPath, enqueueToSskThread, optionalVariables, tenantIdFromSessionCreator, dialerCampaign, smsCampaign, sms);
        }

        /// <summary>
        /// Builds a session, seeds its variables and starts executing callXml. When
        /// enqueueToSskThread is true, the returned session may still be waiting in the processor
        /// queue. The resource check runs before the counter advances, so a failed check consumes
        /// no session number.
        /// </summary>
        public CallXmlSession CreateSession(SipCall call, CallXmlSession parentSession, XElement callXml, string callXmlLocationLocalPath, bool enqueueToSskThread,
            Dictionary<string, string> optionalVariables, string tenantIdFromSessionCreator, DialerCampaignViewModel dialerCampaign, SmsCampaign smsCampaign, Sms sms)
        {
            if (Logs.LogLevel_flag_info)
            {
                Logs.WriteToLog(LogModule.callxml, call, LogLevel.Info, ">> ApplicationServer.CreateSession(). callxml = \r\n{0}", callXml);
            }
            // Checked after the log line, so a null script still appears in the log before the
            // ArgumentNullException.
            if (callXml == null)
            {
                throw new ArgumentNullException("callXml");
            }

            // Runs before any session object exists, so anything it raises leaves no session to
            // clean up.
            if (ProductInfo.EnableSip)
            {
                SSK.SipModule.AssertSufficientResources();
            }
            var session = new CallXmlSession(this, parentSession, _sessionsCounter++, call);
            session.TenantIdFromSessionCreator = tenantIdFromSessionCreator;
            session.DialerCampaign = dialerCampaign;
            session.SmsCampaign = smsCampaign;
            session.Sms = sms;
            // Id is set first and optionalVariables last, so caller-supplied variables are applied
            // after the built-in ones.
            session.SetVariable("Id", session.Id.ToString());
            session.SetSipCallVariables();
            if (optionalVariables != null)
            {
                foreach (var kvp in optionalVariables)
                {
                    session.SetVariable(kvp.Key, kvp.Value);
                }
            }

            // Queued execution defers the start to the shared processor, and its completion
            // callback decides about disposal. The direct path below starts execution on the
            // calling thread.
            if (enqueueToSskThread)
            {
                StaticObjects.Processor.Enqueue(
                    delegate
                    {
                        session.ExecuteNodes(callXml, callXmlLocationLocalPath, ar =>
                                                                          {
                                                                              try
                                                                              {
                                                                                  // EndExecuteNodes surfaces failures of the script.
                                                                                  // They are logged and never skip the disposal
                                                                                  // decision that follows.
                                                                                  session.EndExecuteNodes(ar);
                                                                              }
                                                                              catch (Exception ex)
                                                                              {
                                                                                  Logs.OnException(ex, session, "executing session");
                                                                              }

                                                                              // A session without a SIP call that ran a disconnect
                                                                              // after having had a call keeps executing, so
                                                                              // disposing it here would cut it off. Every other
                                                                              // session is disposed once its nodes finish.
                                                                              if (session.SipCallNullable == null && session.ExecutedDisconnectAfterHavingCall)
                                                                              {
                                                                                  if (Logs.LogLevel_flag_debug)
                                                                                  {
                                                                                      Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "not disposing session on end of callxml nodes: it continues execution after 'disconnect'");
                                                                                  }
                                                                              }
                                                                              else
                                                                              {
                                                                                  if (Logs.LogLevel_flag_debug)
                                                                                  {
                                                                                      Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "disposing session on end of callxml nodes");
                                                                                  }
                                                                                  session.Dispose();
                                                                              }
                                                                          }, true);
                    }, false);
            }
            else
            {
                // call callback synchronously
                session.ExecuteNodes(callXml, callXmlLocationLocalPath, ar =>
                                                                  {
                                                                      try
                                                                      {
                                                                          session.EndExecuteNodes(ar);
                                                                      }
                                                                      catch (Exception ex)
                                                                      {
                                                                          Logs.OnException(ex, session, "executing session");
                                                                      }
                                                                      // Unlike the queued path, this path disposes the
                                                                      // session unconditionally at completion, even after
                                                                      // a disconnect.
                                                                      session.Dispose();
                                                                  }, true);
            }

            // Returned whether or not execution has finished, so callers must not assume the
            // session is still undisposed.
            return session;
        }

        /// <summary>
        /// Runs on the kernel's event thread for each new inbound SIP call. It looks up the script
        /// there, then queues session creation on the processor with enqueueToSskThread false, so
        /// nodes start directly on the processor thread without a second hop.
        /// </summary>
        private void ssk_IncomingCallCreated(SipCall call)
        {
            // Once the processor is disposed, the call is ignored instead of queued.
            if (StaticObjects.Processor.IsDisposed)
            {
                return;
            }
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, call, LogLevel.Debug, "incoming call created. callerId={0}, calledId={1}", call.CallerId.ToString(), call.CalledId);
            }
            if (_scriptProviderForIncomingCalls == null)
            {
                throw new InvalidOperationException();
            }
            XElement callXmlRootElement;
            string callXmlRootElementLocalPath;
            Dictionary<string, string> optionalVariables;
            // The lookup uses the caller's user part and the full called URI, and can supply extra
            // variables for the session.
            _scriptProviderForIncomingCalls.GetCallXmlRootElementForIncomingCall(
                call.CallerId.User, call.CalledId, out callXmlRootElement, out callXmlRootElementLocalPath, out optionalVariables);

            StaticObjects.Processor.Enqueue(() =>
                                                {
                                                    try
                                                    {
                                                        CreateSession(call, null, callXmlRootElement, callXmlRootElementLocalPath, false,
                                                            optionalVariables, null, null, null, null);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // On any failure to start the session, the call is
                                                        // rejected with SIP 503 Service Unavailable unless
                                                        // it is already disposed. A failure while rejecting
                                                        // is only logged.
                                                        Logs.OnException(ex, call, "accepting call");
                                                        try
                                                        {
                                                            if (!call.IsDisposed)
                                                            {
                                                                call.ReleaseAndDispose(StatusCode.ServiceUnavailable);
                                                            }
                                                        }
                                                        catch (Exception ex2)
                                                        {
                                                            Logs.OnException(ex2, call, "rejecting call on exception");
                                                        }
                                                    }
                                                }, false);
        }

        /// <summary>
        /// Chooses the script for a received SMS: the ESME's own script wins, then the MC's, and
        /// only when neither exists is the incoming-call provider asked, with the destination
        /// wrapped as a SIP URI on localhost. Scripts attached to an ESME or MC resolve relative
        /// paths against the application base directory.
        /// </summary>
        private void Smppm_IncomingSmsCreated(Sms sms)
        {
            XElement callXmlRootElement;
            string callXmlRootElementLocalPath;
            Dictionary<string, string> optionalVariables;
            var esmeCallXml = sms.Esme?.CallxmlScript;
            var mcCallXml = sms.Mc?.CallxmlScript;
            
            if (esmeCallXml != null)
            {
                callXmlRootElement = esmeCallXml;
                callXmlRootElementLocalPath = StaticObjects.BaseDirectory;
                optionalVariables = new Dictionary<string, string>();
            }
            else if (mcCallXml != null)
            {
                callXmlRootElement = mcCallXml;
                callXmlRootElementLocalPath = StaticObjects.BaseDirectory;
                optionalVariables = new Dictionary<string, string>();
            }
            else
            {
                _scriptProviderForIncomingCalls.GetCallXmlRootElementForIncomingCall(
                    sms.Source, new SipCallUri(sms.Destination, "localhost"), out callXmlRootElement, out callXmlRootElementLocalPath, out optionalVariables);
            }
            // The provider may return null variables, so a fresh dictionary is used before the SMS
            // fields are added.
            if (optionalVariables == null)
            {
                optionalVariables = new Dictionary<string, string>();
            }
            // Add throws on a duplicate key, so a provider dictionary must not already hold src,
            // dst, text, esmeId or mcId. Missing ESME or MC ids become empty strings rather than
            // null.
            optionalVariables.Add("src", sms.Source);
            optionalVariables.Add("dst", sms.Destination);
            optionalVariables.Add("text", sms.Text);
            optionalVariables.Add("esmeId", sms.EsmeId ?? "");
            optionalVariables.Add("mcId", sms.McId ?? "");
            
            // Runs without a SIP call and without queuing, so the script starts on whatever thread
            // raised ReceivedSms, with the Sms object attached to the session.
            CreateSession(null, null, callXmlRootElement, callXmlRootElementLocalPath, false, optionalVariables, null, null, null, sms);
        }

        /// <summary>
        /// Этот класс не потокобезопасен в том числе.
        /// </summary>
        [ComVisible(false)]
        public class CsvReader
        {
            /// <summary>
            /// Non-empty lines of the current pass, after header removal and optional shuffling;
            /// replaced on every reread.
            /// </summary>
            private string[] _lines;

            /// <summary>
            /// Per line, how many times ReadNextLine returns it before moving on. It is 1 unless a
            /// counts column supplies a number.
            /// </summary>
            private int[] _linesRepeatCounts;

            /// <summary>
            /// Per line, how many times it has been returned in the current pass. It is compared
            /// against _linesRepeatCounts and zeroed at the start of each pass.
            /// </summary>
            private int[] _linesRepeatIndexes;

            /// <summary>
            /// Cursor into _lines; reaching _lines.Length ends the pass.
            /// </summary>
            private int _lineIndex;

            /// <summary>
            /// Number of passes over the source: 1 by default, int.MaxValue for infinite.
            /// </summary>
            private readonly int _repeatCount;

            /// <summary>
            /// Zero-based index of the current pass, reported to scripts through RepeatIndex.
            /// </summary>
            private int _repeatIndex;

            public readonly string RepeatStr;

            public readonly string FileNameOrUrl;

            /// <summary>
            /// Column whose integer value gives each line's repeat count. ReadNextLineFromCsv
            /// compares it to decide whether a cached reader still matches.
            /// </summary>
            public readonly int? CountsColumnIndex;

            /// <summary>
            /// Only the first character of the configured delimiter setting is used.
            /// </summary>
            private readonly char _csvDelimiter;

            private readonly string _currentRootNodeCallXmlLocationLocalPath;

            readonly bool _randomize;

            readonly bool _skipHeaders;

            private readonly CallXmlEngine _callxmlEngine;

            /// <summary>
            /// Lazily built lookup from column 0 to all column 1 values, used by Request.
            /// </summary>
            private Dictionary<string, List<string>> _linesCachedForRequests;

            /// <summary>
            /// The culture's list separator, for example a comma under en-US. It serves as the
            /// fallback for the CsvDelimiter setting.
            /// </summary>
            public static string DefaultCsvDelimiter
            {
                get { return CultureInfo.CurrentCulture.TextInfo.ListSeparator; }
            }

            /// <summary>
            /// Lines registered here under an exact file name or URL replace any file or download
            /// for that name. They bypass OnReadCsvString, so header skipping does not apply to
            /// them.
            /// </summary>
            public static readonly Dictionary<string, string[]> SimulatedCsvLinesForUnitTests = new Dictionary<string, string[]>();

            public int TotalLinesCount
            {
                get
                {
                    return _lines.Length;
                }
            }

            /// <summary>
            /// Position within the current pass, not a running total. It drops back to 0 when a new
            /// pass starts, and with repeat counts it advances only after a line's repeats are used
            /// up.
            /// </summary>
            public int ReadLinesCount
            {
                get
                {
                    return _lineIndex;
                }
            }

            public int RepeatIndex
            {
                get { return _repeatIndex; }
            }

            /// <summary>
            /// For local paths it returns only the file name. URLs are returned whole, since
            /// Path.GetFileName would keep just their last segment.
            /// </summary>
            public string ShortFileName
            {
                get
                {
                    string fileNameForLog = FileNameOrUrl;
                    if (!fileNameForLog.StartsWith("http://") && !fileNameForLog.StartsWith("https://"))
                    {
                        return Path.GetFileName(fileNameForLog);
                    }
                    return fileNameForLog;
                }
            }

            /// <summary>
            /// Set at the start of every read or reread; RequestCsv compares it with rereadAfter to
            /// decide when to drop the reader.
            /// </summary>
            public DateTime? LatestBeginReadTimeUtc { get; private set; }

            /// <summary>
            /// Reads the whole source up front, so a missing file or a failed download throws from
            /// the constructor. repeatStr is null or empty for one pass, "infinite" for
            /// int.MaxValue passes, or an integer, which int.Parse requires.
            /// </summary>
            public CsvReader(CallXmlEngine callxmlEngine, string currentRootNodeCallXmlLocationLocalPath, string fileNameOrUrl, string repeatStr, bool randomize, int? countsColumnIndex, bool skipHeaders = false, int? startLineIndex = null)
            {
                _callxmlEngine = callxmlEngine;
                if (string.IsNullOrEmpty(fileNameOrUrl))
                {
                    throw new ArgumentException("fileNameOrUrl = null");
                }

                _currentRootNodeCallXmlLocationLocalPath = currentRootNodeCallXmlLocationLocalPath;
                _randomize = randomize;
                _skipHeaders = skipHeaders;
                _csvDelimiter = StaticObjects.GetSettingsStringValue_NonEmpty(
                    SettingsNames.CsvDelimiter, DefaultCsvDelimiter).FirstOrDefault();
                
                FileNameOrUrl = fileNameOrUrl;
                RepeatStr = repeatStr;
                CountsColumnIndex = countsColumnIndex;
                if (string.IsNullOrEmpty(repeatStr))
                {
                    _repeatCount = 1;
                }
                else if (repeatStr == "infinite")
                {
                    _repeatCount = int.MaxValue;
                }
                else
                {
                    _repeatCount = int.Parse(repeatStr);
                }

                ReadLinesFromFileOrDownload();

                // startLineIndex only positions the first pass; later passes start at 0.
                // Out-of-range values are clamped, for example 15 on a 10-line file becomes 9.
                if (startLineIndex.HasValue)
                {
                    _lineIndex = startLineIndex.Value;
                    if (_lineIndex < 0)
                    {
                        _lineIndex = 0;
                        Logs.WriteToLog(LogModule.callxml, fileNameOrUrl, LogLevel.Warning, "startLineIndex is less than zero. value is set to zero");
                    }
                    else if (_lineIndex >= _lines.Length)
                    {
                        _lineIndex = _lines.Length - 1;
                        Logs.WriteToLog(LogModule.callxml, fileNameOrUrl, LogLevel.Warning, "startLineIndex is greater than number of lines. value is set to {0}", _lineIndex);
                    }
                }
            }

            /// <summary>
            /// Trailing whitespace is trimmed and the text is split on both CR and LF with empty
            /// entries removed, so CRLF endings and blank lines produce no empty rows. With
            /// _skipHeaders the first remaining line is dropped.
            /// </summary>
            private void OnReadCsvString(string str)
            {
                str = str.TrimEnd();
                _lines = str.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
                if (_skipHeaders && _lines.Length > 0)
                {
                    var l = _lines.ToList();
                    l.RemoveAt(0);
                    _lines = l.ToArray();
                }
            }

            private void ReadLinesFromFileOrDownload()
            {
                // Taken before the read, so the reread interval in RequestCsv is measured from
                // when reading began.
                LatestBeginReadTimeUtc = _callxmlEngine.MainViewModel.DateTimeUtcNowNonInterrupted;
                var fileNameForLog = FileNameOrUrl;
                string[] simulatedLines;
                if (SimulatedCsvLinesForUnitTests.TryGetValue(fileNameForLog, out simulatedLines))
                {
                    _lines = simulatedLines.ToArray();
                }
                else if (fileNameForLog.StartsWith("http://") || fileNameForLog.StartsWith("https://"))
                {
                    WebClient wc = new WebClient();
                    OnReadCsvString(wc.DownloadString(fileNameForLog));
                }
                else
                {
                    // FileShare.ReadWrite lets the file be opened while another process still has
                    // it open for writing.
                    using (FileStream fs = File.Open(fileNameForLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var bytes = new byte[fs.Length];
                        fs.Read(bytes, 0, bytes.Length);
                        fs.Close();
                        OnReadCsvString(Encoding.ASCII.GetString(bytes));
                    }
                }

                // Fisher–Yates shuffle with a new Random on each read, so every pass of a repeated
                // file gets a fresh order.
                if (_randomize)
                {
                    var rnd = new Random();
                    for (int i = 0; i < _lines.Length; i++)
                    {
                        var tmp = _lines[i];
                        var index = rnd.Next(i, _lines.Length);
                        _lines[i] = _lines[index];
                        _lines[index] = tmp;
                    }
                }

                // Both arrays are rebuilt on each read to match the new line count.
                _linesRepeatIndexes = new int[_lines.Length];
                _linesRepeatCounts = new int[_lines.Length];
                for (int i = 0; i < _linesRepeatCounts.Length; i++)
                {
                    _linesRepeatCounts[i] = 1;
                }
                if (CountsColumnIndex != null)
                {
                    for (int i = 0; i < _linesRepeatCounts.Length; i++)
                    {
                        var strings = _lines[i].Split(new char[] { _csvDelimiter });
                        if (strings.Length > CountsColumnIndex.Value)
                        {
                            int count;
                            if (int.TryParse(strings[CountsColumnIndex.Value], out count))
                            {
                                _linesRepeatCounts[i] = count;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the next line, or null once all passes are spent; considerLinesRepeatIndexes
            /// selects whether per-line repeat counts hold the cursor in place. With two lines and
            /// repeatStr 2: L1, L2, then the pass ends, the source is read again, L1 and L2 follow,
            /// then null.
            /// </summary>
            private string ReadNextLineInternal(bool considerLinesRepeatIndexes)
            {
                if (_lines.Length == 0)
                {
                    return null;
                }
                // Reaching the end starts a new pass by rereading the source, so edits to the file
                // or URL between passes are picked up. After the last pass the cursor stays at the
                // end and each further call returns null.
                if (_lineIndex >= _lines.Length)
                {
                    _repeatIndex ++;
                    if (_repeatIndex >= _repeatCount)
                    {
                        return null;
                    }
                    _lineIndex = 0;
                    ReadLinesFromFileOrDownload();
                    for (int i = 0; i < _linesRepeatIndexes.Length; i++)
                    {
                        _linesRepeatIndexes[i] = 0;
                    }
                }
                var result = _lines[_lineIndex];
                // The cursor only moves once the line has been served as many times as its count.
                if (considerLinesRepeatIndexes)
                {
                    ++_linesRepeatIndexes[_lineIndex];
                    if (_linesRepeatIndexes[_lineIndex] >= _linesRepeatCounts[_lineIndex])
                    {
                        ++_lineIndex;
                    }
                }
                else
                {
                    ++_lineIndex;
                }
                return result;
            }

            /// <summary>
            /// Parses the next line as a destination, ignoring per-line repeat counts. Column 0 is
            /// the number and column 1 the host, followed by an optional port, auth user, password
            /// and transport. An empty or non-numeric port leaves the port unset, and empty
            /// optional fields keep the URI's own values. Returns null at the end of all passes and
            /// throws ApplicationException for a line with fewer than two fields.
            /// </summary>
            public SipCallUri? ReadNextSipUri()
            {
                var line = ReadNextLineInternal(false);
                if (line == null)
                {
                    return null;
                }
                string[] strings = line.Split(new char[] { _csvDelimiter });
                if (strings.Length >= 2)
                {
                    var destNum = strings[0];
                    var destDomain = strings[1];

                    string portList = strings.Length > 2 ? strings[2] : "";
                    int destPort = 0;
                    int? destPortNullable = null;
                    if (!string.IsNullOrEmpty(portList))
                    {
                        if (int.TryParse(portList, out destPort))
                        {
                            destPortNullable = destPort;
                        }
                    }

                    // LOGIN & PASWORD
                    var authUser = strings.Length > 3 ? strings[3] : "";
                    var authPassword = strings.Length > 4 ? strings[4] : "";

                    // TRANSPORT
                    var transport = strings.Length > 5 ? strings[5] : "";

                    var remote = new SipCallUri(destNum, destDomain, destPortNullable);
                    if (!string.IsNullOrEmpty(authUser)) remote.AuthUser = authUser;
                    if (!string.IsNullOrEmpty(authPassword)) remote.AuthPassword = authPassword;
                    if (!string.IsNullOrEmpty(transport)) remote.Transport = transport;

                    return remote;
                }
                throw new ApplicationException(
                    String.Format("Invalid line in CSV: {0}. Correct format is: {1}", line, csvHeadersFormat));
            }

            /// <summary>
            /// Honours per-line repeat counts and splits on every delimiter with no quote handling,
            /// so a quoted field containing the delimiter becomes several fields. Returns null
            /// after the last pass.
            /// </summary>
            public string[] ReadNextLine()
            {
                var line = ReadNextLineInternal(true);
                if (line == null)
                {
                    return null;
                }
                return line.Split(new char[] { _csvDelimiter });
            }

            /// <summary>
            /// Random access by index into the current, possibly shuffled and header-stripped,
            /// lines. It does not move the cursor and returns null when the index is out of range.
            /// </summary>
            public string[] GetLine(int lineRowIndex)
            {
                if (lineRowIndex < 0 ||
                    lineRowIndex >= _lines.Length)
                {
                    return null;
                }
                return _lines[lineRowIndex].Split(new char[] { _csvDelimiter });
            }

            /// <summary>
            /// Returns a random column 1 value among all lines whose column 0 equals column0, or an
            /// empty string when there is none. The lookup is built once, on first use, from the
            /// lines loaded at that time. Lines with fewer than two fields are skipped and
            /// duplicate keys collect all their values, for example a;1 and a;2 make Request("a")
            /// return 1 or 2.
            /// </summary>
            public string Request(string column0)
            {
                if (_linesCachedForRequests == null)
                {
                    _linesCachedForRequests = new Dictionary<string, List<string>>();
                    foreach (var line in _lines)
                    {
                        string[] strings = line.Split(new char[] { _csvDelimiter });
                        if (strings.Length >= 2)
                        {
                            var key = strings[0];
                            var value = strings[1];
                            List<string> values;
                            if (!_linesCachedForRequests.TryGetValue(key, out values))
                            {
                                values = new List<string>();
                                _linesCachedForRequests.Add(key, values);
                            }
                            values.Add(value);
                        }
                    }
                }
                List<string> strList;
                _linesCachedForRequests.TryGetValue(column0, out strList);
                if (strList == null)
                {
                    return "";
                }
                // Uses the random source shared by CallXmlSession.
                var randomIndex = CallXmlSession.Random.Next(strList.Count);
                return strList[randomIndex];
            }
        }

        /// <summary>
        /// Holds the result rows of one ODBC query, with every value converted to a string, and
        /// hands them out one at a time across the configured number of passes.
        /// </summary>
        private class DbReader
        {
            private List<string[]> _records;

            private int _nextReadRecordIndex;

            private readonly int _repeatCount;

            private int _repeatIndex;


            private readonly string _odbcConnectionString;

            private readonly string _sqlRequestString;
            private readonly string[] _parameterValues;

            private readonly bool _reloadOnRepeat;

            /// <summary>
            /// Runs the query immediately, so connection or SQL errors surface from the
            /// constructor. repeatStr follows the same rules as in CsvReader.
            /// </summary>
            public DbReader(string odbcConnectionString, string sqlRequestString, string[] parameterValues, string repeatStr, bool reloadOnRepeat)
            {
                _reloadOnRepeat = reloadOnRepeat;
                _odbcConnectionString = odbcConnectionString;
                _sqlRequestString = sqlRequestString;
                _parameterValues = parameterValues;

                if (string.IsNullOrEmpty(repeatStr))
                {
                    _repeatCount = 1;
                }
                else if (repeatStr == "infinite")
                {
                    _repeatCount = int.MaxValue;
                }
                else
                {
                    _repeatCount = int.Parse(repeatStr);
                }

                Read();
            }

            /// <summary>
            /// Opens a connection per query and loads all rows into memory before returning.
            /// Parameters are added in order with empty names, so they bind positionally to the
            /// placeholders in the SQL text.
            /// </summary>
            private void Read()
            {
                List<string[]> records = new List<string[]>();
                using (OdbcConnection c = new OdbcConnection(_odbcConnectionString))
                {
                    c.Open();
                    OdbcCommand cmd = new OdbcCommand(_sqlRequestString, c);
                    foreach (var value in _parameterValues)
                        cmd.Parameters.AddWithValue("", value);
                    using (OdbcDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var fields = new List<string>();
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                fields.Add(Convert.ToString(r[i]));
                            }
                            records.Add(fields.ToArray());
                        }
                        r.Close();
                    }
                    c.Close();
                }
                _records = records;
                _nextReadRecordIndex = 0;
            }

            /// <summary>
            /// Returns null at once for an empty result, without further queries even when
            /// reloading is enabled. At the end of a pass it either reruns the query or restarts
            /// over the rows already loaded; for example, three rows with repeatStr 2 yield six
            /// rows, then null.
            /// </summary>
            public string[] ReadNextLine()
            {
                if (_records == null || _records.Count == 0)
                {
                    return null;
                }
                if (_nextReadRecordIndex >= _records.Count)
                {
                    _repeatIndex++;
                    if (_repeatIndex >= _repeatCount)
                    {
                        return null;
                    }
                    _nextReadRecordIndex = 0;
                    if (_reloadOnRepeat)
                    {
                        Read();
                    }
                }
                var result = _records[_nextReadRecordIndex];
                _nextReadRecordIndex++;
                return result;
            }
        }

        /// <summary>
        /// A snapshot list; later additions to or removals from the cache do not change it.
        /// </summary>
        public List<CsvReader> GetCsvReaders()
        {
            return _csvReaders.Values.ToList();
        }

        /// <summary>
        /// One reader per file name or URL, shared by ReadNextSipUriFromCsv, ReadNextLineFromCsv
        /// and RequestCsv. Scripts using the same source through different methods therefore
        /// advance or replace the same reader.
        /// </summary>
        private readonly Dictionary<string, CsvReader> _csvReaders = new Dictionary<string, CsvReader>();

        /// <summary>
        /// Dropping the readers makes the next access reread each source from its first line and
        /// first pass.
        /// </summary>
        public void ResetCachedCsvReaders()
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> CallxmlEngine.ResetCachedCsvReaders()");
            _csvReaders.Clear();
        }

        /// <summary>
        /// The start index and repeatStr only matter when the reader is first created for this
        /// name; later calls just continue its cursor. At the end of the data, CsvEof subscribers
        /// run before CsvEofException is thrown.
        /// </summary>
        public SipCallUri ReadNextSipUriFromCsv(string currentRootNodeCallXmlLocationLocalPath, string fileNameOrUrl, int? startCsvLineIndex, string repeatStr)
        {
            CsvReader cr;
            if (!_csvReaders.TryGetValue(fileNameOrUrl, out cr))
            {
                cr = new CsvReader(this, currentRootNodeCallXmlLocationLocalPath, fileNameOrUrl, repeatStr, false, null, false, startCsvLineIndex);
                _csvReaders.Add(fileNameOrUrl, cr);
            }
            var remote = cr.ReadNextSipUri();
            if (remote == null)
            {
                RaiseCsvEof();
                throw new CsvEofException();
            }
            return remote.Value;
        }

        private readonly Dictionary<string, DbReader> _dbReaders = new Dictionary<string, DbReader>();

        /// <summary>
        /// A cached reader is replaced, and so restarted, when repeatStr or countsColumnIndex
        /// differ from what it was built with; differing randomize or skipHeaders values alone keep
        /// the old reader. With rowIndex, the line at that index is returned, the cursor is
        /// untouched and repeatIndex is null. Unlike the SIP variant, the end of data returns null
        /// without raising CsvEof.
        /// </summary>
        public string[] ReadNextLineFromCsv(string currentRootNodeCallXmlLocationLocalPath, string fileNameOrUrl, string repeatStr, bool randomize, int? countsColumnIndex, out int? repeatIndex, bool skipHeaders = false, int? rowIndex = null)
        {
            CsvReader cr;
            if (!_csvReaders.TryGetValue(fileNameOrUrl, out cr))
            {
                cr = new CsvReader(this, currentRootNodeCallXmlLocationLocalPath, fileNameOrUrl, repeatStr, randomize, countsColumnIndex, skipHeaders);
                _csvReaders.Add(fileNameOrUrl, cr);
            }
            else if (cr.RepeatStr != repeatStr || cr.CountsColumnIndex != countsColumnIndex)
            {
                cr = new CsvReader(this, currentRootNodeCallXmlLocationLocalPath, fileNameOrUrl, repeatStr, randomize, countsColumnIndex, skipHeaders);
                _csvReaders[fileNameOrUrl] = cr;
            }

            if (rowIndex != null)
            {
                repeatIndex = null;
                return cr.GetLine(rowIndex.Value);
            }

            var result = cr.ReadNextLine();
            repeatIndex = cr.RepeatIndex;
            return result;
        }

        /// <summary>
        /// Looks up column0 in a reader cached for this source. With rereadAfter set, a reader
        /// whose latest read began more than rereadAfter ago is dropped, and the loop builds a
        /// fresh one whose new read time ends the second iteration. For example, a read started at
        /// 10:00 with a 5-minute interval is replaced by a call at 10:06.
        /// </summary>
        public string RequestCsv(string currentRootNodeCallXmlLocationLocalPath, string fileNameOrUrl, TimeSpan? rereadAfter, string column0)
        {
            CsvReader cr;
            while (true)
            {
                if (!_csvReaders.TryGetValue(fileNameOrUrl, out cr))
                {
                    cr = new CsvReader(this, currentRootNodeCallXmlLocationLocalPath, fileNameOrUrl, null, false, null, false);
                    _csvReaders.Add(fileNameOrUrl, cr);
                }

                if (rereadAfter == null)
                {
                    break;
                }

                var nextBeginReadTimeUtcFromTotalSec = cr.LatestBeginReadTimeUtc + rereadAfter;
                var now = MainViewModel.DateTimeUtcNowNonInterrupted;
                if (nextBeginReadTimeUtcFromTotalSec < now)
                {
                    // Removal also resets the position of any other script step reading the same
                    // source through ReadNextLineFromCsv.
                    _csvReaders.Remove(fileNameOrUrl);
                    continue;
                }
                break;
            }
            return cr.Request(column0);
        }

        /// <summary>
        /// Raised from ReadNextSipUriFromCsv when the destination list is exhausted, or by any
        /// caller of RaiseCsvEof.
        /// </summary>
        public event Action CsvEof;

        public void RaiseCsvEof()
        {
            CsvEof?.Invoke();
        }

        /// <summary>
        /// Both outputs stay null when no file name is given or no reader exists for it yet. The
        /// read count is the position within the current pass.
        /// </summary>
        public void GetCsvCounts(string fileName, out int? csvLinesReadCount, out int? csvLinesTotalCount)
        {
            csvLinesReadCount = null;
            csvLinesTotalCount = null;
            CsvReader cr;
            if (fileName != null &&
                _csvReaders.TryGetValue(fileName, out cr))
            {
                csvLinesReadCount = cr.ReadLinesCount;
                csvLinesTotalCount = cr.TotalLinesCount;
            }
        }

        /// <summary>
        /// Returns the next row of the cached query, or null once its passes are used up; no
        /// end-of-data event is raised.
        /// </summary>
        public string[] ReadNextLineFromDb(string odbcConnectionString, string sqlRequestString, string[] parameterValues, string repeatStr, bool reloadOnRepeat)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, null, LogLevel.Debug, ">> ReadNextLineFromDb('{0}', '{1}')", odbcConnectionString, sqlRequestString);
            }
            // The reader is cached per connection string, SQL and parameter values. repeatStr and
            // reloadOnRepeat apply only when that key is first seen.
            var key = odbcConnectionString + "|" + sqlRequestString + "|" + string.Join("|", parameterValues);
            DbReader dbReader;
            if (!_dbReaders.TryGetValue(key, out dbReader))
            {
                dbReader = new DbReader(odbcConnectionString, sqlRequestString, parameterValues, repeatStr, reloadOnRepeat);
                _dbReaders.Add(key, dbReader);
            }
            return dbReader.ReadNextLine();
        }

        /// <summary>
        /// After clearing, the next call for each key runs its query again from the first pass.
        /// </summary>
        public void ResetCachedDbReaders()
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, ">> CallxmlEngine.ResetCachedDbReaders()");
            _dbReaders.Clear();
        }

        /// <summary>
        /// A name and a stopwatch kept per file name without suffix. This class only stores them;
        /// callers fill in and update both values.
        /// </summary>
        [ComVisible(false)]
        public class WrittenFileState
        {
            public string CurrentWrittenFileName { get; set; }
    
            public Stopwatch Timer { get; set; }
        }

        private readonly Dictionary<string, WrittenFileState> _writtenFilesStates = new Dictionary<string, WrittenFileState>();

        /// <summary>
        /// Returns the same instance for the same name each time, creating an empty one on first
        /// request.
        /// </summary>
        public WrittenFileState GetOrCreateWrittenFileState(string fileNameWithoutSuffix)
        {
            WrittenFileState state;
            if (_writtenFilesStates.TryGetValue(fileNameWithoutSuffix, out state))
            {
                return state;
            }

            state = new WrittenFileState();
            _writtenFilesStates.Add(fileNameWithoutSuffix, state);
            return state;
        }
    }
}
