/*
 * Sends a GET or POST request from a CallXML script without blocking the call flow and stores the
 * outcome in session variables. BeginExecute configures a WebClient, starts the asynchronous
 * download or upload, and may schedule a maxtime timer. The completion handler and the timer both
 * end in EndIfNotEnded, where an instance flag lets only the first of them set variables and fire
 * the callback. Completions pass through ProcessResponse, which logs failures, measures elapsed
 * time and enqueues the final step on StaticObjects.Processor. A static counter tracks requests in
 * flight and raises log severity as it grows.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
    /// <summary>
    /// Executes asynchronous HTTP request and AsyncCallback will be called when the request is completed or cancelled (if maxtime is set).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    [CallXmlActionAttribute("sendhttprequest")]
    public class SendHttpRequest : CallXmlAction
    {
        const string attr_contentvar = "contentvar";
        const string attr_delayvar = "delayvar";
        const string attr_statusvar = "statusvar";
        const string attr_user = "user";
        const string attr_password = "password";
        const string attr_maxtime = "maxtime";
        const string attr_headers = "headers";
        const string attr_tlsversion = "tlsversion";
        const string attr_method = "method";
        /// <summary>
        /// The counter is incremented when a request starts and decremented in its completion
        /// handler, always through Interlocked. Being static, it counts in-flight requests of every
        /// instance.
        /// </summary>
        static int _currentRequestsCount = 0;

        /// <summary>
        /// Whichever of the response or the timeout reaches EndIfNotEnded first sets this flag; the
        /// later one then does nothing.
        /// </summary>
        bool _ended = false;
        
        public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);

            WebClient client = new WebClient();
            Uri uri = new Uri(session.GetAttribute(e, "value"));

            // The stopwatch starts before the request is configured, so the reported delay covers
            // setup as well as the network round trip.
            var sw = Stopwatch.StartNew();

            var username = session.GetOptionalAttribute(e, attr_user);
            var password = session.GetOptionalAttribute(e, attr_password);
            // Credentials are attached only when both user and password are non-empty; a user
            // alone sends none.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                client.Credentials = new NetworkCredential(username, password);
            }

            var headers = session.GetOptionalAttribute(e, attr_headers);
            if (!string.IsNullOrEmpty(headers))
            {
                foreach (var item in CallXmlParameterConvertor.ToHeaders(headers))
                {
                    client.Headers.Add(item.Item1, item.Item2);
                }
            }

            try
            {
                var tlsversion = session.GetOptionalAttribute(e, attr_tlsversion);

                // SecurityProtocol is process-wide. The chosen version is OR-ed in, so it is added
                // to the protocols already enabled and stays enabled for later connections of the
                // whole process. Any other value, or none, leaves the setting unchanged.
                switch (tlsversion)
                {
                    case "1.2":
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        break;
                    case "1.1":
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
                        break;
                    case "1.0":
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls;
                        break;
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "configuring TLS version", true);
            }


            var method = session.GetOptionalAttribute(e, attr_method);
            // Method matching is case-insensitive. Anything other than POST, including a missing
            // attribute, sends a GET.
            if(string.Compare(method, "POST", StringComparison.OrdinalIgnoreCase) == 0)
            {
                var nodes = e.Nodes().ToList();

                string post_body;
                // A lone CDATA child is used verbatim. Otherwise all child nodes are joined as XML
                // text and the CDATA markers removed, so <![CDATA[a]]>b becomes ab.
                if(nodes.Count==1 && nodes[0] is XCData)
                {
                    post_body = ((XCData)nodes[0]).Value;
                }
                else
                {
                    post_body = string.Concat(nodes);
                    if (post_body.Contains("<![CDATA["))
                    {
                        post_body = post_body.Replace("<![CDATA[", "")
                            .Replace("]]>", "");
                    }
                }

                // The body then goes through the same processing as attribute values before it is
                // sent.
                post_body = session.ProcessAttributeValue(post_body);


                Interlocked.Increment(ref _currentRequestsCount);

                // Severity rises with load: up to 50 requests in flight logs Info, 51 to 1000 logs
                // Warning, and above 1000 logs Error. The GET branch below goes no higher than
                // Warning.
                Logs.WriteToLog(
                    LogModule.callxml,
                    session,
                    _currentRequestsCount> 50? (_currentRequestsCount <= 1000)? LogLevel.Warning: LogLevel.Error: LogLevel.Info,
                    "sending HTTP POST request to {0}. requests count = {1}. POST body: {2}", 
                    uri, 
                    _currentRequestsCount,
                    post_body);


                client.Encoding = Encoding.UTF8;



                client.UploadStringCompleted += (sender, args) =>
                {
                    Interlocked.Decrement(ref _currentRequestsCount);

                    bool nok = args.Error != null;

                    // args.Result is not read when Error is set, because reading it would throw;
                    // the content becomes empty instead.
                    string resultStr = nok ? "" : args.Result;
                    
                    if(Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(
                            LogModule.callxml,
                            session,
                            LogLevel.Debug,
                            "received response from {0}: {1}",
                            uri,
                            resultStr);
                    }

                    ProcessResponse(uri, e, op, session, sw, args.Error, resultStr);                   
                };

                client.UploadStringAsync(uri, post_body);//async method is used
            }
            else
            {
                Interlocked.Increment(ref _currentRequestsCount);

                Logs.WriteToLog(
                    LogModule.callxml,
                    session,
                     _currentRequestsCount>50? LogLevel.Warning: LogLevel.Info,
                    "sending GET HTTP request to {0}. requests count = {1}", uri, _currentRequestsCount);

                client.DownloadStringCompleted += (sender, args) =>
                {
                    Interlocked.Decrement(ref _currentRequestsCount);

                    bool nok = args.Error != null;

                    string resultStr = nok? "": args.Result;

                    if (Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(
                            LogModule.callxml,
                            session,
                            LogLevel.Debug,
                            "received response from {0}: {1}",
                            uri,
                            resultStr);
                    }

                    ProcessResponse(uri, e, op, session, sw, args.Error, resultStr);
                };
                client.DownloadStringAsync(uri);//async method is used
            }

            TimeSpan? maxtime = session.GetOptionalTimeSpanAttribute(e, attr_maxtime);
            if(maxtime.HasValue)
            {
                // The timer is not cancelled when the response arrives. It fires anyway, and the
                // _ended flag turns it into a no-op.
                session.SipCall.SSK.DelayedEvents.Add(maxtime.Value, () =>
                {
                    if (Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(
                            LogModule.callxml,
                            session,
                            LogLevel.Debug,
                            "HTTP request timeout: {0}", maxtime);
                    }

                    // A null delay marks the timeout path in EndIfNotEnded.
                    EndIfNotEnded(e, op, session, null, null, "");
                });
            }

            return op;
        }

        void ProcessResponse(Uri uri, XElement e, Operation op, CallXmlSession session, Stopwatch sw, Exception error, string result)
        {
            if (error != null)
            {
                Logs.WriteToLog(
                    LogModule.callxml,
                    session,
                    LogLevel.Error,
                    "HTTP request to {0} failed: {1}",
                    uri,
                    error);
            }

            // Elapsed time is read here, before enqueueing, so time spent waiting in the queue is
            // not counted in delayvar.
            var delay = sw.Elapsed;

            // The final step is handed to StaticObjects.Processor rather than run inside the
            // WebClient completion handler.
            StaticObjects.Processor.Enqueue(() =>
            {
                EndIfNotEnded(e, op, session, delay, error, result);
            }, false);
        }
        
        void EndIfNotEnded(XElement e, Operation op, CallXmlSession session, TimeSpan? delayIfNotTimedOut, Exception error, string result)
        {
            if (_ended)
            {
                return;
            }
            _ended = true;

            {
                string statusvar = session.GetOptionalAttribute(e, attr_statusvar);

                // On the timeout path only statusvar is set, to timeout; contentvar and delayvar
                // keep their previous values.
                if (!delayIfNotTimedOut.HasValue)
                {
                    if (!string.IsNullOrEmpty(statusvar))
                    {
                        session.SetVariable(statusvar, "timeout");
                    }
                }
                else
                {
                    {
                        string contentvar = session.GetOptionalAttribute(e, attr_contentvar);
                        if (!string.IsNullOrEmpty(contentvar))
                        {
                            // On error the result is empty, so contentvar is cleared.
                            session.SetVariable(contentvar, result);
                        }
                    }

                    {
                        string delayvar = session.GetOptionalAttribute(e, attr_delayvar);
                        if (!string.IsNullOrEmpty(delayvar))
                        {
                            if (delayIfNotTimedOut != null)
                            {
                                // The delay is written in milliseconds, so 1.25 s becomes 1250.
                                session.SetVariable(delayvar,
                                    delayIfNotTimedOut.Value.TotalMilliseconds.ToString());
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(statusvar))
                    {
                        // Any successful response is reported as 200. An HTTP error such as 404
                        // stores 404, while failures with no HTTP response, such as a refused
                        // connection, leave statusvar unchanged.
                        if (error == null)
                        {
                            session.SetVariable(statusvar, "200");
                        }
                        else
                        {
                            var we = error as WebException;
                            if (we != null)
                            {
                                var hwr = we.Response as HttpWebResponse;
                                if (hwr != null)
                                {
                                    session.SetVariable(statusvar, ((int)hwr.StatusCode).ToString());
                                }
                            }
                        }


                    }
                }
            }
            // Only the first call gets this far, so the callback fires once for this instance.
            op.DoCallback();
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
