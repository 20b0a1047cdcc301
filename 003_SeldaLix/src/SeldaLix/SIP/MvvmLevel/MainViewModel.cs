/*
 * Turns CallXML scripts into running sessions from several sources: a burst command, web API
 * requests that pass the script inline or as a URL to download, and periodic schedulers for dialer
 * campaigns, SMS campaigns, jobs and API-initiated timers. Every path ends in CreateSingleCall,
 * which merges the caller's variables with the shared optional variables and the stepwise-testing
 * variable and hands the script to the CallXML engine. The schedulers share one pattern: under a
 * lock on their collection they read the UTC time once, then keep attempting a session and moving
 * the next scheduled time forward by the interval until it passes that time. Missed ticks are
 * therefore caught up in one pass. Jobs and API-initiated timers also count running sessions,
 * raising the count on creation and lowering it from the session's Disposed event.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.Softswitch;
using SeldaLix.SMPP;

namespace SeldaLix.SIP.MvvmLevel
{
    public partial class MainViewModel : BaseNotify, IScriptProviderForIncomingCalls
    {
        /// <summary>
        /// Each read of this property builds a new DelegateCommand. Running it checks web API write
        /// access and then hands the whole burst to StaticObjects.Processor as one queued action,
        /// so the sessions are not created inline in the command's own call.
        /// </summary>
        public ICommand CreateBurstOfCalls
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();

                    StaticObjects.SendDemoEvent("trace", "creating burst of calls on button click");

                    // The count is read once, when the command runs, and captured by the queued
                    // action, so changing the stress parameters afterwards does not resize a burst
                    // that is already queued.
                    int countPerBurst = OutgoingCallsStressParameters.NumberOfCallsPerTick;

                    StaticObjects.Processor.Enqueue(() =>
                        {
                            try
                            {
                                // Each call gets its index as the callNumberInBurst variable, so a
                                // count of 3 yields sessions with "0", "1" and "2". These sessions
                                // pass enqueueToSskThread as false, unlike the web API and
                                // scheduler paths.
                                for (int i = 0; i < countPerBurst; i++)
                                {
                                    CreateSingleCall(
                                        OutgoingCallXmlRootNode,
                                        OutgoingCallXmlLocationLocalPath,
                                        false,
                                        new Dictionary<string, string> {{"callNumberInBurst", i.ToString()} }
                                        );
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception ends the loop, so the rest of the burst is not
                                // created, while sessions created before it keep running.
                                this.OnException(ex);
                            }
                        },
                        false
                        );

                });
            }
        }



        /// <summary>
        /// Returns null when the view model is disposing, otherwise the session from the engine.
        /// The variables dictionary is filled in place, so a caller's own dictionary ends up
        /// holding the merged entries. Caller-supplied keys win over the optional variables because
        /// only missing keys are copied in. The stepwise-testing variable is added with Add, so it
        /// throws ArgumentException if the caller already supplied that name.
        /// </summary>
        public CallXmlSession CreateSingleCall(
                XElement callXmlRootNode,
                string callXmlLocationLocalPath,
                bool enqueueToSskThread,
                Dictionary<string, string> variables = null,
                string tenantId = null,
                DialerCampaignViewModel dialerCampaign = null,
                SmsCampaign smsCampaign = null
                )
        {
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Debug, ">> CreateSingleCall(enqueueToSskThread={0})",
                enqueueToSskThread);
            // The null script check comes before the write-access check, so a null root always
            // fails with ArgumentNullException.
            if (callXmlRootNode == null) {
                throw new ArgumentNullException("callXmlRootNode");
            }


            WebThreadContext.AssertWriteAccessForWebAPI();
            // While disposing, no session is created and callers receive null instead of a
            // session.
            if (this._disposing)
            {
                return null;
            }

            // A null variables argument becomes an empty dictionary, so the merge steps below can
            // always add to it.
            if (variables == null)
                variables = new Dictionary<string, string>();

            if (this._optionalVariablesForCallXmlSessions != null)
                foreach (var kp in this._optionalVariablesForCallXmlSessions)
                    if (!variables.ContainsKey(kp.Key))
                        variables.Add(kp.Key, kp.Value);

            // The stepwise variable is added only when both its name and the stress parameters'
            // value are non-empty. A null OutgoingCallsStressParameters is treated as an empty
            // value and skips the add.
            if (!string.IsNullOrEmpty(this.StepwiseTesting.StepCallXmlVariableName))
            {
                if (!string.IsNullOrEmpty(OutgoingCallsStressParameters?.StepCallXmlVariableValue))
                    variables.Add(this.StepwiseTesting.StepCallXmlVariableName, OutgoingCallsStressParameters.StepCallXmlVariableValue);
            }


            // The demo trace event is sent once, on the first session created while this flag is
            // false; later sessions skip it.
            if (!this._reportedCreatingCall)
            {
                this._reportedCreatingCall = true;
                StaticObjects.SendDemoEvent("trace", "creating callxml session");
            }

            // The first and last engine arguments are passed as null here, whatever the caller
            // supplied.
            CallXmlSession session = this._callxmlEngine.CreateSession(null, callXmlRootNode, callXmlLocationLocalPath, enqueueToSskThread, variables, tenantId, dialerCampaign, smsCampaign, null);
            return session;
        }



        /// <summary>
        /// Handles a POST whose body is the CallXML script and whose query string carries options
        /// and variables. It starts one session, then polls it until a SIP call id is known, or
        /// until the session ends when waitforexit=true. The reply is a hand-built JSON string with
        /// status, sipCallId and the session's web API results.
        /// </summary>
        public string CreateCall_Post(string callxmlScript)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();

            // a new call is created for every POST

            NameValueCollection queryVars = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query);
            var variables = new Dictionary<string, string>();
            bool waitForExit = false;
            // Default wait limit in seconds when the query has no scriptExecutionTimeoutS.
            int scriptExecutionTimeout = 50;
            // ParseQueryString folds repeated keys into one entry, so each key is normally seen
            // once. Its value is then the comma-joined list of all values given for that key.
            for (int i = 0; i < queryVars.Count; i++)
            {
                string paramName = queryVars.GetKey(i);
                if (paramName == "waitforexit")
                {
                    // Only the exact lowercase text "true" turns waiting on; any other value
                    // leaves it false.
                    waitForExit = queryVars[paramName] == "true";
                    continue;
                }
                if (paramName == "scriptExecutionTimeoutS")
                {
                    // int.Parse throws on a non-numeric value, so a bad timeout fails the request
                    // before any session is created.
                    scriptExecutionTimeout = int.Parse(queryVars[paramName]);
                    continue;
                }
                if (!variables.ContainsKey(paramName))
                {
                    variables.Add(paramName, queryVars[paramName]);
                }
            }

            // SetLineInfo keeps each element's line and column from the script text.
            XDocument xdoc = XDocument.Parse(callxmlScript, LoadOptions.SetLineInfo);
            string folder = StaticObjects.BaseDirectory;
            // The query variables, minus the two option keys, are passed as session variables.
            var session = this.CreateSingleCall(xdoc.Root, folder, true, variables);

            // Polls every 100 ms. The timeout is checked after each sleep, so with the default 50
            // s the error reply comes after slightly more than 50 s. The loop also ends as soon as
            // the session is disposed, even without a SIP call id.
            var sw = Stopwatch.StartNew();
            string sipCallIdForResponse;
            do
            {
                System.Threading.Thread.Sleep(100);
                if (sw.Elapsed.TotalSeconds > scriptExecutionTimeout)
                {
                    return "{\"status\": \"error\", \"description\": \"timeout expired (" + scriptExecutionTimeout + " seconds). callxml script is not completed. please check the script or increase timeout by adjusting 'scriptExecutionTimeoutS' HTTP URI parameter\"}";
                }


                // Reset on every poll so a stale id is never reported. When both sources are set,
                // the string property is read second and wins over the SIP call object's id.
                sipCallIdForResponse = null;
                if (session.SipCallNullable_ToReturnInCreateCallApi != null)
                {
                    sipCallIdForResponse = session.SipCallNullable_ToReturnInCreateCallApi.SipCallId;
                }
                if (session.SipCallId_ToReturnInCreateCallApi != null)
                {
                    sipCallIdForResponse = session.SipCallId_ToReturnInCreateCallApi;
                }

            } while (!session.IsDisposed && (waitForExit || string.IsNullOrEmpty(sipCallIdForResponse)));

            // Collects the optional JSON members, each starting with a comma, so they can follow
            // sipCallId in the final format string.
            var sb = new StringBuilder();

            // summary
            string status = "OK";
            if (session.LatestException != null)
            {
                status = "error";
                // The exception text is URL-encoded rather than JSON-escaped, so quotes and line
                // breaks in it cannot break the surrounding JSON string.
                sb.AppendFormat(", \"errorDescription\": \"{0}\"", HttpUtility.UrlEncode(session.LatestException.ToString()));
            }

            // webapi results
            sb.Append(", \"webApiResults\": [");
            // ToArray takes a snapshot of the results. Two pairs a=1 and b=2 give ["a", "1"],
            // ["b", "2"], with the separator written between items and never after the last.
            var kvpairs = session.WebapiResults.ToArray();
            for (int i = 0; i < kvpairs.Length; i++)
            {
                var variable = kvpairs[i];
                sb.AppendFormat("[\"{0}\", \"{1}\"]", HttpUtility.UrlEncode(variable.Key), HttpUtility.UrlEncode(variable.Value));
                if (i != kvpairs.Length - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append(" ]");

            // Doubled braces are literal braces in string.Format. sipCallId can be empty when the
            // session ended before any id was set.
            return string.Format("{{\"status\": \"{0}\", \"sipCallId\": \"{1}\" {2}}}", status, sipCallIdForResponse, sb);
        }


        /// <summary>
        /// Starts the script as a session with no variables and returns at once. The reply is "OK"
        /// whatever happens to the session, including a null return while disposing.
        /// </summary>
        public string StartScript(string callxmlScript)
        {
            XDocument xdoc = XDocument.Parse(callxmlScript);
            string folder = StaticObjects.BaseDirectory;
            var session = this.CreateSingleCall(xdoc.Root, folder, true);

            // The format call has no arguments and only turns the doubled braces into single ones.
            return string.Format("{{ \"status\": \"OK\" }}");
        }


        /// <summary>
        /// Fetches a CallXML script over HTTP and starts it as a session once the download
        /// completes. The url, user and password entries are taken out of the passed dictionary, so
        /// only the remaining entries become script variables. The caller's dictionary is changed
        /// by this.
        /// </summary>
        public string CreateCall(Dictionary<string, string> parameters)
        {
            string httpurl;
            parameters.TryGetValue("url", out httpurl);
            parameters.Remove("url");

            string username;
            parameters.TryGetValue("user", out username);
            parameters.Remove("user");


            string password;
            parameters.TryGetValue("password", out password);
            parameters.Remove("password");


            WebClient myWebClient = new WebClient();

            // Credentials are attached only when both user and password are non-empty; otherwise
            // the request goes out without them.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                myWebClient.Credentials = new NetworkCredential(username, password);
            }



            // Runs when the download finishes, after this method has already returned "OK".
            // Download errors, parse errors and session-creation failures therefore appear only in
            // the log, never in the HTTP reply.
            myWebClient.DownloadStringCompleted += (sender, args) =>
            {
                try
                {
                if (args.Error != null)
                {
                    Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Error, "HTTP request to get script from {0} failed: {1}", httpurl, args.Error);
                    return;
                }


                XElement callxmlRoot;
                try
                {
                    callxmlRoot = XDocument.Parse(args.Result).Root;
                }
                catch (Exception ex)
                {
                    // The downloaded text is logged in full, so the rejected script can be seen.
                    Logs.WriteToLog(LogModule.callxml, null, LogLevel.Error, $"failed to parse CallXML script downloaded from {httpurl}: {ex.Message}. downloaded script:\r\n{args.Result}", true);
                    return;
                }

                // The same parameters dictionary is reused, and CreateSingleCall adds the merged
                // variables into it.
                CreateSingleCall(callxmlRoot, StaticObjects.BaseDirectory, true, parameters);
                }
                catch (Exception ex)
                {
                    Logs.OnException(ex, null, "processing HTTP GET response", true);
                }
            };
            // new Uri throws at once for a null or malformed url, and that exception reaches the
            // caller instead of the handler.
            myWebClient.DownloadStringAsync(new Uri(httpurl));

            // "OK" only means the download was started.
            return "OK";
        }


        /// <summary>
        /// Scheduler pass for dialer campaigns. When the SIP module reports too few resources, the
        /// whole pass is skipped, so no campaign's schedule advances and no current-call count is
        /// refreshed. Exceptions from a single call are reported and the loop continues. Exceptions
        /// elsewhere end the pass through the outer catch.
        /// </summary>
        void MakeCallsForDialerCampaigns()
        {
            try
            {
                if (this.DialerCampaigns == null)
                    return;

                if (!this._callxmlEngine.SSK.SipModule.SufficientResourcesToMakeNewCallForDialerCampaign())
                    return;

                // The campaign list is locked for the whole pass, so campaign changes made under
                // the same lock wait until scheduling finishes.
                lock (this.DialerCampaigns.DialerCampaignsForAllTenants)
                {
                    DateTime nowUtc = DateTimeUtcNowNonInterrupted;
                    foreach (var repeatingCampaign in this.DialerCampaigns.DialerCampaignsForAllTenants)
                    {
                        bool makeCallAttemptedForThisCampaign = false;
                        if (repeatingCampaign.Enabled && repeatingCampaign.CallxmlScript != null)
                        {
                            // Catch-up loop. With next=10:00:00.000, an interval of 200 ms and
                            // now=10:00:00.500, it runs for 000, 200 and 400 and stops with
                            // next=10:00:00.600, making three attempts in one pass.
                            for (; !repeatingCampaign.NextScheduledTimeForCallUtc.HasValue || nowUtc >= repeatingCampaign.NextScheduledTimeForCallUtc.Value; )
                            {
                                // make call
                                bool limitsAreNotExceeded = repeatingCampaign.LimitsAreNotExceeded(CallxmlEngine.SSK, CallxmlEngine.SSK.SipCalls.Values);
                                // Set even when limits block the call, so the recount below is
                                // skipped for any campaign that was due this pass.
                                makeCallAttemptedForThisCampaign = true;

                                if (limitsAreNotExceeded)
                                {
                                    // Once the total is reached, ticks still advance the schedule
                                    // but create nothing, and the stop check after the loop ends
                                    // the campaign.
                                    if (repeatingCampaign.MaxCallsToAttempt != null &&
                                        repeatingCampaign.CallsCreated >= repeatingCampaign.MaxCallsToAttempt.Value)
                                    {
                                        // do not make call anymore, on next iterations the campaign will be stopped
                                    }
                                    else
                                    {
                                        try
                                        {
                                            MakeCallForDialerCampaign(repeatingCampaign);
                                        }
                                        catch (Exception ex)
                                        {
                                            this.OnException(ex);
                                        }
                                    }
                                }

                                // next scheduled times

                                double intervalMs = repeatingCampaign.IntervalMs;
                                // A campaign with no scheduled time starts from now, so it
                                // attempts a call at once and is next due one interval later.
                                // Later steps add to the previous scheduled time rather than to
                                // now, which keeps the calls on a fixed grid.
                                repeatingCampaign.NextScheduledTimeForCallUtc = (repeatingCampaign.NextScheduledTimeForCallUtc ?? nowUtc).AddMilliseconds(intervalMs);
                            }

                            // 2. maybe stop
                            if (repeatingCampaign.CallsCreated >= (repeatingCampaign.MaxCallsToAttempt ?? 0) &&
                                repeatingCampaign.MaxCallsToAttempt != null)
                            {
                                // Stops only when MaxCallsToAttempt is set; the ?? 0 merely makes
                                // the comparison compile, and the null check stops an unlimited
                                // campaign from ending.
                                repeatingCampaign.Stop();
                            }

                        }

                        // recalculate currentcallscount
                        if (!makeCallAttemptedForThisCampaign &&
                            repeatingCampaign.RecentCurrentCallsInfoNeedsUpdate(nowUtc))
                        {
                            // The current-call count is refreshed only for campaigns that made no
                            // attempt this pass and whose cached figure is due for an update at
                            // nowUtc.
                            repeatingCampaign.GetCurrentCallsCount(CallxmlEngine.SSK, CallxmlEngine.SSK.SipCalls.Values);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this.OnException(ex);
            }
        }






        /// <summary>
        /// The sequence number passed to the script is the value before the increment:
        /// ApiSequenceNumber 5 gives apiSequenceNumber="5" and leaves the field at 6. The campaign
        /// variables are copied, so per-call entries never change the campaign's own dictionary.
        /// Add throws if the campaign already defines apiSequenceNumber.
        /// </summary>
        public void MakeCallForDialerCampaign(DialerCampaignViewModel campaign)
        {
            var apiSequenceNumber = campaign.ApiSequenceNumber;
            campaign.ApiSequenceNumber++;

            var variables = campaign.CallxmlVariables != null ? new Dictionary<string, string>(campaign.CallxmlVariables) : new Dictionary<string, string>();
            variables.Add("apiSequenceNumber", apiSequenceNumber.ToString());

            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.callxml, campaign, LogLevel.Debug, "@MakeCallForDialerCampaign() making call.. CallsCreated={0}", campaign.CallsCreated);
            // CallsCreated rises when a <call> creates its call; a script without one counts each run, so it stops at the total.
            if (!campaign.CallxmlScript.DescendantsAndSelf("call").Any())
                campaign.CallsCreated++;
            // The campaign is passed along so the session can be tied to it, and the tenant id
            // scopes the session.
            this.CreateSingleCall(campaign.CallxmlScript, StaticObjects.BaseDirectory, true, variables, campaign.TenantId, campaign);
        }







        /// <summary>
        /// Scheduler pass for SMS campaigns, using the same catch-up pattern as dialer campaigns.
        /// Here the list is guarded by a reader lock, and there is no current-count refresh step.
        /// </summary>
        void CreateCallxmlSessionsForSmsCampaigns()
        {
            try
            {
                if (this.SmsCampaigns == null)
                    return;

                // If the reader lock is not granted within 1000 ms, AcquireReaderLock throws. The
                // outer catch reports it and the pass is skipped; the finally is not reached, so
                // nothing is released.
                this.SmsCampaigns.SmsCampaignsLock.AcquireReaderLock(1000);
                try
                {
                    DateTime nowUtc = DateTimeUtcNowNonInterrupted;
                    foreach (var campaign in this.SmsCampaigns.SmsCampaignsList)
                    {
                        if (campaign.Enabled && campaign.CallxmlScript != null)
                        {
                            for (; !campaign.NextScheduledTimeForSmsUtc.HasValue || nowUtc >= campaign.NextScheduledTimeForSmsUtc.Value; )
                            {
                                // make call
                                bool limitsAreNotExceeded = campaign.LimitsAreNotExceededAndAvailable(CallxmlEngine.SSK);

                                if (limitsAreNotExceeded)
                                {
                                    if (campaign.MaxTotalSmsCountToAttempt != null &&
                                        campaign.TotalAttemptedSmsCount >= campaign.MaxTotalSmsCountToAttempt.Value)
                                    {
                                        // do not make call anymore, on next iterations the campaign will be stopped
                                    }
                                    else
                                    {
                                        try
                                        {
                                            CreateCallxmlSessionForSmsCampaign(campaign);
                                        }
                                        catch (Exception ex)
                                        {
                                            this.OnException(ex);
                                        }
                                    }
                                }

                                // next scheduled times

                                double intervalMs = campaign.IntervalMs;
                                // AddTicks keeps fractional milliseconds that AddMilliseconds
                                // would round: an interval of 0.5 ms adds 5000 ticks.
                                campaign.NextScheduledTimeForSmsUtc = (campaign.NextScheduledTimeForSmsUtc ?? nowUtc).AddTicks((long)(intervalMs * TimeSpan.TicksPerMillisecond));
                            }

                            // 2. maybe stop
                            if (campaign.TotalAttemptedSmsCount >= (campaign.MaxTotalSmsCountToAttempt ?? 0) &&
                                campaign.MaxTotalSmsCountToAttempt != null)
                            {
                                // As with dialer campaigns, a campaign stops only when a total
                                // limit is set and has been reached.
                                campaign.Stop();
                            }
                        }
                    }
                }
                finally
                {
                    this.SmsCampaigns.SmsCampaignsLock.ReleaseReaderLock();
                }
            }
            catch (Exception ex)
            {
                this.OnException(ex);
            }
        }
        /// <summary>
        /// All attempt counters rise before the session is created, so an attempt that throws in
        /// CreateSingleCall still counts toward the daily, monthly and total limits.
        /// </summary>
        public void CreateCallxmlSessionForSmsCampaign(SmsCampaign campaign)
        {
            var apiSequenceNumber = campaign.ApiSequenceNumber;
            campaign.ApiSequenceNumber++;
            campaign.TotalAttemptedSmsCount++;
            campaign.ThisDayAttemptedSmsCount++;
            campaign.ThisMonthAttemptedSmsCount++;

            var variables = campaign.CallxmlVariables != null ? new Dictionary<string, string>(campaign.CallxmlVariables) : new Dictionary<string, string>();
            variables.Add("apiSequenceNumber", apiSequenceNumber.ToString());

            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.callxml, campaign, LogLevel.Debug, "@CreateCallxmlSessionForSmsCampaign() sending SMS.. SmsCreated={0}", campaign.TotalAttemptedSmsCount);
            // The SMS campaign goes in the smsCampaign slot, and null is passed for the dialer
            // campaign.
            this.CreateSingleCall(campaign.CallxmlScript, StaticObjects.BaseDirectory, true, variables, campaign.TenantId, null, campaign);
        }



        /// <summary>
        /// Replaces the contents of the number list named by the query id with the request body. A
        /// list with that id is created when none exists. Any failure is logged and returned as
        /// "error: " plus the message instead of being thrown.
        /// </summary>
        public string UploadNumberList()
        {
            try
            {
                string numberlistId = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query)["id"];

                // The body stream is taken from the request and replaced with an empty
                // MemoryStream, so later readers of the request see no data and the original
                // stream goes to the number list.
                var strm = WebThreadContext.CurrentRequest.Body;
                WebThreadContext.CurrentRequest.Body = new System.IO.MemoryStream();

                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.web, numberlistId, LogLevel.Debug, ">> UploadNumberList(new numbers data size={0})", strm.Length);

                var numberList = this.NumberListsManager.Lists.FirstOrDefault(x => x.Id == numberlistId);
                if (numberList == null)
                {
                        // The new list is given the current tenant id, or the empty string for the
                        // admin.
                        numberList = new NumberList(this.NumberListsManager, WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin, numberlistId);
                }

                numberList.ReplaceFile2(strm);

                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.web, numberlistId, LogLevel.Debug, "<< UploadNumberList()");

                return "OK";
            }
            catch (Exception ex)
            {
                Logs.OnException(ex);
                return "error: " + ex.Message;
            }
        }



        /// <summary>
        /// Scheduler pass for jobs: paused jobs and jobs without a script are skipped. Each due
        /// tick creates a session only while both the concurrent and the total execution limits
        /// allow it, and a null limit means no limit.
        /// </summary>
        void MakeCallsForJobs()
        {
            try
            {
                if (this.Jobs == null)
                    return;

                // The jobs collection is locked for the whole pass. The lambda filter is evaluated
                // lazily inside the lock.
                lock (this.Jobs.Jobs)
                {
                    DateTime nowUtc = DateTimeUtcNowNonInterrupted;
                    foreach (var  job in this.Jobs.Jobs.Values.Where(x=>!x.Paused && x.CallxmlScript != null))
                    {
                        for (; !job.NextScheduledTimeForCallUtc.HasValue || nowUtc >= job.NextScheduledTimeForCallUtc.Value; )
                        {
                            // make session
                            if (job.MaxConcurrentExecutionsCount == null || job.CurrentlyExecutingSessionsCount < job.MaxConcurrentExecutionsCount)
                            {
                                // SessionsCreated is compared before MakeCallForJob raises it, so
                                // a limit of 3 allows sessions with sequence numbers 0, 1 and 2.
                                if (job.MaxTotalExecutionsCount == null || job.SessionsCreated  < job.MaxTotalExecutionsCount.Value)
                                {
                                    try
                                    {
                                        MakeCallForJob(job);
                                    }
                                    catch (Exception ex)
                                    {
                                        this.OnException(ex);
                                    }
                                }
                            }

                            // next scheduled times

                            double intervalMs = job.IntervalMs;
                            // As with campaigns, a job with no scheduled time starts now and then
                            // moves forward in whole intervals from its previous time.
                            job.NextScheduledTimeForCallUtc = (job.NextScheduledTimeForCallUtc ?? nowUtc).AddMilliseconds(intervalMs);
                        }

                        // 2. maybe stop
                        if (job.SessionsCreated >= (job.MaxTotalExecutionsCount ?? 0) && job.MaxTotalExecutionsCount != null)
                        {
                            // Runs on every pass once the total is reached, not only in the pass
                            // that reached it.
                            job.StopOnMaxTotalExecutionsCount();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.OnException(ex);
            }
        }


        /// <summary>
        /// Starts one job session and keeps the job's running count in step with it. The sequence
        /// number is SessionsCreated before the increment, so successive sessions get 0, 1, 2.
        /// </summary>
        public void MakeCallForJob(JobViewModel job)
        {
            var apiSequenceNumber = job.SessionsCreated;
            job.SessionsCreated++;

            var variables = job.CallxmlVariables != null ? new Dictionary<string, string>(job.CallxmlVariables) : new Dictionary<string, string>();
            variables.Add("apiSequenceNumber", apiSequenceNumber.ToString());


            Logs.WriteToLog(LogModule.callxml, job, LogLevel.Debug, "@MakeCallForJob() making call.. SessionsCreated={0}", job.SessionsCreated);
            var session = this.CreateSingleCall(job.CallxmlScript, StaticObjects.BaseDirectory, true, variables, job.TenantId);
            // Links the session back to its job.
            session.Job = job;

            // A session that is already disposed when CreateSingleCall returns is never counted,
            // so the handler is called directly without a decrement. Otherwise the count rises now
            // and falls when the Disposed event fires.
            if (!session.IsDisposed)
            {
                job.CurrentlyExecutingSessionsCount++;
                Logs.WriteToLog(LogModule.callxml, job, LogLevel.Debug, "@MakeCallForJob({0}) CurrentlyExecutingSessionsCount={1}", session, job.CurrentlyExecutingSessionsCount);
                JobViewModel jc = job;
                session.Disposed += () =>
                {
                    Job_OnCallxmlSessionDisposed(session, jc, true);
                };
            }
            else
            {
                Job_OnCallxmlSessionDisposed(session, job, false);
            }
        }


        /// <summary>
        /// Lowers the running count only for sessions that were counted in MakeCallForJob, then
        /// logs the job's counters.
        /// </summary>
        void Job_OnCallxmlSessionDisposed(CallXmlSession session, JobViewModel job, bool decrementCurrentlyExecutingSessionsCount)
        {
            if (decrementCurrentlyExecutingSessionsCount)
            {
                job.CurrentlyExecutingSessionsCount--;
            }
            Logs.WriteToLog(LogModule.callxml, job, LogLevel.Debug, ">> Job_OnCallxmlSessionDisposed({0}) CurrentlyExecutingSessionsCount={1}, SessionsCreated={2}, MaxTotalExecutionsCount={3}", session, job.CurrentlyExecutingSessionsCount, job.SessionsCreated, job.MaxTotalExecutionsCount);


        }





        /// <summary>
        /// Scheduler pass for API-initiated timers. Each due tick creates up to CallsPerTick
        /// sessions while concurrency allows. Each session raises the timer's running count and
        /// lowers it again on disposal. A timer whose call total is reached is removed from the
        /// dictionary.
        /// </summary>
        void MakeCallsForXyzApiInitiatedTimers()
        {
            try
            {
                // The timers dictionary is locked here and in
                // UpdateXyzApiInitiatedTimersFromVoipStatusPingResponse, so a ping update never
                // runs during a pass.
                lock (this._xyzApiInitiatedTimers)
                {
                    DateTime nowUtc = DateTimeUtcNowNonInterrupted;
                    // A snapshot is iterated because timers can be removed from the dictionary
                    // inside the loop.
                    foreach (var t in this._xyzApiInitiatedTimers.Values.ToList())
                    {
                        // The throw lands in the outer catch, so one timer with an upper interval
                        // below 1 ms ends the pass for every timer after it.
                        if (t.IntervalMsH < 1)
                            throw new Exception("t.IntervalMsH is invalid");

                        for (; t.NextScheduledTimeForCallUtc == null || nowUtc >= t.NextScheduledTimeForCallUtc.Value; )
                        {
                            for (int i = 0; i < t.CallsPerTick; i++)
                            {

                                // make call
                                var calls = this.CallxmlEngine.SSK.Calls;
                                // The concurrency limit is checked against the SSK's current calls
                                // before each session, so later iterations of the same tick see
                                // calls created earlier in it.
                                bool limitIsNotExceeded = t.MaxConcurrentCallsLimitIsNotExceeded(calls);
                                
                                if (limitIsNotExceeded)
                                {
                                    if (t.MaxCallsToAttempt != null && t.CallsCreated >= t.MaxCallsToAttempt.Value)
                                    {
                                        // do not make call anymore
                                    }
                                    else
                                    {
                                        // Like jobs, the script receives the count before the
                                        // increment, starting at 0.
                                        int apiSequenceNumber = t.CallsCreated;
                                        t.CallsCreated++;

                                        try
                                        {
                                            t.CurrentlyExecutedSessionsCount++;

                                            var variables = t.CallxmlVariables != null ? new Dictionary<string, string>(t.CallxmlVariables) : new Dictionary<string, string>();    
                                            variables.Add("apiSequenceNumber", apiSequenceNumber.ToString());

                                            Logs.WriteToLog(LogModule.callxml, t, LogLevel.Debug, "@MakeCallsForXyzApiInitiatedTimers() making call.. CallsCreated={0}", t.CallsCreated);

                                            var session = this.CreateSingleCall(t.Script, StaticObjects.BaseDirectory, true, variables);
                                            // Links the session to its timer before the disposal
                                            // check.
                                            session.WebApiInitiatedTimer = t;

                                            // A session already disposed on return gets the
                                            // handler called directly, which brings the count
                                            // raised above back down. Otherwise the decrement
                                            // waits for the Disposed event.
                                            if (!session.IsDisposed)
                                            {
                                                XyzApiInitiatedTimer tc = t;
                                                session.Disposed += () =>
                                                    XyzApiInitiatedTimer_OnCallxmlSessionDisposed(tc);
                                            }
                                            else
                                            {
                                                XyzApiInitiatedTimer_OnCallxmlSessionDisposed(t);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            this.OnException(ex);
                                        }
                                    }
                                }
                            }


                            // next scheduled times
                            double intervalMs = t.IntervalMsL + t.Rnd.NextDouble() * ((double)t.IntervalMsH - t.IntervalMsL);
                            t.NextScheduledTimeForCallUtc = (t.NextScheduledTimeForCallUtc ?? nowUtc).AddMilliseconds(intervalMs);
                        }

                        if (t.CallsCreated >= (t.MaxCallsToAttempt ?? 0) &&
                            t.MaxCallsToAttempt != null)
                        {
                            // Removal only stops future scheduling; sessions already running keep
                            // their reference to the timer, so their disposal still reaches the
                            // handler.
                            this._xyzApiInitiatedTimers.Remove(t.Id);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                this.OnException(ex);
            }
        }
        /// <summary>
        /// Runs once per finished timer session. When none remain running and the timer's total has
        /// been reached, it invokes AllScriptsExecuted. Exceptions from that callback are logged
        /// instead of thrown into the disposal path.
        /// </summary>
        void XyzApiInitiatedTimer_OnCallxmlSessionDisposed(XyzApiInitiatedTimer t)
        {
            t.CurrentlyExecutedSessionsCount--;

            Logs.WriteToLog(LogModule.callxml, t, LogLevel.Debug, ">> XyzApiInitiatedTimer_OnCallxmlSessionDisposed() t.CurrentlyExecutedSessionsCount={0}, CallsCreated={1}, MaxCallsToAttempt={2}", t.CurrentlyExecutedSessionsCount, t.CallsCreated, t.MaxCallsToAttempt );

            // The total check stops the callback from firing between ticks, when the count drops
            // to zero but more calls are still to come.
            if (t.CurrentlyExecutedSessionsCount <= 0)
            {
                if (t.CallsCreated >= (t.MaxCallsToAttempt ?? 0) &&
                    t.MaxCallsToAttempt != null)
                {
                    Logs.WriteToLog(LogModule.callxml, t, LogLevel.Debug, "@XyzApiInitiatedTimer_OnCallxmlSessionDisposed() all scripts executed");

                    if (t.AllScriptsExecuted != null)
                    {
                        try
                        {
                            t.AllScriptsExecuted();
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Makes the timers dictionary match the scriptToExecute elements of a status ping reply,
        /// keyed by their id attribute. Timers not already present are added, existing ones are
        /// updated in place, and those absent from the reply are removed, so an empty list removes
        /// every timer. Any failure is logged and the call returns.
        /// </summary>
        void UpdateXyzApiInitiatedTimersFromVoipStatusPingResponse(List<XElement> scriptToExecuteElements)
        {
            try
            {
                // All elements are parsed before the lock is taken. A missing or non-numeric
                // maxConcurrentCalls or intervalMs makes the int cast throw, and a repeated id
                // makes ToDictionary throw. Either way nothing in the dictionary changes.
                var requestedInfos = scriptToExecuteElements.Select(e => new
                {
                    Id = (string) e.Attribute("id"),
                    MaxConcurrentCalls = (int)e.Attribute("maxConcurrentCalls"),
                    IntervalMs = (int)e.Attribute("intervalMs"),
                    Script = e.Element("callxml")
                }).ToDictionary(x => x.Id, x => x);

                lock (this._xyzApiInitiatedTimers)
                {
                    foreach (var x in requestedInfos.Values)
                    {
                        XyzApiInitiatedTimer t;
                        if (!this._xyzApiInitiatedTimers.TryGetValue(x.Id, out t))
                        {
                            Logs.WriteToLog(LogModule.callxml, x.Id, LogLevel.Debug, "@UpdateXyzApiInitiatedTimersFromVoipStatusPingResponse() adding timer. MaxConcurrentCalls={0}, IntervalMs={1}, Script={2}", x.MaxConcurrentCalls, x.IntervalMs, x.Script);
                            // A new timer uses the same value for both interval bounds, so its
                            // interval is fixed, and it creates one session per tick.
                            this._xyzApiInitiatedTimers.Add(x.Id, new XyzApiInitiatedTimer(x.Id)
                            {
                                MaxConcurrentCalls = x.MaxConcurrentCalls,
                                IntervalMsL = x.IntervalMs,
                                IntervalMsH = x.IntervalMs,
                                Script = x.Script,
                                CallsPerTick = 1, // for now
                            });
                        } else
                        {
                            // Updating in place keeps the timer's counters and next scheduled
                            // time; only the limit, interval and script change.
                            Logs.WriteToLog(LogModule.callxml, t, LogLevel.Debug, "@UpdateXyzApiInitiatedTimersFromVoipStatusPingResponse() updating timer. MaxConcurrentCalls={0}, IntervalMs={1}, Script={2}", x.MaxConcurrentCalls, x.IntervalMs, x.Script);
                            t.MaxConcurrentCalls = x.MaxConcurrentCalls;
                            // Both bounds are set to the same value, so the random spread in the
                            // scheduler becomes zero.
                            t.IntervalMsL = t.IntervalMsH = x.IntervalMs;
                            t.Script = x.Script;
                        }
                    }

                    // A snapshot is iterated because entries are removed during the loop.
                    foreach (var t in this._xyzApiInitiatedTimers.Values.ToList())
                    {
                        if (!requestedInfos.ContainsKey(t.Id))
                        {
                            Logs.WriteToLog(LogModule.callxml, t, LogLevel.Debug, "@ UpdateXyzApiInitiatedTimersFromVoipStatusPingResponse() removing old timer");
                            this._xyzApiInitiatedTimers.Remove(t.Id);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logs.OnException(ex);
            }
        }

    }
}
