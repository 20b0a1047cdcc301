/*
 * Implements the CallXML "performaaa" element, which works out which originator a SIP call belongs
 * to and prepares the session for routing and billing. A plain call queues the matching work onto
 * the GUI/CDR thread and returns an unfinished operation. The queued work tries DID forwarding,
 * then UAC registration, then the optional retail caller-ID and called-ID-plus-PIN checks, then
 * caller IP with tech prefix, SIP auth user, the DID table and a test-call header; a call that
 * matches none of them is rejected as Unauthorized. Once an originator is found, its availability
 * and rating are checked, session variables are set, and either its own script runs or the balance
 * and remaining-time prompts play before the operation completes. A performaaa element that
 * carries a pinCode or destinationNumber attribute only stores that value in the
 * AuthenticateByPinCodeOperation held on the session, where the prompt callbacks read it.
 */
using SeldaLix.Softswitch;
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace SeldaLix.CallXml
{
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction("performaaa")]
	public class PerformAaaAction : CallXmlAction
	{
		#region String constants
		/// <summary>
		/// When either attribute is present, BeginExecute treats the element as a value hand-off
		/// for a pending prompt rather than as a new authentication.
		/// </summary>
		public const string attr_pinCode = "pinCode";
		public const string attr_destinationNumber = "destinationNumber";

		/// <summary>
		/// Names of child elements of the performaaa element. BeginExecuteInnerElement runs each
		/// one's nodes and throws if the child is missing.
		/// </summary>
		public const string innerElement_enterPinCode = "enterPinCode";
		public const string innerElement_badPinCode = "badPinCode";
		public const string innerElement_enterDestinationNumber = "enterDestinationNumber";
		public const string innerElement_playBalance = "playBalance";
		/// <summary>
		/// Session variable names read by the playBalance and playRemainingTime prompts. Their
		/// values have spaces replaced by ';'.
		/// </summary>
		public const string innerElement_playBalance_balanceVariableName = "balance";
		public const string innerElement_playRemainingTime = "playRemainingTime";
		public const string innerElement_playRemainingTime_remainingTimeVariableName = "remainingTime";
		public const string innerElement_playOutOfBalance = "playOutOfBalance";
		#endregion

		/// <summary>
		/// State shared across prompt round trips while a caller enters a PIN or a destination
		/// number. It lives in session.PerformAAA_AuthenticateByPinCodeOperation. The nested
		/// performaaa calls write to it, and the prompt callbacks read from it.
		/// </summary>
		public class AuthenticateByPinCodeOperation
		{
			public PerformAaaAction MainPerformAaaAction;
			/// <summary>
			/// The outer operation whose completion waits until the prompts finish. The callbacks
			/// complete this one, not the operation of a nested value hand-off.
			/// </summary>
			public Operation MainPerformAaaOperation;
			/// <summary>
			/// The parent originator found by called ID. Its ThisAndChildOriginators entries are
			/// the candidates for a PIN match. It stays null in the CLI-based destination-number
			/// flow.
			/// </summary>
			public OriginatorViewModel AuthenticatedOriginatorByCalledId;
			/// <summary>
			/// Filled by a nested call that carries pinCode, and null until then.
			/// </summary>
			public string EnteredPinCode;
			public string EnteredDestinationNumber;
		}

		/// <summary>
		/// Returns after storing a prompt value, or after queueing authentication onto the GUI/CDR
		/// thread. In the queueing case the returned operation completes later, through
		/// AfterAuthenticationCommonProcedure3. Exceptions thrown before the work is queued
		/// complete it with the exception.
		/// </summary>
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var sipCall = session.SipCall;
			try
			{
				// Check whether pinCode attribute is specified
				var pinCode = session.GetOptionalAttribute(e, attr_pinCode);
				// pinCode is checked first, so when both attributes are present destinationNumber
				// is ignored.
				if (pinCode != null)
				{
					// A value is only accepted while a prompt flow set up by this action is
					// pending. Without one, this throws and the catch completes the operation with
					// the error.
					if (session.PerformAAA_AuthenticateByPinCodeOperation == null)
						throw new Exception("session.PerformAAA_AuthenticateByPinCodeOperation is null when authenticating by pin code");
					sipCall.WriteToRoutingBillingLog("IVR: entered PIN code");
					session.PerformAAA_AuthenticateByPinCodeOperation.EnteredPinCode = pinCode;
					// Completed at once because the stored value is consumed later, by the
					// callback of the prompt that ran this element.
					op.completedSynchronously = true;
					op.DoCallback();
					return op;
				}

				var destinationNumber = session.GetOptionalAttribute(e, attr_destinationNumber);
				if (destinationNumber != null)
				{
					if (session.PerformAAA_AuthenticateByPinCodeOperation == null)
						throw new Exception("session.PerformAAA_AuthenticateByPinCodeOperation is null when entered destination number");
					sipCall.WriteToRoutingBillingLog("IVR: entered destination number '{0}'", destinationNumber);
					session.PerformAAA_AuthenticateByPinCodeOperation.EnteredDestinationNumber = destinationNumber;
					op.completedSynchronously = true;
					op.DoCallback();
					return op;
				}

				// Read on the calling thread and captured by the queued lambda below.
				var callerIpAddress = sipCall.CallerIpAddress;
				var calledId = sipCall.CalledId.User;
				var callerId = sipCall.CallerId.User;
				var originators = session.CallXmlEngine.SSK.Originators;
				if (originators == null)
					throw new CallXmlException("origiantors are not initialized in current software product operation mode");

				sipCall.WriteToRoutingBillingLog("performing authentication: CLI = '{0}', CLD = '{1}', caller IP = '{2}'", callerId, calledId, callerIpAddress);

				// Measures the queue wait of the lambda. A wait over 1000 ms is logged as a
				// warning; otherwise the delay is logged only at debug level.
				var sw = Stopwatch.StartNew();

				// Due to possible deadlocks we have to return from this function as fast as possible (because SIPSorcery library calls us inside lock(SyncRoot))
				sipCall.SSK.MainViewModel.TryBeginInvokeInGuiThread(() =>
				{
					var timeInQueue = sw.Elapsed;
					var t = timeInQueue.TotalMilliseconds;
					if (t > 1000)
						Logs.WriteToLog(LogModule.ssk, sipCall, LogLevel.Warning, "GUI/CDR thread queue overload: delay = {0:0.00}ms", t);
					else
						if (Logs.LogLevel_flag_debug)
						Logs.WriteToLog(LogModule.ssk, sipCall, LogLevel.Debug, "performing authentication in GUI/CDR thread after {0:0.00}ms delay in queue", t);

					// The strategies run in order and the first one that yields an originator
					// returns at once, so later strategies are not tried.
					OriginatorViewModel authenticatedOriginator;

					// Authenticate by called id?
					authenticatedOriginator = originators.AuthenticateByDidForwardModeAuthCalledId(calledId);
					if (authenticatedOriginator != null)
					{
						sipCall.WriteToRoutingBillingLog("authenticated originator '{0}' by called ID '{1}', using DID forwarding mode", authenticatedOriginator, calledId);
						// Passing true for didForwardingMode suppresses the balance and
						// remaining-time prompts later on.
						AfterAuthenticationCommonProcedure(session, e, op, authenticatedOriginator, null, true);
						return;
					}

					// Authenticate by called id?
					authenticatedOriginator = session.CallXmlEngine.SSK.Originators.AuthenticateByUacRegistrationMode(calledId);
					if (authenticatedOriginator != null)
					{
						sipCall.WriteToRoutingBillingLog("authenticated originator '{0}' by called ID '{1}', UAC registration mode", authenticatedOriginator, calledId);
						AfterAuthenticationCommonProcedure(session, e, op, authenticatedOriginator, null, false);
						return;
					}

#region VoipRetail features
					// A CLI match authenticates only when the called ID equals the originator's
					// AuthCalledId or its parent's. A CLI match with any other CLD is rejected
					// right away, and no later strategy is tried.
					if (ProductInfo.EnableVoipRetailFeatures)
					{
						var authenticatedOriginatorByCLI = session.CallXmlEngine.SSK.Originators.AuthenticateByCallerId(callerId);
						if (authenticatedOriginatorByCLI != null)
						{
							sipCall.WriteToRoutingBillingLog("found originator '{0}' by CLI '{1}'", authenticatedOriginatorByCLI.OriginatorId, callerId);
							if (authenticatedOriginatorByCLI.AuthCalledId == calledId || (authenticatedOriginatorByCLI.ParentOriginator != null && authenticatedOriginatorByCLI.ParentOriginator.AuthCalledId == calledId))
							{
								session.SetVariable("language", authenticatedOriginatorByCLI.Language);

								// Set up before the prompt runs, so the nested performaaa with
								// destinationNumber has somewhere to store its value. No PIN is
								// asked in this flow.
								session.PerformAAA_AuthenticateByPinCodeOperation = new AuthenticateByPinCodeOperation() { MainPerformAaaAction = this, MainPerformAaaOperation = op };
								// SSK is already enqueued into GUI/CDR processor by TryBeginInvokeInGuiThread
								// because there's simple execution here -> no need to enqueue into GUI/CDR Processor
								StaticObjects.Processor.Enqueue(() =>
								{
									// After the prompt, the originator found by CLI is kept. The
									// entered number comes from session state, and the operation
									// to complete is the stored outer one.
									BeginExecuteInnerElement(session, e, innerElement_enterDestinationNumber, ar2 =>
									{
										session.EndExecuteNodes(ar2);
										AfterAuthenticationCommonProcedure(session, e, session.PerformAAA_AuthenticateByPinCodeOperation.MainPerformAaaOperation, authenticatedOriginatorByCLI, session.PerformAAA_AuthenticateByPinCodeOperation.EnteredDestinationNumber, false);
									});
								}, false);
								return;
							}
							else
							{
								// The rejection runs on the processor queue. IsDisposed is checked
								// because the call may already be gone by the time it runs.
								StaticObjects.Processor.Enqueue(() =>
									{
										sipCall.WriteErrorToRoutingBillingLog("could not authenticate call: CLD does not match, rejecting call");
										if (!sipCall.IsDisposed)
											sipCall.TerminateSipSessionAndDispose(StatusCode.Unauthorized);
									}, false);
								return;
							}
						}

						// Authenticate by pin only? (i.e. by CLD + PIN) (we don't have a 'CLI', it's an IVR mode when user dials via UAC and calls to a pstn number)
						var authenticatedOriginatorByCalledId = session.CallXmlEngine.SSK.Originators.BeginAuthenticateByCalledIdAndPinCode(calledId);
						// This lookup yields the parent originator found by the CLD. The PIN
						// itself is checked later, in BeginExecuteInnerElement_enterPinCode, or
						// skipped when the parent has no AuthPIN.
						if (authenticatedOriginatorByCalledId != null)
						{
							StaticObjects.Processor.Enqueue(() => // no need for GUI thread because it doesn't matter (inside this if(EnableVoipRetailFeatures)), and it's faster
							{
								sipCall.WriteToRoutingBillingLog("authenticating by PIN code. parent originator is '{0}' (found by called ID '{1}')", authenticatedOriginatorByCalledId.OriginatorId, calledId);
								session.SetVariable("language", authenticatedOriginatorByCalledId.Language);
								BeginAuthenticateByPinCode(session, e, op, authenticatedOriginatorByCalledId);
							}, false);
							return;
						}
					}
#endregion

					// next goes ip/prefix based originator authentication

					// get this not on a common authenticator function, but here, because we need && set additional variables
					var authenticatedOriginatorByCallerIpAddressAndTechPrefix = session.CallXmlEngine.SSK.Originators.AuthenticateByCallerIpAddressAndTechPrefix(callerIpAddress, calledId);
					// A match here is not final. The DID step below can still replace it, and the
					// auth-user and test-header steps run only when it is null.
					if (authenticatedOriginatorByCallerIpAddressAndTechPrefix != null)
					{
						sipCall.WriteToRoutingBillingLog("authenticated originator '{0}' by caller IP address '{1}' and tech. prefix '{2}' (CLD = '{3}')", authenticatedOriginatorByCallerIpAddressAndTechPrefix, callerIpAddress, authenticatedOriginatorByCallerIpAddressAndTechPrefix.TechPrefix, calledId);
						if (!string.IsNullOrEmpty(authenticatedOriginatorByCallerIpAddressAndTechPrefix.TechPrefix))
						{
							// This value must be used instead of SipCall.CalledId.User starting here in any sip op/action of callxml session
							var calledId2 = calledId.Substring(authenticatedOriginatorByCallerIpAddressAndTechPrefix.TechPrefix.Length);
							session.SetVariable("calledId", calledId2);
						}
					}
					else
					{
						sipCall.WriteToRoutingBillingLog("could not authenticate originator by caller IP address '{0}' and tech. prefix for CLD '{1}'", callerIpAddress, calledId);
					}

					// get this not on a common authenticator function, but here, because we need && set additional variable
					if (authenticatedOriginatorByCallerIpAddressAndTechPrefix == null && !string.IsNullOrEmpty(sipCall.AuthorizedUserNameOfIncomingCall))
					{
						// Tried only when the IP/prefix match failed and the incoming call carried
						// an authorized user name. AuthorizedCredential is assigned even when the
						// lookup returns null.
						var credential = session.CallXmlEngine.SSK.Originators.AuthenticateBySipAuthUser(sipCall.AuthorizedUserNameOfIncomingCall);
						authenticatedOriginatorByCallerIpAddressAndTechPrefix = credential != null ? credential.Originator : null;
						sipCall.AuthorizedCredential = credential;
						if (authenticatedOriginatorByCallerIpAddressAndTechPrefix != null)
							sipCall.WriteToRoutingBillingLog("authenticated originator '{0}' by auth. user '{1}'", authenticatedOriginatorByCallerIpAddressAndTechPrefix, sipCall.AuthorizedUserNameOfIncomingCall);
						else
							sipCall.WriteToRoutingBillingLog("could not authenticate originator by auth. user '{0}'", sipCall.AuthorizedUserNameOfIncomingCall);
					}

					// Authenticate by DID?
					if (session.CallXmlEngine.SSK.DIDs.DIDsCount > 0)
					{
						AuthUserCredential _authorizedCredentialByCallerIpAddressAndCldCombination;
						OriginatorViewModel _authenticatedOriginatorByCallerIpAddressAndCldCombination;
						TerminatorViewModel _authenticatedTerminatorByCallerIpAddressAndCldCombination;
						DIDViewModel _didPassedAuthByCallerIpAddressAndCldCombination;
						// Runs whenever any DIDs exist, even after an earlier match. When the
						// terminator, originator and DID are all enabled, it replaces the
						// originator and forwards the call to the DID's user with the CLD
						// unchanged. A disabled entry is only logged, which leaves any earlier
						// match in place.
						if (session.CallXmlEngine.SSK.DIDs.Authenticate(callerIpAddress, calledId, out _authorizedCredentialByCallerIpAddressAndCldCombination, out _authenticatedOriginatorByCallerIpAddressAndCldCombination, out _authenticatedTerminatorByCallerIpAddressAndCldCombination, out _didPassedAuthByCallerIpAddressAndCldCombination))
						{
							if (!_authenticatedTerminatorByCallerIpAddressAndCldCombination.Enabled)
								sipCall.WriteErrorToRoutingBillingLog("could not authenticate DID call from terminator '{0}', originator '{1}' user '{2}': terminator is disabled", _authenticatedTerminatorByCallerIpAddressAndCldCombination.TerminatorId, _authenticatedOriginatorByCallerIpAddressAndCldCombination.OriginatorId, _authorizedCredentialByCallerIpAddressAndCldCombination.User);
							else
								if (!_authenticatedOriginatorByCallerIpAddressAndCldCombination.Enabled)
								sipCall.WriteErrorToRoutingBillingLog("could not authenticate DID call from terminator '{0}', originator '{1}' user '{2}': originator is disabled", _authenticatedTerminatorByCallerIpAddressAndCldCombination.TerminatorId, _authenticatedOriginatorByCallerIpAddressAndCldCombination.OriginatorId, _authorizedCredentialByCallerIpAddressAndCldCombination.User);
							else
								if (!_didPassedAuthByCallerIpAddressAndCldCombination.Enabled)
								sipCall.WriteErrorToRoutingBillingLog("could not authenticate DID call from terminator '{0}', originator '{1}' user '{2}': DID is disabled", _authenticatedTerminatorByCallerIpAddressAndCldCombination.TerminatorId, _authenticatedOriginatorByCallerIpAddressAndCldCombination.OriginatorId, _authorizedCredentialByCallerIpAddressAndCldCombination.User);
							else
							{
								authenticatedOriginatorByCallerIpAddressAndTechPrefix = _authenticatedOriginatorByCallerIpAddressAndCldCombination;
								sipCall.DestinationOriginatorAccountForVoipCall = _authorizedCredentialByCallerIpAddressAndCldCombination; // forward to that user
								sipCall.DestinationOriginatorAccountForVoipCall_DontChangeCLD = true; // don't change CLD
								sipCall.WriteToRoutingBillingLog("authenticated DID call from terminator '{0}', forwarding to originator '{1}' user '{2}'", _authenticatedTerminatorByCallerIpAddressAndCldCombination.TerminatorId, _authenticatedOriginatorByCallerIpAddressAndCldCombination.OriginatorId, _authorizedCredentialByCallerIpAddressAndCldCombination.User);
							}
						}
					}

					// performing
					if (authenticatedOriginatorByCallerIpAddressAndTechPrefix == null)
					{
						// Is it a test call from the softswitch?
						var testCallFromHeader = sipCall.IncomingCallRequestHeaders["TestCallFrom"];
						// The TestCallFrom header is consulted only as a last resort, after every
						// other strategy has left the originator null.
						if (!string.IsNullOrEmpty(testCallFromHeader))
						{
							authenticatedOriginatorByCallerIpAddressAndTechPrefix = session.CallXmlEngine.SSK.Originators.AuthenticateByTestCallFromHeader(testCallFromHeader);
							if (authenticatedOriginatorByCallerIpAddressAndTechPrefix != null)
								sipCall.WriteToRoutingBillingLog("authenticated originator '{0}' - test call from the softswitch", authenticatedOriginatorByCallerIpAddressAndTechPrefix.OriginatorId);
						}
					}

					// When nothing matched, the call is torn down with 401 on the processor queue,
					// and this path does not complete the operation.
					if (authenticatedOriginatorByCallerIpAddressAndTechPrefix == null)
					{
						sipCall.WriteErrorToRoutingBillingLog("could not authenticate call, rejecting call");
						StaticObjects.Processor.Enqueue(new Action(() =>
						{
							if (!sipCall.IsDisposed)
								sipCall.TerminateSipSessionAndDispose(StatusCode.Unauthorized);
						}), false);
						return;
					}

					// Reached with the result of the IP/prefix, auth-user, DID or test-header
					// step, always with didForwardingMode false.
					AfterAuthenticationCommonProcedure(session, e, op, authenticatedOriginatorByCallerIpAddressAndTechPrefix, null, false);
				}, true);
			}
			catch (Exception ex2)
			{
				// Catches only failures raised before the lambda was queued. Errors inside the
				// lambda are not routed here.
				sipCall.WriteErrorToRoutingBillingLog("error when authenticating: " + ex2.Message);
				op.DoCallbackWithException(ex2);
			}
			return op;
		}

		/// <summary>
		/// Runs on the processor queue and does nothing if the call is already disposed. It checks
		/// availability, applies number translations and rating, and sets the originatorId,
		/// tenantId, optional var and balance variables. Then it either runs the originator's own
		/// script or goes through the optional prompts to completion.
		/// customDestinationNumberFromCallingCardIVR carries the number entered at the IVR, and is
		/// null otherwise.
		/// </summary>
		void AfterAuthenticationCommonProcedure(CallXmlSession session,
			XElement e,
			Operation op,
			OriginatorViewModel authenticatedOriginator,
			string customDestinationNumberFromCallingCardIVR,
			bool didForwardingMode)
		{
			// SSK is already enqueued into GUI/CDR processor
			// because there's simple execution here -> no need to enqueue into GUI/CDR Processor
			StaticObjects.Processor.Enqueue(() =>
			{
				var sipCall = session.SipCall;
				if (sipCall.IsDisposed)
					return;
				try
				{
					// When availability fails, the caller hears the out-of-balance prompt and then
					// gets 603 Declined. That happens only if this flag comes back true and the
					// service plan has PlayOutOfBalanceIVR set; every other refusal gets an
					// immediate 503.
					bool tryToPlaySomeIvrOnLowBalance; // only true when is becauseof decreased account
					if (!authenticatedOriginator.IsAvailableForCallRightNow(sipCall, session, out tryToPlaySomeIvrOnLowBalance)) // because of simultaneous call limit, etc.
					{
						authenticatedOriginator.OnRejectingCall(sipCall);
						Logs.WriteToLog(LogModule.callxml, session, LogLevel.Info, "rejecting call: originator {0} is not available for this new call", authenticatedOriginator);
						if (tryToPlaySomeIvrOnLowBalance && authenticatedOriginator.ServicePlan != null && authenticatedOriginator.ServicePlan.PlayOutOfBalanceIVR)
							BeginExecuteInnerElement_playOutOfBalance(session, e);
						else
							sipCall.TerminateSipSessionAndDispose(StatusCode.ServiceUnavailable);
						return;
					}

					// Produced by the rating step. It decides whether the balance and
					// remaining-time prompts play.
					ServicePlanViewModel servicePlan;
					// 2. Call: rates, number translations, etc.
					if (!authenticatedOriginator.OnAuthenticatedCall_ApplyNumberTranslationsAndAssignRate(sipCall, customDestinationNumberFromCallingCardIVR, didForwardingMode, out servicePlan))
					{
						authenticatedOriginator.OnRejectingCall(sipCall);
						Logs.WriteToLog(LogModule.callxml, session, LogLevel.Info, "rejecting call: originator {0} could not authenticate this new call", authenticatedOriginator);
						sipCall.TerminateSipSessionAndDispose(StatusCode.ServiceUnavailable);
						return;
					}

					// Set variable 'originatorId'
					string variableName = session.GetOptionalAttribute(e, "var");
					// The optional var attribute names an extra variable that also receives the
					// originator ID.
					if (!string.IsNullOrEmpty(variableName))
						session.SetVariable(variableName, authenticatedOriginator.OriginatorId);

					session.SetVariable("originatorId", authenticatedOriginator.OriginatorId);
					session.SetVariable("tenantId", authenticatedOriginator.TenantId);

					// initialize 
					PlayBalance_SetVariables(session, authenticatedOriginator);

					// A script with at least one child element takes over. The callback here only
					// ends the node execution and does not run the prompt chain.
					if (authenticatedOriginator.CallxmlScript != null && authenticatedOriginator.CallxmlScript.HasElements)
					{
						sipCall.WriteToRoutingBillingLog("executing originator's CallXML script, type {0}", authenticatedOriginator.CallxmlScriptType);
						if (Logs.LogLevel_flag_debug)
							Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "executing originator's CallXML script: {0}", authenticatedOriginator.CallxmlScript);
						session.ExecuteNodes(authenticatedOriginator.CallxmlScript, session.CurrentRootNodeCallXmlLocationLocalPath, (ar) =>
						{
							if (Logs.LogLevel_flag_debug)
								Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "executed originator script");
							session.EndExecuteNodes(ar);
						}, true);
					}
					else
					{
						// The balance prompt plays only when the plan asks for it, the call is not
						// DID-forwarded and it has no destination originator account. The
						// remaining-time step follows through the callback either way.
						if (servicePlan != null && servicePlan.PlayBalanceIVR && !didForwardingMode && sipCall.DestinationOriginatorAccountForVoipCall == null)
							BeginExecuteInnerElement_playBalance(session, e, () => AfterAuthenticationCommonProcedure2(session, e, op, authenticatedOriginator, didForwardingMode, servicePlan));
						else
							AfterAuthenticationCommonProcedure2(session, e, op, authenticatedOriginator, didForwardingMode, servicePlan);
					}
				}
				catch (Exception ex)
				{
					// Any failure in the checks or the script start rejects the call with 503,
					// unless the call is already disposed.
					Logs.OnException(ex, session, "after authentication procedure dfger85", true);
					if (!sipCall.IsDisposed)
					{
						authenticatedOriginator.OnRejectingCall(sipCall);
						Logs.WriteToLog(LogModule.callxml, session, LogLevel.Info, "rejecting call because of error: {0}", ex.Message);
						sipCall.TerminateSipSessionAndDispose(StatusCode.ServiceUnavailable);
					}
				}
			}, false);
		}

		/// <summary>
		/// Applies the same conditions as the balance prompt, this time to the remaining-time
		/// prompt. Either branch ends in AfterAuthenticationCommonProcedure3.
		/// </summary>
		void AfterAuthenticationCommonProcedure2(CallXmlSession session,
			XElement e,
			Operation op,
			OriginatorViewModel authenticatedOriginator,
			bool didForwardingMode,
			ServicePlanViewModel sp)
		{
			if (sp != null && sp.PlayRemainingTimeIVR && !didForwardingMode && session.SipCall.DestinationOriginatorAccountForVoipCall == null)
				BeginExecuteInnerElement_playRemainingTime(session, e, () => AfterAuthenticationCommonProcedure3(op));
			else
				AfterAuthenticationCommonProcedure3(op);
		}

		/// <summary>
		/// The completion point of the prompt path. It completes the outer operation so that
		/// EndExecute can return.
		/// </summary>
		void AfterAuthenticationCommonProcedure3(Operation op)
		{
			op.DoCallback();
		}

		/// <summary>
		/// Begin authentication when PinCode is required, for case when CLD */* can be used as a login.
		/// </summary>
		void BeginAuthenticateByPinCode(CallXmlSession session, XElement e, Operation op, OriginatorViewModel authenticatedOriginatorByCalledId)
		{
			// With no AuthPIN configured on the parent, the called-ID match alone authenticates
			// it.
			if (string.IsNullOrEmpty(authenticatedOriginatorByCalledId.AuthPIN))
			{
				AfterAuthenticationCommonProcedure(session, e, op, authenticatedOriginatorByCalledId, null, false);
				return;
			}
			Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "authenticating call by PIN code. authenticatedOriginatorByCalledId = {0}", authenticatedOriginatorByCalledId);
			// Stored before the prompt plays, so the nested pinCode and destinationNumber
			// hand-offs can find the outer operation.
			session.PerformAAA_AuthenticateByPinCodeOperation = new AuthenticateByPinCodeOperation()
			{
				MainPerformAaaAction = this,
				MainPerformAaaOperation = op,
				AuthenticatedOriginatorByCalledId = authenticatedOriginatorByCalledId,
			};
			BeginExecuteInnerElement_enterPinCode(session, e, authenticatedOriginatorByCalledId);
		}

		/// <summary>
		/// Plays enterPinCode, then looks for the first originator in ThisAndChildOriginators whose
		/// non-empty AuthPIN equals the stored PIN. A miss plays badPinCode and calls this method
		/// again. A hit plays enterDestinationNumber and passes the entered number on.
		/// </summary>
		void BeginExecuteInnerElement_enterPinCode(CallXmlSession session, XElement e, OriginatorViewModel authenticatedOriginatorByCalledId)
		{
			BeginExecuteInnerElement(session, e, innerElement_enterPinCode, ar =>
			{
				session.EndExecuteNodes(ar);
				// Empty AuthPIN values are excluded, so a PIN that was never entered (still null)
				// cannot match anyone.
				var authenticatedOriginator = authenticatedOriginatorByCalledId.ThisAndChildOriginators.FirstOrDefault(x => !string.IsNullOrEmpty(x.AuthPIN) && x.AuthPIN == session.PerformAAA_AuthenticateByPinCodeOperation.EnteredPinCode);
				if (authenticatedOriginator == null)
				{
					Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "authenticating call by PIN code failed. authenticatedOriginatorByCalledId = {0}", authenticatedOriginatorByCalledId);
					BeginExecuteInnerElement(session, e, innerElement_badPinCode, ar2 =>
					{
						session.EndExecuteNodes(ar2);
						BeginExecuteInnerElement_enterPinCode(session, e, authenticatedOriginatorByCalledId);
					});
					return;
				}
				Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "authenticated call by PIN code. authenticatedOriginator = {0}, authenticatedOriginatorByCalledId = {1}", authenticatedOriginator, authenticatedOriginatorByCalledId);
				BeginExecuteInnerElement(session, e, innerElement_enterDestinationNumber, ar2 =>
				{
					session.EndExecuteNodes(ar2);
					// The operation comes from session state, which holds the outer operation
					// stored by BeginAuthenticateByPinCode.
					AfterAuthenticationCommonProcedure(session, e, session.PerformAAA_AuthenticateByPinCodeOperation.MainPerformAaaOperation, authenticatedOriginator, session.PerformAAA_AuthenticateByPinCodeOperation.EnteredDestinationNumber, false);
				});
			});
		}

		/// <summary>
		/// Finds the first direct child with that name and runs its nodes in this session with the
		/// given callback.
		/// </summary>
		void BeginExecuteInnerElement(CallXmlSession session, XElement e, string elementName, AsyncCallback userCallback)
		{
			var x = e.Element(elementName);
			if (x == null)
				throw new CallXmlException(string.Format("Inner element '{0}' is not found in '{1}'", elementName, e));
			session.ExecuteNodes(x, session.CurrentRootNodeCallXmlLocationLocalPath, userCallback, true);
		}

		void BeginExecuteInnerElement_playBalance(CallXmlSession session, XElement e, Action cb)
		{
			// When _proxyInprocessPoint is null, a 183 Session Progress with early media is sent
			// first, so the prompt can play before the call is answered.
			if (session.SipCall._proxyInprocessPoint == null)
				session.SipCall.AnswerToInitialOfferWithEarlyMedia(null, null, null, null, StatusCode.SessionProgress, null, () => { });

			// The variables are set again here, this time from session.SipCall.Originator.
			PlayBalance_SetVariables(session, session.SipCall.Originator);

			BeginExecuteInnerElement(session, e, innerElement_playBalance, ar =>
			{
				session.EndExecuteNodes(ar);
				cb();
			});
		}

		/// <summary>
		/// For example, a balance of 12.5 gives "twelve dollars fifty cents", stored as
		/// "twelve;dollars;fifty;cents". The language variable is also set from the originator.
		/// </summary>
		void PlayBalance_SetVariables(CallXmlSession session, OriginatorViewModel originator)
		{
			// get the balance as text
			var balanceStr = NumberToTextProcedures.DollarCentsNonNegativeBalanceToText(originator.Balance);
			// replace ' ' with ';' because RestServiceClientAction is using WebHelper.Create_PostChunkedAndGetResponse -> StrUtils.SplitIntoTokens(s, ' ', '\"') -> splits '100 dollars' into ['100', 'dollars']
			balanceStr = balanceStr.Replace(' ', ';');
			if (Logs.LogLevel_flag_debug)
				Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "@BeginExecuteInnerElement_playBalance: balanceString = {0}", balanceStr);
			session.SetVariable(innerElement_playBalance_balanceVariableName, balanceStr);
			session.SetVariable("language", originator.Language);
		}

		void BeginExecuteInnerElement_playRemainingTime(CallXmlSession session, XElement e, Action cb)
		{
			if (session.SipCall._proxyInprocessPoint == null)
			{
				session.SipCall.AnswerToInitialOfferWithEarlyMedia(null, null, null, null, StatusCode.SessionProgress, null, () => { });
			}

			// The balance divided by the per-minute rate gives minutes. A balance of 3 at 0.04 a
			// minute is 75 minutes, spoken as "one hour fifteen minutes". A zero rate makes the
			// decimal division throw DivideByZeroException.
			decimal? ratePerMinuteNow = session.SipCall.OriginatorRate.RatePerMinuteNow;
			// Let it throw exception if RatePerMinuteNow == null, because it was established before this function was called
			if (ratePerMinuteNow == null)
				throw new Exception("RatePerMinuteNow == null");
			var remainingMinutesStr = NumberToTextProcedures.DurationToText(session.SipCall.Originator.Balance / ratePerMinuteNow.Value);
			// replace ' ' with ';' because RestServiceClientAction is using WebHelper.Create_PostChunkedAndGetResponse -> StrUtils.SplitIntoTokens(s, ' ', '\"') -> splits '100 dollars' into ['100', 'dollars']
			remainingMinutesStr = remainingMinutesStr.Replace(' ', ';');
			if (Logs.LogLevel_flag_debug)
				Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "@BeginExecuteInnerElement_playRemainingTime: remainingMinutesStr = {0}, rate = {1}/minute", remainingMinutesStr, ratePerMinuteNow);
			session.SetVariable(innerElement_playRemainingTime_remainingTimeVariableName, remainingMinutesStr);

			BeginExecuteInnerElement(session, e, innerElement_playRemainingTime, ar =>
			{
				session.EndExecuteNodes(ar);
				cb();
			});
		}

		/// <summary>
		/// Plays the out-of-balance prompt and then declines the call with 603. This path does not
		/// complete the operation.
		/// </summary>
		void BeginExecuteInnerElement_playOutOfBalance(CallXmlSession session, XElement e)
		{
			if (session.SipCall._proxyInprocessPoint == null)
				session.SipCall.AnswerToInitialOfferWithEarlyMedia(null, null, null, null, StatusCode.SessionProgress, null, () => { });
			if (Logs.LogLevel_flag_debug)
				Logs.WriteToLog(LogModule.ssk, session, LogLevel.Debug, "@BeginExecuteInnerElement_playOutOfBalance");
			BeginExecuteInnerElement(session, e, innerElement_playOutOfBalance, ar =>
			{
				session.EndExecuteNodes(ar);
				session.SipCall.TerminateSipSessionAndDispose(StatusCode.Declined);
			});
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}

	/// <summary>
	/// Turns amounts into spoken English words. Negative inputs are clamped to zero.
	/// </summary>
	static class NumberToTextProcedures
	{
		/// <summary>
		/// Gives whole hours, then whole minutes, dropping fractions. The minute part is left out
		/// when there are hours and zero minutes. For example, 125.7 gives "two hours five
		/// minutes", and 0 gives "zero minute".
		/// </summary>
		public static string DurationToText(decimal minutes)
		{
			if (minutes < 0M)
				minutes = 0;

			int hours = (int)Math.Floor(minutes / 60M);
			var hoursStr = "";
			if (hours != 0)
			{
				hoursStr = NumberToWords(hours) + " hour";
				if (hours >= 2)
					hoursStr += "s";
			}

			minutes -= hours * 60;
			int intMinutes = (int)Math.Floor(minutes);
			if (intMinutes != 0 || hours == 0)
			{
				if (hoursStr != "")
					hoursStr += " ";
				hoursStr = hoursStr + NumberToWords(intMinutes) + " minute";
				if (intMinutes >= 2)
					hoursStr += "s";
			}
			return hoursStr;
		}

		/// <summary>
		/// Cents are truncated, so 0.999 gives 99 cents. For example, 1.01 gives "one dollar one
		/// cent", 2 gives "two dollars", and 0 gives "zero cent".
		/// </summary>
		public static string DollarCentsNonNegativeBalanceToText(decimal balance)
		{
			if (balance < 0M)
				balance = 0;

			int dollars = (int)Math.Floor(balance);
			var dollarsStr = "";
			if (dollars != 0)
			{
				dollarsStr = NumberToWords(dollars) + " dollar";
				if (dollars >= 2)
					dollarsStr += "s";
			}

			int cents = (int)Math.Floor((balance - dollars) * 100);
			if (cents != 0 || dollars == 0)
			{
				if (dollarsStr != "")
					dollarsStr += " ";
				dollarsStr = dollarsStr + NumberToWords(cents) + " cent";
				if (cents >= 2)
					dollarsStr += "s";
			}
			return dollarsStr;
		}

		/// <summary>
		/// Splits off millions, thousands and hundreds, each spoken by a recursive call, then puts
		/// "and" before any remainder under 100. For example, 1234 gives "one thousand two hundred
		/// and thirty four". A multiple of 100 keeps a trailing space: 200 gives "two hundred ".
		/// </summary>
		static String NumberToWords(int number)
		{
			if (number == 0)
				return "zero";
			// Negative input is spoken with "minus" in front of the words for its absolute value.
			if (number < 0)
				return "minus " + NumberToWords(Math.Abs(number));
			string x = "";
			if ((number / 1000000) > 0)
			{
				x += NumberToWords(number / 1000000) + " million ";
				number %= 1000000;
			}
			if ((number / 1000) > 0)
			{
				x += NumberToWords(number / 1000) + " thousand ";
				number %= 1000;
			}
			if ((number / 100) > 0)
			{
				x += NumberToWords(number / 100) + " hundred ";
				number %= 100;
			}
			if (number > 0)
			{
				if (x != "")
					x += "and ";
				var unitsMap = new[] { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
				var tensMap = new[] { "zero", "ten", "twenty", "thirty", "fourty", "fifty", "sixty", "seventy", "eighty", "ninety" };
				if (number < 20)
					x += unitsMap[number];
				else
				{
					// Numbers from 20 to 99 are spoken as a tens word plus a units word when the
					// units digit is nonzero. For example, 47 gives "fourty seven".
					x += tensMap[number / 10];
					if ((number % 10) > 0)
						x += " " + unitsMap[number % 10];
				}
			}
			return x;
		}
	}
}
