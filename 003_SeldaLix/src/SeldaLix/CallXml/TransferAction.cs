using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeldaLix.SIP.MvvmLevel;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// &lt;transfer value="sip:user@host" mode="bridged" ringbacktone="rbt.wav" maxringtime="30s"
	/// maxansweredtime="1h" var="result"/&gt; calls the target (a call leg B, with the attributes
	/// of &lt;call&gt;) and, when B answers, answers the session's call A if needed and bridges A and
	/// B. It goes on when B has failed or ended; the var gets B's release status code.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("transfer")]
	public class TransferAction : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			if (session.GetOptionalAttribute(e, "value") == null || session.GetOptionalAttribute(e, CallAction.attr_terminatorId) != null)
			{
				BeginRouteToTerminators(session, e, op);
				return op;
			}

			var mode = session.GetOptionalAttribute(e, "mode") ?? "bridged";
			var targetUri = SipCallUri.ParseUri(session.GetAttribute(e, "value"));
			var ringbackTone = session.GetOptionalAttribute(e, "ringbacktone");
			var maxRingTime = session.GetOptionalTimeSpanAttribute(e, "maxringtime") ?? session.GetOptionalTimeSpanAttribute(e, "maxtime");
			var maxAnsweredTime = session.GetOptionalTimeSpanAttribute(e, "maxansweredtime");

			BeginBridgedTransferToSingleTarget(op, mode, session.GetOptionalAttribute(e, "proxyDtmf") != "false", false, ringbackTone, session, e, targetUri,
				null, false, null, null, null, true, 0, null, maxAnsweredTime, (int)(maxRingTime?.TotalSeconds ?? 0), null, null, session.GetOptionalAttribute(e, "var"));

			return op;
		}

		/// <summary>
		/// &lt;transfer/&gt; without a target URI routes the call that performaaa authenticated: with
		/// terminatorId to that terminator, else through the items of the originator's routing group
		/// (RoutingGroupViewModel.GetItemsForRouting). A terminator that is not available, whose filters,
		/// limits or rates refuse the call, or whose call fails with a code that is not a hunt-stop code of
		/// the group (408 when no 18x / no answer came within the terminator's 18x / 2xx timeout), passes
		/// the call to the next item; an answered call is released after the terminator's max connected time; "value" then is the CLD to send. When no terminator
		/// takes the call, call A is rejected with the last failure code (503 when none was called).
		/// </summary>
		static void BeginRouteToTerminators(CallXmlSession session, XElement e, Operation op)
		{
			var ssk = session.CallXmlEngine.SSK;
			var callA = session.SipCall;
			var tenantId = callA.Originator?.TenantId ?? session.TenantIdFromSessionCreator ?? "";
			TerminatorViewModel fixedTerminator = null;
			IEnumerator<RoutingGroupItemViewModel> items;
			var terminatorId = session.GetOptionalAttribute(e, CallAction.attr_terminatorId);
			if (!string.IsNullOrEmpty(terminatorId))
			{
				lock (ssk.Terminators.TerminatorsForAllTenants)
					fixedTerminator = ssk.Terminators.TerminatorsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.TerminatorId == terminatorId);
				if (fixedTerminator == null)
					throw new CallXmlException("terminator is not found by ID = " + terminatorId);
				items = new List<RoutingGroupItemViewModel> { null }.GetEnumerator();
			}
			else
			{
				if (callA.Originator == null)
					throw new CallXmlException("current call is not authorized, originator is NULL");
				var routingGroup = MainViewModel.Instance.RoutingGroups.RoutingGroupsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.RoutingGroupId == callA.Originator.RoutingGroupId);
				if (routingGroup == null)
					throw new CallXmlException(string.Format("routing group '{0}' of originator '{1}' is not found", callA.Originator.RoutingGroupId, callA.Originator.OriginatorId));
				items = routingGroup.GetItemsForRouting(callA).GetEnumerator();
			}

			var lastStatus = StatusCode.ServiceUnavailable;
			bool completed = false;
			Action complete = () => { if (!completed) { completed = true; op.DoCallback(); } };
			Action next = null;
			next = () =>
			{
				while (!callA.IsDisposed && items.MoveNext())
				{
					var item = items.Current;
					var terminator = fixedTerminator;
					if (terminator == null)
					{
						var id = item.TerminatorIdForRoutingInRealtime;
						lock (ssk.Terminators.TerminatorsForAllTenants)
							terminator = ssk.Terminators.TerminatorsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.TerminatorId == id);
						if (terminator == null)
						{
							callA.WriteErrorToRoutingBillingLog("terminator '{0}' is not found", id);
							continue;
						}
					}
					if (!terminator.IsAvailableForCallRightNow(session))
						continue;
					var targetUri = terminator.GetTargetUriOrEnumerateNextTerminatorOrReject(session, item, e);
					if (targetUri == null)
						continue;
					callA.WriteToRoutingBillingLog("calling terminator '{0}': {1}", terminator.TerminatorId, targetUri.Value);
					bool failed = false;
					var callB = BeginBridgedTransferToSingleTarget(new Operation(ar => { if (!failed) complete(); }), "bridged", terminator.TransferMode.Contains("proxydtmf"), false,
						terminator.GetRingbackTone(), session, e, targetUri.Value, null, false, null, null, null, false, 0, terminator.LocalSipAddress,
						terminator.MaxConnectedTimeM != null ? TimeSpan.FromMinutes(terminator.MaxConnectedTimeM.Value) : (TimeSpan?)null, terminator._2xxTimeoutS ?? 0, null, exc =>
						{
							failed = true;
							var sife = exc as SessionInitiationFailedException;
							if (sife != null)
								lastStatus = sife.statusCode;
							callA.WriteToRoutingBillingLog("call to terminator '{0}' failed: {1}", terminator.TerminatorId, sife != null ? ((int)sife.statusCode).ToString() : exc?.Message);
							if (sife != null && item != null && item.RoutingGroup.HuntStopSipCodesHS.Contains(sife.statusCode))
								while (items.MoveNext()) { }
							next();
						}, session.GetOptionalAttribute(e, "var"));
					if (callB != null)
						terminator.OnCreatedCallLegB(callB, null);
					// no 18x from the terminator within its 18x timeout: call B fails as timed out (408)
					if (callB != null && terminator._18xTimeoutS != null)
						ssk.DelayedEvents.Add(TimeSpan.FromSeconds(terminator._18xTimeoutS.Value), () =>
						{
							if (!callB.IsDisposed && callB.DateAnswered == null && callB.CallViewModel.CallRingingOrSessionProgressDelay == null)
								callB.FailOutgoingCallOnTimeout();
						});
					return;
				}
				if (!callA.IsDisposed)
				{
					callA.WriteErrorToRoutingBillingLog("no terminator took the call, rejecting it with {0}", (int)lastStatus);
					callA.TerminateSipSessionAndDispose(lastStatus);
				}
				complete();
			};
			next();
		}

		/// <summary>
		/// Creates call leg B to targetUri for the session's call A and bridges them when B answers
		/// (or, without a ringback tone, when B sends 183 with early media);
		/// op completes when B has failed or ended (or when A ends first). Returns B, or null when no
		/// call could be created.
		/// </summary>
		/// <param name="answerCallABeforeCallingB">answer A before B is called (else when B answers)</param>
		/// <param name="ringbackToneFileName">played to A from B's ringing (at once when A is answered) until B answers (relative to the script)</param>
		/// <param name="raiseEvents">raise 'callfailure' and 'answer' in the session for B</param>
		/// <param name="localSipPort">0: the default</param>
		/// <param name="maxRingTimeSec">0: no limit for B's ringing</param>
		/// <param name="callBAnswered">called when B answers</param>
		/// <param name="callBFailed">called when B was not created or failed</param>
		/// <param name="resultVarName">session variable for B's release status code</param>
		public static SipCall BeginBridgedTransferToSingleTarget(Operation op, string mode, bool proxyDtmf, bool answerCallABeforeCallingB,
			string ringbackToneFileName, CallXmlSession session, XElement e, SipCallUri targetUri, string destinationResourceId,
			bool detectRBT_anyways, PayloadType? forcedCodec, PayloadType? desiredCodec, Dictionary<string, string> customHeaders,
			bool raiseEvents, int localSipPort, string localSipAddress, TimeSpan? maxAnsweredTime, int maxRingTimeSec,
			Action<SipCall> callBAnswered, Action<Exception> callBFailed, string resultVarName)
		{
			if (mode != "bridged")
			{
				throw new CallXmlException(string.Format("transfer mode '{0}' is not supported", mode));
			}

			var ssk = session.CallXmlEngine.SSK;
			var callA = session.SipCall;
			callA.AssertIsNotDisposed();
			bool ended = false;
			bool callBAnsweredFlag = false;
			bool playingRingbackTone = false;
			Context context = null;
			SipCall callB = null;

			Action<int?> end = statusCode =>
			{
				if (ended)
				{
					return;
				}
				ended = true;
				if (resultVarName != null && statusCode != null)
				{
					session.SetVariable(resultVarName, statusCode.Value.ToString());
				}
				if (context != null && !context.IsDisposed)
				{
					context.Dispose();
				}
				op.DoCallback();
			};

			if (answerCallABeforeCallingB && !callA.CallIsAnswered)
			{
				callA.BeginAnswer(null, null, null, PayloadType.Unknown, 0, null, false, 0, 0, null, ar =>
				{
					try
					{
						callA.EndAnswer(ar);
					}
					catch (Exception exc)
					{
						session.OnException(exc, "answering call A for transfer");
					}
				});
			}

			Action startRingbackTone = () =>
			{
				playingRingbackTone = true;
				callA.BeginPlayAnnouncement(new PlayerDescription()
				{
					FileNamesOrTtsText = Path.Combine(session.CurrentRootNodeCallXmlLocationLocalPath ?? "", ringbackToneFileName),
					RepeatCount = 1000
				}, exc =>
				{
					if (exc != null)
					{
						session.OnException(exc, "playing ringback tone");
					}
				});
			};
			// an answered call A hears the tone at once, an unanswered one from B's first 180 / 183
			if (!string.IsNullOrEmpty(ringbackToneFileName) && callA.CallIsAnswered)
			{
				startRingbackTone();
			}

			Action bridge = () =>
			{
				if (context != null)
				{
					return;
				}
				context = ssk.CreateContextInternal();
				context.ProxyDtmf = proxyDtmf;
				callA.BeginAddToContext(context, MediaDirection.Both);
				callB.BeginAddToContext(context, MediaDirection.Both);
			};

			callB = session.TryBeginCreateOutgoingCall(targetUri, e, destinationResourceId, exc =>
			{
				try
				{
					if (playingRingbackTone)
					{
						playingRingbackTone = false;
						if (!callA.IsDisposed)
						{
							callA.BeginStopAnnouncement();
						}
					}

					if (exc != null)
					{
						exc = Logs.GetInnerException(exc);
						int? statusCode = null;
						if (exc is SessionInitiationFailedException sife)
						{
							statusCode = (int)sife.statusCode;
							if (raiseEvents)
							{
								session.SetVariable("lastError", statusCode.ToString());
								session.RaiseEvent("callfailure", statusCode.ToString());
							}
						}
						else
						{
							Logs.OnException(exc, session, "transferring call to " + targetUri);
						}
						callBFailed?.Invoke(exc);
						end(statusCode);
						return;
					}

					callBAnsweredFlag = true;
					if (callA.IsDisposed)
					{
						callB.ReleaseAndDispose(null);
						return;
					}
					if (!callA.CallIsAnswered)
					{
						callA.BeginAnswer(null, null, null, PayloadType.Unknown, 0, null, false, 0, 0, null, ar =>
						{
							try
							{
								callA.EndAnswer(ar);
							}
							catch (Exception exc2)
							{
								session.OnException(exc2, "answering call A for transfer");
							}
						});
					}
					bridge();

					if (maxAnsweredTime != null)
					{
						ssk.DelayedEvents.Add(maxAnsweredTime.Value, () =>
						{
							if (!callB.IsDisposed)
							{
								callB.ReleaseAndDispose(null);
							}
						});
					}

					if (raiseEvents)
					{
						session.RaiseEvent("answer");
					}
					callBAnswered?.Invoke(callB);
				}
				catch (Exception exc3)
				{
					Logs.OnException(exc3, session, "handling transfer call B result");
				}
			}, customHeaders, detectRBT_anyways, forcedCodec, desiredCodec, null, null, localSipAddress, localSipPort == 0 ? (int?)null : localSipPort);

			if (callB == null)
			{
				if (!ended)
				{
					callBFailed?.Invoke(null);
					end(null);
				}
				return null;
			}

			session.SipCall_LegB = callB;

			// B's ringing reaches unanswered A: with a ringback tone A gets 183 and the tone from B's
			// first 180 / 183; else B's 180 as 180, and B's 183 as 183 with B's early media bridged
			callB.ReceivedProvisionalResponse += (status, headers) =>
			{
				if (((int)status != 180 && status != StatusCode.SessionProgress) || callA.IsDisposed || callA.CallIsAnswered || playingRingbackTone || callBAnsweredFlag)
				{
					return;
				}
				try
				{
					if (!string.IsNullOrEmpty(ringbackToneFileName))
					{
						callA.AnswerToInitialOfferWithEarlyMedia(null, null, null, null, StatusCode.SessionProgress, null, () => { });
						startRingbackTone();
						return;
					}
					callA.AnswerToInitialOfferWithEarlyMedia(null, null, null, null, status, null, () => { });
					if (status == StatusCode.SessionProgress)
					{
						bridge();
					}
				}
				catch (Exception exc)
				{
					Logs.OnException(exc, session, "passing call B's " + (int)status + " to call A");
				}
			};

			callB.Disposed += () =>
			{
				if (callBAnsweredFlag)
				{
					end((int)callB.SipReleaseCause);
				}
			};

			callA.Disposed += () =>
			{
				if (!callB.IsDisposed)
				{
					callB.ReleaseAndDispose(null);
				}
				end(null);
			};

			if (maxRingTimeSec > 0)
			{
				ssk.DelayedEvents.Add(TimeSpan.FromSeconds(maxRingTimeSec), () =>
				{
					if (callBAnsweredFlag || callB.IsDisposed)
					{
						return;
					}
					callB.ReleaseAndDispose(null);
					if (raiseEvents)
					{
						session.RaiseEvent("maxringtime");
					}
					callBFailed?.Invoke(new SessionInitiationFailedException((StatusCode)408, "Request Timeout", null));
					end((int)StatusCode.RequestTerminated);
				});
			}

			return callB;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
