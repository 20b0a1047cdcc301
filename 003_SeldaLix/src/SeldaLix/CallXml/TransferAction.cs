using System;
using System.Collections.Generic;
using System.IO;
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
		/// Creates call leg B to targetUri for the session's call A and bridges them when B answers;
		/// op completes when B has failed or ended (or when A ends first). Returns B, or null when no
		/// call could be created.
		/// </summary>
		/// <param name="answerCallABeforeCallingB">answer A before B is called (else when B answers)</param>
		/// <param name="ringbackToneFileName">played to A until B answers (relative to the script)</param>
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

			if (!string.IsNullOrEmpty(ringbackToneFileName))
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
			}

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
					context = ssk.CreateContextInternal();
					context.ProxyDtmf = proxyDtmf;
					callA.BeginAddToContext(context, MediaDirection.Both);
					callB.BeginAddToContext(context, MediaDirection.Both);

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
					end(487);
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
