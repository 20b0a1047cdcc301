/*
 * Groups SIP calls into one media mix. The first call is stored alone. When a second call arrives,
 * a central in-process point is created, and each member's proxy point is connected to it one at a
 * time with that member's media direction. Adds, direction changes and removals run through
 * AsyncWaiting, gated by TestIfCanAccessContext, so one connection change runs at a time:
 * modifyingConnectionsWithTerm and currentTermOperation mark it, and the End methods clear them.
 * Announcements, text-to-speech and recording wait for the central point through
 * BeginGetCentralPoint, which queues callbacks until SetCentralPoint runs them, and a stop that
 * arrives during creation sets a flag the creation callback honors. The static methods keep a
 * term's list of contexts in step with these instance operations.
 */
using System;
using System.Collections.Generic;
using SeldaLix.Softswitch.PointsAlgorithms;


namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Owns the member list, the central point and the player and recorders built on it; Dispose
    /// releases them through the reference holder.
    /// </summary>
    public class Context : IDisposable
    {
        /// <summary>
        /// Raised from Dispose after all references are released, and only on the first Dispose;
        /// handler exceptions are logged, not rethrown.
        /// </summary>
        public event Action Disposed;
        /// <summary>
        /// Named after the context and passed to the central point and to recorder creation;
        /// Dispose calls DisposeAndReleaseAll on it.
        /// </summary>
        readonly Point.ReferenceHolder _referenceHolder;
        /// <summary>
        /// Checked by queued work and waiting operations to skip a context that has been torn down;
        /// set as the last step of Dispose.
        /// </summary>
        bool _isDisposed;

        public bool IsDisposed { get { return _isDisposed; } }

        /// <summary>
        ///     Происходит при добавлении участника в контекст
        /// </summary>
        public event Action<int> MemberAdded;

        /// <summary>
        ///     Происходит при удалении участника из контекста
        /// </summary>
        public event Action<List<SipCall>> MemberRemoved;
        

        /// <summary>
        /// Throws ObjectDisposedException named with the context name, for example c7, once Dispose
        /// has completed; the public start, stop and delete entry points call it before queuing
        /// work.
        /// </summary>
        public void AssertIsNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(name);
        }

        /// <summary>
        /// Returns a new list of the keys, so callers can iterate it while adds and removes change
        /// _members.
        /// </summary>
        public List<SipCall> Members
        {
            get { return new List<SipCall>(_members.Keys); }
        }

        /// <summary>
        /// True for zero members or for exactly one member that is the given call; with two
        /// members, even if one is this call, it returns false.
        /// </summary>
        public bool IsEmptyOrHasOnlyThisMember(SipCall member)
        {
            if (_members.Count == 0)
                return true;
            if (_members.Count == 1 && _members.ContainsKey(member))
                return true;
            return false;
        }

        public bool ProxyDtmf = true;
        /// <summary>
        /// Keyed by call; each Member holds the direction used when its point is connected to the
        /// central point, and Count selects the branch taken in BeginAddOrModifyTerm.
        /// </summary>
        public readonly Dictionary<SipCall, Member> _members = new Dictionary<SipCall, Member>();
        /// <summary>
        /// Callbacks waiting for the central point: BeginGetCentralPoint adds them while
        /// _centralPoint is null, and SetCentralPoint runs and clears them.
        /// </summary>
        readonly List<Operation> getCentralPointOperations = new List<Operation>();
        /// <summary>
        /// Null until a second member joins and SetCentralPoint assigns the newly built point.
        /// </summary>
        public Point _centralPoint;
        /// <summary>
        /// Created by the first StartRecord that finds it null; later StartRecord calls start
        /// another recorder on it.
        /// </summary>
        Algorithms.RecordersOnSeparatePoint recorders;
        /// <summary>
        /// Created by the central point on the first announcement or by text-to-speech, reused by
        /// later announcements, and disposed in Dispose.
        /// </summary>
        IPlayer player;
        readonly string name;
        public readonly int id;
        readonly SoftswitchKernel ssk;

        #region Media direction control concurrency
        /// <summary>
        /// term, to which context is currently connected
        /// </summary>
        SipCall modifyingConnectionsWithTerm;
        /// <summary>
        /// The operation that set modifyingConnectionsWithTerm; TestIfCanAccessContext includes it
        /// in its refusal reason.
        /// </summary>
        Operation currentTermOperation;
        /// <summary>
        /// Set while a connection task between a member point and the central point runs; if that
        /// point stops being operable, TestIfCanAccessContext lets waiting operations proceed.
        /// </summary>
        Point connectingWithMemberPoint;
        #endregion

        #region Get process, player, recorders and conferences, etc.
        /// <summary>
        /// Non-null while the player is being created or started, so a stop request can be deferred
        /// instead of lost.
        /// </summary>
        IAsyncResult creatingPlayerOperation;
        /// <summary>
        /// Set by a stop that arrived during creation or start; the completion callback clears it
        /// and stops the player.
        /// </summary>
        bool needToStopPlayerAfterCreated;
        /// <summary>
        /// Non-null while recorders are being created; StopRecord checks it to defer its stop.
        /// </summary>
        IAsyncResult creatingRecordersOperation;
        bool needToStopRecordersAfterCreated;
        #endregion Get process, player, recorders and conferences, etc.

        /// <summary>
        /// Entry per call in _members; mediaDirection is changed in place when BeginAddOrModifyTerm
        /// changes a member's direction successfully.
        /// </summary>
        public class Member
        {
            readonly Context context;
            public readonly SipCall term;
            public MediaDirection mediaDirection;

            public Member(Context context, SipCall term, MediaDirection mediaDirection)
            {
                this.context = context;
                this.term = term;
                this.mediaDirection = mediaDirection;
            }
            public override string ToString()
            {
                return term.ToString();
            }
        }

        /// <summary>
        /// The name is c followed by the id, so id 7 gives c7, which is used in logs, ToString, the
        /// reference holder and the central point name c7.central.
        /// </summary>
        public Context(int id, SoftswitchKernel ssk)
        {
            this.id = id;
            this.ssk = ssk;
            name = string.Format("c{0}", id);
            _referenceHolder = new Point.ReferenceHolder(name);
        }

        public override string ToString()
        {
            return name;
        }

        void OnExceptionWhileStartingAnnouncement(Exception exc)
        {
            Logs.OnException(exc, this, "starting announcement", stackTrace:true);
        }
        
        /// <summary>
        /// Queues a stop of any current announcement on StaticObjects.Processor before queuing the
        /// new playback, so the stop is handed to the processor first. Errors raised before queuing
        /// are logged and rethrown to the caller.
        /// </summary>
        public void StartAnnouncement(string descriptor, int repeatCount)
        {
            try
            {
                AssertIsNotDisposed();
                StopAnnouncement();
                StaticObjects.Processor.Enqueue(() => BeginPlayAnnouncement(new PlayerDescription()
                {
                    FileNamesOrTtsText = descriptor,
                    RepeatCount = repeatCount
                }, OnAnnouncementStopped));
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "starting announcement");
                throw;
            }
        }

        /// <summary>
        /// Waits for the central point, then either restarts the existing player with the new
        /// description or has the central point create one; stopedHandler is handed to the player.
        /// With fewer than two members there is no central point, and the request stays queued
        /// until there is one.
        /// </summary>
        public void BeginPlayAnnouncement(PlayerDescription playerDescription, OperationCompletedEventHandler stopedHandler)
        {
            BeginGetCentralPoint(ar0 =>
            {
                // Resets the flag so a stop meant for an earlier announcement does not cancel this
                // one; a stop that comes while this creation or start is pending sets it again.
                needToStopPlayerAfterCreated = false;

                var centralPoint = EndGetCentralPoint(ar0);

                //player exist
                if (player != null)
                {
                    // Keeping the pending start in creatingPlayerOperation lets
                    // BeginStopAnnouncement flag a stop instead of missing the player that is
                    // starting.
                    creatingPlayerOperation = player.BeginStart(playerDescription, ar =>
                    {
                        // Cleared first, so a stop request that arrives after this point goes
                        // straight to the running player.
                        creatingPlayerOperation = null;
                        player.EndStart(ar);

                        // A stop requested while the start was pending is carried out here, now
                        // that the player is running.
                        if (needToStopPlayerAfterCreated)
                        {
                            needToStopPlayerAfterCreated = false;
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                    "stopped player because of previous StopAnnouncement() request");

                            player.BeginStop(ar2 => player.EndStop(ar2));
                        }
                    }, stopedHandler);
                }
                //player not exist
                else
                {
                    // The created player is stored in the player field, so later announcements
                    // restart it instead of creating another.
                    creatingPlayerOperation = centralPoint.BeginCreatePlayer(playerDescription, ar =>
                    {
                        creatingPlayerOperation = null;
                        player = centralPoint.EndCreatePlayer(ar);

                        if (needToStopPlayerAfterCreated)
                        {
                            needToStopPlayerAfterCreated = false;
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                    "stopped player because of previous StopAnnouncement() request");

                            player.BeginStop(ar2 => player.EndStop(ar2));
                        }
                    }, stopedHandler);
                }
            });
        }

        void OnAnnouncementStopped(Exception exc)
        {
        }
        
        /// <summary>
        /// Runs the stop on StaticObjects.Processor; the queued work returns silently if the
        /// context was disposed in the meantime, and it logs its own errors rather than throwing
        /// them.
        /// </summary>
        public void StopAnnouncement()
        {
            try
            {
                AssertIsNotDisposed();
                
                StaticObjects.Processor.Enqueue(() =>
                {
                    if (_isDisposed)
                        return;
                    try
                    {
                        BeginStopAnnouncement();
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "stopping announcement", stackTrace: true);
                    }
                });
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "stopping announcement");
                throw;
            }
        }

        /// <summary>
        /// Waits for the central point, then flags a pending creation to be stopped when it
        /// finishes, and stops any player that already exists.
        /// </summary>
        public void BeginStopAnnouncement()
        {
            BeginGetCentralPoint(ar0 =>
            {
                // The point itself is not used; waiting for it keeps this stop in the same order
                // as play requests queued for the same point.
                EndGetCentralPoint(ar0);

                if (creatingPlayerOperation != null)
                {
                    needToStopPlayerAfterCreated = true;
                }

                if (player != null)
                {
                    player.BeginStop(ar =>
                    {
                        player.EndStop(ar);
                    });
                }
            });
        }

        /// <summary>
        /// If recorders exist, a new recorder starts right away and failures are logged; otherwise
        /// the method waits for the central point and creates the recorders on a separate point. It
        /// does not check for disposal or go through StaticObjects.Processor, unlike StopRecord.
        /// </summary>
        public void StartRecord(string sipCallId, RecorderDescription recorderDescription, SipCall sipCall)
        {
            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                    ">> Context.StartRecord({0})", recorderDescription);

            if (recorders != null)
            {
                recorders.BeginStartNewRecorder(recorderDescription, (ar) =>
                {
                    try
                    {
                        recorders.EndStartNewRecorder(ar);
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "recording");
                    }
                });
            }
            else
            {
                BeginGetCentralPoint(ar0 =>
                {
                    var centralPoint = EndGetCentralPoint(ar0);
                    // creatingRecordersOperation stays set until creation completes, so a
                    // StopRecord arriving meanwhile sets the stop flag.
                    creatingRecordersOperation = Algorithms.BeginCreateRecordersOnSeparatePoint(sipCallId, ssk, _referenceHolder, centralPoint, recorderDescription, sipCall, (ar) =>
                    {
                        creatingRecordersOperation = null;
                        recorders = Algorithms.EndCreateRecordersOnSeparatePoint(ar);
                        if (Logs.LogLevel_flag_debug)
                            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                "started new recorder for context");
                        // A StopRecord that came during creation stops all recorders as soon as
                        // they exist.
                        if (needToStopRecordersAfterCreated)
                        {
                            needToStopRecordersAfterCreated = false;
                            if (Logs.LogLevel_flag_debug)
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                    "stopped recorder because of previous StopRecord() request");

                            recorders.StopAllRecorders();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Checks for disposal, then, on StaticObjects.Processor, waits for the central point and
        /// either flags the pending recorder creation or stops the existing recorders; stop
        /// failures are logged only when debug logging is on.
        /// </summary>
        public void StopRecord()
        {
            try
            {
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                        ">> Context.StopRecord()");
                AssertIsNotDisposed();
                
                StaticObjects.Processor.Enqueue(() =>
                {
                    if (_isDisposed)
                        return;

                    // Waiting for the point puts this stop behind a StartRecord already queued for
                    // the same point, so the flag or the stop reaches the recorders it starts.
                    BeginGetCentralPoint(ar0 =>
                    {
                        EndGetCentralPoint(ar0);

                        if (creatingRecordersOperation != null)
                        {
                            needToStopRecordersAfterCreated = true;
                        }

                        if (recorders != null)
                        {
                            try
                            {
                                recorders.StopAllRecorders();
                                if (Logs.LogLevel_flag_debug)
                                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "stopped recorder for context");
                            }
                            catch (Exception exc)
                            {
                                if (Logs.LogLevel_flag_debug)
                                    Logs.OnException(exc, this, "stopping record");
                            }
                        }
                    });
                });
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "stopping record");
                throw;
            }
        }

        /// <summary>
        /// Queues Dispose on StaticObjects.Processor and skips it if the context was disposed
        /// before the queued work runs.
        /// </summary>
        [Obsolete]
        public void Delete()
        {
            try
            {
                AssertIsNotDisposed();
                
                StaticObjects.Processor.Enqueue(() =>
                {
                    if (!_isDisposed)
                        Dispose();
                });
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "deleting context");
                throw;
            }
        }

        /// <summary>
        /// Returns an Operation immediately. Once the central point exists, a TTS player is created
        /// and stored in player, and the operation completes from the handler that receives an
        /// Exception, carrying that exception when it is not null. ttsNotificationsEventHandler is
        /// passed to the point.
        /// </summary>
        public IAsyncResult BeginTextToSpeech(string textXml, string voiceToken, Action<string> ttsNotificationsEventHandler, AsyncCallback cb)
        {
            var op = new Operation(cb, "tts_{0}",this);
            BeginGetCentralPoint((ar0) =>
            {
                try
                {
                    var centralPoint = EndGetCentralPoint(ar0);

                    centralPoint.BeginCreateTtsPlayer(new PlayerDescription()
                    {
                        FileNamesOrTtsText = textXml,
                        VoiceToken = voiceToken,

                    }, ar2 =>
                    {
                        player = centralPoint.EndCreatePlayer(ar2);
                    },
                        delegate(Exception exc)
                        {
                            if (exc != null)
                                op.OnException(exc);

                            op.DoCallback();
                        },
                        ttsNotificationsEventHandler);
                }
                catch (Exception exc)
                {
                    // Errors thrown while getting the point or starting creation complete the
                    // operation with that exception.
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        public void EndTextToSpeech(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Runs once, guarded by _isDisposed. It disposes the player, stops the recorders, releases
        /// everything in the reference holder, raises Disposed and then marks the context disposed,
        /// logging errors instead of throwing them.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                    ">> Context.Dispose()");

            try
            {

                // Player and recorder failures are caught here, so the references are still
                // released and Disposed is still raised.
                try
                {
                    if (player != null)
                    {
                        player.Dispose();
                        player = null;
                    }

                    if (recorders != null)
                    {
                        recorders.StopAllRecorders();
                    }
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "disposing context", stackTrace:true);
                }

                //kill references
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                        "releasing all references of context on dispose");
                _referenceHolder.DisposeAndReleaseAll();

                if (Disposed != null)
                {
                    try
                    {
                        if (Logs.LogLevel_flag_debug)
                            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                ">> Context.Disposed()");

                        Disposed();
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "raising context disposed event", stackTrace:true);
                    }
                }
                // Because this comes after the event, Disposed handlers still see IsDisposed as
                // false.
                _isDisposed = true;
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "disposing context", stackTrace:true);
            }
        }

        // ReSharper disable InconsistentNaming
        private IAsyncResult BeginAddOrModifyTerm(SipCall sipCall, MediaDirection direction, AsyncCallback userCallback)
        {
            // A null call throws before any waiting, and a call that is already disposed completes
            // the operation at once with nothing changed.
            var op = new Operation(userCallback, "context_add_{0}_{1}", this, sipCall);

            if (Logs.LogLevel_flag_trace)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                    ">> Context.BeginAddOrModifyTerm({0}, {1})", sipCall, direction);

            if (sipCall == null)
                throw new ArgumentNullException("term");

            if (sipCall.IsDisposed)
            {
                op.WriteTraceMessageToLog("term is disposed");
                op.DoCallback();
                return op;
            }

            op.WriteTraceMessageToLog("waiting to access context... can wait for 10 minutes before RTP session is established");
            // The body runs only after TestIfCanAccessContext allows it, waiting up to 10 minutes.
            // Every branch that reconnects points sets modifyingConnectionsWithTerm, and only
            // EndAddOrModifyTerm or EndRemoveTerm clears it. If the End call is skipped, other
            // adds and removes on this context stay blocked until their wait runs out.
            AsyncWaiting.BeginExecute(this.ssk, () =>
            {

                // Disposal of the context or the call during the wait ends the body after logging,
                // without touching members or points.
                if (this.IsDisposed || sipCall.IsDisposed)
                {
                    op.WriteMessageToLog("..context or term is disposed");
                    return;
                }

                op.WriteTraceMessageToLog("..waiting to access context complete");

                //context contains this term
                if (_members.ContainsKey(sipCall))
                {
                    var info = _members[sipCall];
                    op.WriteTraceMessageToLog("term {0} is already in context {1}. changing direction from {2} to {3}", sipCall, this, info.mediaDirection, direction);

                    if (direction == info.mediaDirection)
                    {
                        op.WriteTraceMessageToLog("direction was not changed");
                        op.DoCallback();
                    }
                    else
                    {
                        if (_centralPoint == null)
                        {
                            op.WriteTraceMessageToLog("no central point is created");
                            op.DoCallback();
                        }
                        else
                        {
                            op.WriteTraceMessageToLog("{0}.modifyingConnectionsWithTerm*(C) = {1}", this, sipCall);
                            // The gate is set only when points will be touched; the early
                            // completions above leave other operations unblocked.
                            modifyingConnectionsWithTerm = sipCall;
                            currentTermOperation = op;

                            // The new direction is written to the Member only after the connection
                            // change ends, so a failure in that change leaves the old value.
                            info.term.BeginGetProxyInprocessPoint(ar =>
                            {
                                try
                                {
                                    var memberPoint = info.term.EndGetProxyInprocessPoint(ar);

                                    // A null proxy point leaves nothing to connect, so the
                                    // operation completes.
                                    if (memberPoint != null)
                                    {
                                        memberPoint.BeginCreateOrModifyConnection(_centralPoint, direction, ar2 =>
                                        {
                                            memberPoint.EndCreateOrModifyConnection(ar2);
                                            info.mediaDirection = direction;

                                            op.WriteTraceMessageToLog("modified connection with member point {0}",
                                                memberPoint);
                                            op.DoCallback();
                                        });
                                    }
                                    else
                                        op.DoCallback();
                                }
                                catch (Exception exc)
                                {
                                    op.DoCallbackWithException(exc);
                                }
                            });
                        }
                    }
                }
                //if context doesn't have this term
                else
                {
                    //if context is empty
                    if (_members.Count == 0)
                    {
                        _members.Add(sipCall, new Member(this, sipCall, direction));

                        this.OnMemberAdded();

                        op.WriteMessageToLog("there is only 1 member in context, no connections are needed");

                        op.DoCallback();
                    }
                    //if context contains single member
                    else if (_members.Count == 1)
                    {
                        _members.Add(sipCall, new Member(this, sipCall, direction));

                        this.OnMemberAdded();

                        op.WriteTraceMessageToLog("{0}.modifyingConnectionsWithTerm(A) = {1}", this, sipCall);
                        modifyingConnectionsWithTerm = sipCall;
                        currentTermOperation = op;
                        if (_centralPoint == null)
                        {
                            //create central point
                            var sspointname = string.Format("{0}.central", name);
                            var refh = _referenceHolder;
                            // The central point takes the SIP call id of the call that caused it
                            // to be built, leaves the codec unset with PayloadType.Unknown, and
                            // starts with two-way SDP direction.
                            var newPoint = new InprocessPoint(
                                name: sspointname,
                                sipCallId: sipCall.SipCallId,
                                referenceHolder: refh,
                                ssk: ssk,
                                desiredTermCreationParameters: new RtpTermCreationParameters()
                                {
                                    DesiredCodec = PayloadType.Unknown,
                                    ForcedCodec = PayloadType.Unknown,
                                    InitialSdpMediaDirection = MediaDirection.Both
                                }, centralPointAdditionalInfo: null, connectedExternalPoints: null, 
                                sipCall: sipCall,
                                ssproc: null);
                            // SetCentralPoint also runs every queued announcement, recording and
                            // TTS callback before members are connected.
                            SetCentralPoint(newPoint, op.name);

                            BeginConnectCentralPointWithMembers(op);
                        }
                        else
                        {
                            BeginConnectCentralPointWithMembers(op);
                        }
                    }
                    //if context contains more than 1 member
                    else
                    {
                        op.WriteTraceMessageToLog("{0}.modifyingConnectionsWithTerm(B) = {1}", this, sipCall);
                        modifyingConnectionsWithTerm = sipCall;
                        currentTermOperation = op;
                        _members.Add(sipCall, new Member(this, sipCall, direction));

                        this.OnMemberAdded();

                        BeginConnectCentralPointWithMembers(op);
                    }
                }
            }, this.TestIfCanAccessContext, op, TimeSpan.FromMinutes(10));

            return op;
        }

        /// <summary>
        /// Raises MemberAdded with the count after the add, for example 2 when the second call has
        /// just joined; handler exceptions are logged so the add continues.
        /// </summary>
        void OnMemberAdded()
        {
            try
            {
                var count = _members.Count;
                if (Logs.LogLevel_flag_trace)
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                        ">> Context.MemberAdded({0})", count);

                if (MemberAdded != null)
                {
                    MemberAdded(count);
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "raising Context.MemberAdded", stackTrace:true);
            }
        }

        /// <summary>
        /// Passes handlers a new list of the remaining calls; handler exceptions are logged so the
        /// calling operation continues.
        /// </summary>
        void OnMemberRemoved()
        {
            try 
            {
                var count = _members.Count;
                if (Logs.LogLevel_flag_trace)
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                        ">> Context.MemberRemoved({0})", count);
            
                if (MemberRemoved != null)
                {
                    MemberRemoved(new List<SipCall>(_members.Keys));
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "raising Context.MemberRemoved", stackTrace:true);
            }
        }

        /// <summary>
        ///     Проверяет состояние context и term.
        ///     Определяет, можно ли, абстрагируясь от особенностей соединения двух и более точек,
        ///     считать, что term и context ожидаемо исправны и не должны мешать таким операциям с term, как:
        ///     - addortcontext
        ///     - remove
        ///     Определяет это, проверяя, не занят ли какой-либо обменом point терминала term или контекста context
        /// </summary>
        /// <param name="reason">причина отказа</param>
        /// <returns>Можно ли соединяться с term.AcceptingRtpRxPoint и contex.centralpoint</returns>
        bool TestIfCanAccessContext(ref string reason)
        {
            // Refuses access only while a change for some call is pending, that call is not
            // disposed and the context is not disposed. A pending change whose member point is no
            // longer operable stops blocking. Example: with the gate set to call A and
            // connectingWithMemberPoint null, it fills reason and returns false.
            if (modifyingConnectionsWithTerm != null && !modifyingConnectionsWithTerm.IsDisposed && !this.IsDisposed)
            {
                if (this.connectingWithMemberPoint != null && !this.connectingWithMemberPoint.IsOperable)
                {
                    return true;
                }
                reason = string.Format("this context is modifying connections with {0} and is not disposed. connectingWithMemberPoint = '{1}'. pending operation = {2}", this.modifyingConnectionsWithTerm, this.connectingWithMemberPoint, this.currentTermOperation);
                return false;
            }
            return true;
        }

        private void EndAddOrModifyTerm(IAsyncResult ar)
        {
            if (Logs.LogLevel_flag_trace)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                    ">> Context.EndAddOrModifyTerm(). modifyingConnectionsWithTerm = null");

            // Clearing the gate before Operation.End means that a failed add still releases the
            // context for the next waiting operation.
            modifyingConnectionsWithTerm = null;
            currentTermOperation = null;
            Operation.End(ar);
        }

        /// <summary>
        ///     Соединяет _centralPoint со всеми RtpTermInprocessPoint'ами, у которых соединение пока отсутствует
        /// </summary>
        /// <param name="op"></param>
        private void BeginConnectCentralPointWithMembers(Operation op)
        {
            // Works on a copy of the members, so removals during the walk do not disturb the
            // iteration, starting the recursive walk at index 0.
            BeginConnectCentralPointWithMembers(op, new List<Member>(_members.Values), 0);
        }

        /// <summary>
        /// Handles one member per step and moves to the next index from each asynchronous callback;
        /// reaching the end completes op. A member whose call is disposed is removed and skipped.
        /// </summary>
        private void BeginConnectCentralPointWithMembers(Operation op, List<Member> members, int memberIndex)
        {
            if (Logs.LogLevel_flag_trace)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                    ">> BeginConnectCentralPointWithMembers(memberIndex = {0})", memberIndex);

            if (memberIndex >= members.Count)
            {
                op.WriteTraceMessageToLog("all members are connected to central point");
                op.DoCallback();
            }
            else
            {
                var member = members[memberIndex];

                if (member.term.IsDisposed)
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                        "member term {0} is disposed: removing member from context", member.term);
                    this._members.Remove(member.term);
                    this.OnMemberRemoved();
                }

                // Member does not override Equals, so ContainsValue compares references; it is
                // false after the removal above or when a remove ran while earlier steps were
                // waiting.
                if (!_members.ContainsValue(member))
                {
                    op.WriteTraceMessageToLog("member {0} was already deleted from this context: don't connect it with central point", member);
                    BeginConnectCentralPointWithMembers(op, members, memberIndex + 1);
                }
                else
                {
                    var memberTerm = member.term;
                    if (Logs.LogLevel_flag_debug)
                        op.WriteTraceMessageToLog("getting point of member {0}. can wait for 10 minutes until rtp session is established", memberTerm);

                    // Getting the proxy point may wait up to 10 minutes; a failure completes op
                    // with the exception and ends the walk.
                    memberTerm.BeginGetProxyInprocessPoint(ar =>
                    {
                        Point p;
                        try
                        {
                            p = memberTerm.EndGetProxyInprocessPoint(ar);

                            if (Logs.LogLevel_flag_trace)
                                op.WriteTraceMessageToLog("got point of member {0}: {1}", memberTerm, p);
                        }
                        catch (Exception exc)
                        {
                            op.DoCallbackWithException(exc);
                            return;
                        }

                        //соединяем центр. точку с точкой провайдера данных, если нужно это сделать
                        if (p != null && !p.connectedPoints.ContainsKey(this._centralPoint))
                        {
                            op.WriteTraceMessageToLog("connecting member {0} to central point {1}", member, _centralPoint);

                            // A point that accepts a single connection and already has one is
                            // disconnected from everything, then this member is taken again and
                            // connected. The check after the disconnect requires it to end with no
                            // connections.
                            if (!p.CanConnectWithMultiplePoints && p.connectedPoints.Count != 0)
                            {

                                Algorithms.BeginDisconnectPoint(p,
                                    ar0 =>
                                    {
                                        Algorithms.EndDisconnectPoint(ar0);
                                        if (p.connectedPoints.Count != 0)
                                            throw new Exception();

                                        BeginConnectCentralPointWithMembers(op, members, memberIndex);
                                    });
                            }
                            else
                            {
                                // Marks the point being connected so TestIfCanAccessContext can
                                // stop blocking if the point becomes inoperable; the completion
                                // callback clears it.
                                connectingWithMemberPoint = p;
                                Algorithms.BeginExecuteConnectionTask(new Algorithms.ConnectionTask(p, this._centralPoint, member.mediaDirection), ar2 =>
                                {
                                    connectingWithMemberPoint = null;
                                    Algorithms.EndExecuteConnectionTask(ar2);
                                    op.WriteTraceMessageToLog("created connection with member point {0}", p);
                                    BeginConnectCentralPointWithMembers(op, members, memberIndex + 1);
                                });
                            }
                        }
                        else
                        {
                            BeginConnectCentralPointWithMembers(op, members, memberIndex + 1);
                        }
                    }, TimeSpan.FromMinutes(10));
                }
            }
        }

        /// <summary>
        /// Removes a call after waiting on TestIfCanAccessContext with no explicit timeout. The
        /// member is dropped from _members and MemberRemoved is raised before any point work, so
        /// observers see the new membership at once.
        /// </summary>
        private IAsyncResult BeginRemoveTerm(SipCall term, bool disposeIfEmpty, AsyncCallback userCallback)
        {
            if (term == null)
            {
                throw new ArgumentNullException("term");
            }

            var op = new Operation(userCallback, "context_remove_{0}_{1}", this, term);

            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace, ">> Context.BeginRemoveTerm({0})", term);

            op.WriteTraceMessageToLog("waiting to access context...");
            AsyncWaiting.BeginExecute(this.ssk, () =>
            {

                op.WriteTraceMessageToLog("..waiting to access context complete");


                // A call that is not in the context completes at once and does not set the gate.
                if (!this._members.ContainsKey(term))
                {
                    op.DoCallback();
                }
                else
                {
                    // The Member is kept in info because its call is still needed to reach the
                    // proxy point after it leaves _members.
                    Member info = _members[term];
                    this._members.Remove(term);

                    this.OnMemberRemoved();

                    //if context is disposed, we don't need to modify connections
                    if (this.IsDisposed)
                    {
                        op.WriteTraceMessageToLog("..context is disposed");
                        op.DoCallback();
                    }
                    //context is not disposed
                    else
                    {
                        //if context does not have central point, no connections needs to be modified
                        if (this._centralPoint == null)
                        {
                            if (this._members.Count == 0 && disposeIfEmpty)
                            {
                                op.WriteTraceMessageToLog("disposing context (members.Count == 0 && disposeIfEmpty)");
                                Dispose();
                            }
                            op.DoCallback();
                        }
                        //context has central point
                        else
                        {
                            op.WriteTraceMessageToLog("{0}.modifyingConnectionsWithTerm = {1} D", this, term);
                            // Blocks other adds and removes on this context while the disconnect
                            // runs.
                            modifyingConnectionsWithTerm = term;
                            currentTermOperation = op;
                            info.term.BeginGetProxyInprocessPoint(ar0 =>
                            {
                                InprocessPoint memberPoint;
                                try
                                {
                                    memberPoint = info.term.EndGetProxyInprocessPoint(ar0);
                                }
                                catch (Exception exc)
                                {
                                    op.DoCallbackWithException(exc);
                                    return;
                                }

                                if (memberPoint != null)
                                {
                                    op.WriteTraceMessageToLog("disconnecting member point '{0}' from central point {1}", memberPoint, this._centralPoint);

                                    // A connection task with MediaDirection.None tears down the
                                    // link between the member point and the central point.
                                    Algorithms.BeginExecuteConnectionTask(new Algorithms.ConnectionTask(memberPoint, this._centralPoint, MediaDirection.None), ar =>
                                    {
                                        Algorithms.EndExecuteConnectionTask(ar);
                                        op.WriteTraceMessageToLog("destroyed connection with member point {0}", memberPoint);
                                        // The emptiness check and Dispose come only after the
                                        // disconnect task has ended.
                                        if (this._members.Count == 0 && disposeIfEmpty)
                                        {
                                            op.WriteTraceMessageToLog("disposing context (members.Count == 0 && disposeIfEmpty)");
                                            Dispose();
                                        }
                                        op.DoCallback();
                                    });
                                }
                                else
                                    op.DoCallback();
                            });
                        }
                    }
                }
            }, this.TestIfCanAccessContext, op);

            return op;
        }

        private void EndRemoveTerm(IAsyncResult ar)
        {
            if (Logs.LogLevel_flag_trace)
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Trace,
                    ">> Context.EndRemoveTerm() modifyingConnectionsWithTerm = null");

            modifyingConnectionsWithTerm = null;
            this.currentTermOperation = null;
            Operation.End(ar);
        }
        // ReSharper restore InconsistentNaming

        void Call_GetCentralPointUserCallbacks()
        {
            // Completes each waiting operation with the central point as its result, logging
            // callback errors so that one failure does not stop the rest, then empties the list.
            foreach (var op in getCentralPointOperations)
            {
                try
                {
                    op.DoCallback(this._centralPoint);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, stackTrace:true);
                }
            }
            getCentralPointOperations.Clear();
        }

        void SetCentralPoint(Point centralPoint, string operationName)
        {
            if (Logs.LogLevel_flag_debug) 
                Logs.WriteToLog(LogModule.ssk, operationName,LogLevel.Debug, "context {0} central point is {1}", this, centralPoint);
            // The point is stored before the callbacks run, so any BeginGetCentralPoint they start
            // completes at once instead of adding to the list being iterated.
            this._centralPoint = centralPoint;
            Call_GetCentralPointUserCallbacks();
        }

        /// <summary>
        /// Completes at once when the point exists; otherwise the callback is queued until
        /// SetCentralPoint runs it. Callers continue inside the callback and read the point with
        /// EndGetCentralPoint.
        /// </summary>
        void BeginGetCentralPoint(AsyncCallback userCallback)
        {
            if (_centralPoint == null)
            {
                getCentralPointOperations.Add(new Operation(userCallback));
            }
            else
            {
                var op2 = new Operation(userCallback);
                op2.DoCallback(_centralPoint);
            }
        }

        Point EndGetCentralPoint(IAsyncResult ar)
        {
            // Casts back to Point the value that DoCallback was given.
            return (Point)Operation.End(ar);
        }

        #region async add or remove term in static context

        /// <summary>
        /// Starts removing the term from each other listed context, then starts the add to the
        /// target without waiting for the removals; removal errors are only logged.
        /// </summary>
        public static void BeginMoveTermToContext(SoftswitchKernel ssk, SipCall term, Context context, MediaDirection mediaDirection, List<Context> termContexts, bool disposeEmptyContext)
        {
            //for ( each context in term.contexts except given (existing) context 
            List<Context> otherContexts = new List<Context>();
            // otherContexts is a copy because BeginRemoveTermFromContext removes entries from
            // termContexts while the loop below runs.
            foreach (Context tc in termContexts) if (tc != context) otherContexts.Add(tc);

            //raise event : term removed from context
            foreach (Context tc in otherContexts)
            {
                if (Logs.LogLevel_flag_debug)
                    Logs.WriteToLog(LogModule.ssk, term, LogLevel.Debug,
                        "removing term from context {0} while moving to context {1}", tc, context);

                Context.BeginRemoveTermFromContext(ssk, term, tc, termContexts, disposeEmptyContext, (exc) =>
                {
                    if (exc != null)
                        Logs.OnException(exc, term, string.Format("removing term from context {0} while moving to context {1}", tc, context), stackTrace:true);
                });
            }
            //term added to context
            Context.BeginAddTermToContext(ssk, term, context, mediaDirection, termContexts);
        }

        /// <summary>
        /// Rejects MediaDirection.None, records the context in termContexts under its lock before
        /// starting, and removes it again if the add ends with an exception.
        /// </summary>
        public static void BeginAddTermToContext(SoftswitchKernel ssk, SipCall term, Context context, MediaDirection mediaDirection, List<Context> termContexts)
        {
            if (Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.ssk, term, LogLevel.Debug, ">> Context.AddTermToContext({0}, {1}, {2})",
                    term, context, mediaDirection);

            if (mediaDirection == MediaDirection.None)
                throw new ArgumentException("invalid media direction");

            lock (termContexts)
            {
                // The Contains check keeps a direction change on a context the term is already in
                // from adding a duplicate entry.
                if (!termContexts.Contains(context))
                    termContexts.Add(context);
            }

            context.BeginAddOrModifyTerm(term, mediaDirection, ar =>
            {
                // EndAddOrModifyTerm clears the gate before rethrowing any failure, so the context
                // reopens even when the add failed.
                try { context.EndAddOrModifyTerm(ar); }
                catch (Exception exc)
                {
                    lock (termContexts)
                    {
                        termContexts.Remove(context);
                    }
                    Logs.OnException(exc, term, "adding term to context", stackTrace:true);
                }
            });
        }

        /// <summary>
        /// Does nothing for a disposed term and throws ArgumentException for a context that is not
        /// listed. The list entry is removed before the asynchronous remove starts, and callback
        /// receives the exception from EndRemoveTerm, or null.
        /// </summary>
        public static void BeginRemoveTermFromContext(SoftswitchKernel ssk, SipCall term, Context context, List<Context> termContexts, bool disposeEmptyContext, Action<Exception> callback)
        {
            if (term.IsDisposed)
                return;
            if (!termContexts.Contains(context))
                throw new ArgumentException(string.Format("term {0} is not in context {1}", term, context), "context");
            lock (termContexts)
            {
                termContexts.Remove(context);
            }

            context.BeginRemoveTerm(term, disposeEmptyContext, ar =>
            {
                Exception savedException = null;
                try { context.EndRemoveTerm(ar); }
                catch (Exception exc)
                {
                    savedException = exc;
                }
                callback(savedException);
            });
        }

        /// <summary>
        /// Starts a removal from each listed context with disposeIfEmpty false, so those contexts
        /// are not disposed by it, and logs errors from both the loop and each removal.
        /// </summary>
        public static void BeginRemoveTermFromContextsOnDispose(SipCall term, List<Context> termContexts)
        {
            try
            {
                foreach (var context in termContexts)
                {
                    if (Logs.LogLevel_flag_debug)
                        Logs.WriteToLog(LogModule.ssk, term, LogLevel.Debug,
                            "removing term {0} from context {1} on dispose", term, context);

                    context.BeginRemoveTerm(term, false, ar =>
                    {
                        try { context.EndRemoveTerm(ar); }
                        catch (Exception exc)
                        {
                            Logs.OnException(exc, term, "removing term from context on dispose", stackTrace:true);
                        }
                    });
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, term, "removing term from contexts", stackTrace:true);
            }
            // The list is emptied right after the removals start, not when they finish, and also
            // when the loop threw.
            termContexts.Clear();
        }
        #endregion
    }

}
