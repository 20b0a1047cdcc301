/*
 * Implements the CallXML "call" element. It chooses a SIP target from the element's value: the
 * value itself, the value rewritten by a terminator, or one picked at random from weighted option
 * children. It then starts an outgoing call on the session and returns an Operation that is paired
 * with EndExecute. The public BeginExecute resolves the terminator and target, the string overload
 * parses the URI, and the Operation overload places the call and wires the answer/failure
 * callback, the Disposed handler and the ring, answer and loop timers. All of these paths share
 * one Operation and two instance flags, and InvokeCallbackIfNotInvoked makes the caller's callback
 * fire at most once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaLix.Softswitch;
using System.Xml.Linq;
using System.Diagnostics;
using System.Windows;
using System.ServiceModel;
using System.Xml.Serialization;
using System.ServiceModel.Configuration;
using System.Data.Common;
using System.Data;


namespace SeldaLix.CallXml
{
  [System.Runtime.InteropServices.ComVisible(false)]
  [CallXmlActionAttribute("call")]
  public class CallAction : CallXmlAction
  {
    /// <summary>
    /// Names of optional attributes read from the call element by the methods below.
    /// </summary>
    public const string attr_logMessage = "logMessage";
    public const string attr_terminatorId = "terminatorId";
    public const string attr_testCallFromOriginatorId = "testCallFromOriginatorId";
    private const string attr_sentContactHeaderVar = "sentContactHeaderVar";
    public const string attr_maxloopwaittime = "maxloopwaittime";

    /// <summary>
    /// Set only by the Disposed handler when the call ends with a release cause of 400 or above;
    /// the failure callback completes the Operation only after this flag is set.
    /// </summary>
    private bool _needToInvokeCallbackOnCallFailed;
    /// <summary>
    /// Guard read and set by InvokeCallbackIfNotInvoked; it is never reset, so each instance
    /// completes its callback once at most.
    /// </summary>
    private bool _invokedCallback;

    public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
    {
      if (Logs.LogLevel_flag_trace)
      {
        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Trace, ">> CallAction.BeginExecute()");
      }

      // Cleared at the start of every call action, before any lookup can throw.
      session.ExecutedDisconnectAfterHavingCall = false;

      TerminatorViewModel terminator = null;
      var terminatorId = session.GetOptionalAttribute(e, attr_terminatorId);
      if (!string.IsNullOrEmpty(terminatorId))
      {
        // A null tenant id is matched as an empty string, so sessions without a creator tenant
        // only see terminators whose TenantId is "".
        var tenantId = session.TenantIdFromSessionCreator ?? "";
        // The shared terminator list is locked only for the search; the availability check below
        // runs outside the lock.
        lock (session.CallXmlEngine.SSK.Terminators.TerminatorsForAllTenants)
        {
          terminator = session.CallXmlEngine.SSK.Terminators.TerminatorsForAllTenants.FirstOrDefault(x => x.TenantId == tenantId && x.TerminatorId == terminatorId);
        }
        if (terminator == null)
        {
          throw new CallXmlException("terminator is not found by ID = " + terminatorId);
        }
        if (!terminator.IsAvailableForCallRightNow(session))
        {
          throw new InsufficientResourcesException(string.Format("terminator {0} is not available for call right now", terminatorId));
        }
      }

      string url;
      double? maxCallsPerDestinationResource;
      // Counts retries of the random pick below; the post-increment check lets the body run 11
      // times (counts 0 through 10) before giving up.
      int optionsCount = 0;
      IAsyncResult ar;
      try
      {
        var value = session.GetAttribute(e, "value");
        // This value makes the target come from the option children instead of the attribute
        // itself.
        if (value == "$rand_from_options;")
        {
          string destinationResourceId;
          ar = null;
          do
          {
            GetOneOfValuesFromList(session, e, out url, out destinationResourceId, out maxCallsPerDestinationResource);
            // An option without a limit is always accepted. With a limit, live SIP calls carrying
            // the same destination resource id are counted. Math.Round rounds halves to even, so a
            // limit of 2.5 allows 2 calls.
            if (!maxCallsPerDestinationResource.HasValue ||
                session.CallXmlEngine.SSK.SipCalls.Values.Count(otherCall => otherCall.DestinationResourceId == destinationResourceId) < (int)Math.Round(maxCallsPerDestinationResource.Value))
            {
              ar = BeginExecute(session, e, url, null, destinationResourceId, terminator, userCallback);
              break;
            }
          }
          while (optionsCount++ < 10);

          // Every pick hit its limit, so no call is placed and a fresh Operation is returned; the
          // log reports the last pick's id and limit.
          if (ar == null)
          {
            if (Logs.LogLevel_flag_debug)
              Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "not creating SIP call: number of calls at destination resource '{0}' has reached maximum ({1})", destinationResourceId, maxCallsPerDestinationResource);

            ar = new Operation(userCallback);
          }
        }
        else
        {
          // The untranslated CallXML value is kept so the terminator is told the number that was
          // asked for, not its rewritten URI.
          var cldOrigFromCallxml = value;
          if (terminator != null)
          {
            value = terminator.GetTargetUri(session.SipCallNullable, "", value).ToString();
          }
          ar = BeginExecute(session, e, value, cldOrigFromCallxml, null, terminator, userCallback);
        }
      }
      catch (NoRegistrationsAvailableException)
      {
        Logs.WriteToLog(LogModule.callxml, session, LogLevel.Error, "did not create a call: no UAC registration channels are available. please either add more UAC registrations or set SingleChannel = false");
        ar = new Operation(userCallback);
      }

      return ar;
    }

    public static void GetOneOfValuesFromList(CallXmlSession session, XElement xElement, out string uri, out string destinationResourceId, out double? maxCallsPerDestinationResource)
    {
      // Options with an empty value, enabled set to "false", or a URI lacking host or user are
      // dropped. Each kept option carries its parsed URI, its destination resource id and its
      // optional per-resource call limit.
      var options = xElement
                    .Elements("option")
                    .Select(element => new { element, valueAttribute = session.GetAttribute(element, "value") })
                    .Select(a => new { a, enabledAttribute = session.GetOptionalAttribute(a.element, "enabled") })
                    .Where(a => !string.IsNullOrEmpty(a.a.valueAttribute))
                    .Select(a => new { a, valueAttributeUri = SipCallUri.ParseUri(a.a.valueAttribute) })
                    .Where(a => a.a.enabledAttribute != "false" && !string.IsNullOrEmpty(a.valueAttributeUri.Host) && !string.IsNullOrEmpty(a.valueAttributeUri.User))
                    .Select(a => new { a.valueAttributeUri, destinationResourceId = (string)a.a.a.element.Attribute("destinationResourceId"), maxCallsPerDestinationResource = session.GetOptionalDoubleAttribute(a.a.a.element, "maxCallsPerDestinationResource") })
                    .ToList();

      if (options.Count == 0)
      {
        throw new CallXmlException("no options for <call> value. please add at least one destination to send SIP calls");
      }

      int i;
      // Weighted choice is used only when every option has a limit; a single unlimited option
      // switches to a uniform pick by index.
      if (!options.Any(x => !x.maxCallsPerDestinationResource.HasValue))
      {
        var maxCallsPerDestinationResourceValues = options.Select(x => x.maxCallsPerDestinationResource.Value).ToArray();
        // The limits act as weights. With limits 2 and 3 the sum is 5: an r of 0 or 1 stops at the
        // first option (running sum 2 > r), and an r from 2 to 4 stops at the second (running sum
        // 5). If no running sum exceeds r, i stays 0.
        int r = CallXmlSession.GetRandomInteger((int)maxCallsPerDestinationResourceValues.Sum());
        i = 0;
        double maxCallsPerDestinationResourceSoFar = 0;
        for (int j = 0; j < maxCallsPerDestinationResourceValues.Length; j++)
        {
          maxCallsPerDestinationResourceSoFar += maxCallsPerDestinationResourceValues[j];
          if (maxCallsPerDestinationResourceSoFar > r)
          {
            i = j;
            break;
          }
        }
      }
      else
      {
        i = CallXmlSession.GetRandomInteger(options.Count);
      }

      var xel = options[i];
      uri = xel.valueAttributeUri.ToString();
      destinationResourceId = xel.destinationResourceId;
      maxCallsPerDestinationResource = xel.maxCallsPerDestinationResource;
    }

    /// <summary>
    /// Refuses to start if the session still holds an undisposed call, then parses the target and
    /// hands it to the overload that places the call, returning the Operation that overload
    /// completes.
    /// </summary>
    private IAsyncResult BeginExecute(CallXmlSession session, XElement xElement, string value, string cldOrigFromCallxml, string destinationResourceId, TerminatorViewModel terminator, AsyncCallback userCallback)
    {
      var op = new Operation(userCallback);
      if (session.SipCallNullable != null && !session.SipCallNullable.IsDisposed)
      {
        throw new InvalidOperationException("session already has a call");
      }

      var targetUri = SipCallUri.ParseUri(value);
      BeginExecute(session, op, targetUri, cldOrigFromCallxml, destinationResourceId, xElement, terminator);

      return op;
    }
    /// <summary>
    /// Also entered again from the failure callback on a 3xx redirect with the same Operation, so
    /// the caller waits on one Operation across every redirect hop.
    /// </summary>
    private void BeginExecute(CallXmlSession session, Operation op, SipCallUri targetUri, string cldOrigFromCallxml, string destinationResourceId, XElement e, TerminatorViewModel terminator)
    {
      var ssk = session.CallXmlEngine.SSK;
      if (session.SipCallNullable != null && !session.SipCallNullable.IsDisposed)
      {
        throw new InvalidOperationException("session already has active call");
      }

      var maxansweredtime = TimeSpanConvertor.TimeSpanFromStrNullable(session.GetOptionalAttribute(e, "maxansweredtime"));

      var resultVarName = session.GetOptionalAttribute(e, "var");

      OriginatorViewModel testCallFromOriginator = null;
      // Stays null unless a test-call originator is named; otherwise it carries that originator's
      // TestCallAuthId under the "TestCallFrom" key.
      Dictionary<string, string> partyIds = null;
      var testCallFromOriginatorId = session.GetOptionalAttribute(e, attr_testCallFromOriginatorId);
      if (!string.IsNullOrEmpty(testCallFromOriginatorId))
      {
        lock (session.CallXmlEngine.SSK.Originators.OriginatorsForAllTenants)
        {
          testCallFromOriginator = session.CallXmlEngine.SSK.Originators.OriginatorsForAllTenants.FirstOrDefault(x => x.TenantId == session.TenantIdFromSessionCreator && x.OriginatorId == testCallFromOriginatorId);
        }
        if (testCallFromOriginator == null)
        {
          throw new CallXmlException("originator is not found by ID = " + testCallFromOriginatorId);
        }

        partyIds = new Dictionary<string, string>();
        partyIds.Add("TestCallFrom", testCallFromOriginator.TestCallAuthId);
      }

      // Captured by the answer callback and the maxringtime timer so a ring timeout does nothing
      // once the call was answered.
      bool callAnswered = false;
      session.SipCallNullable = session.TryBeginCreateOutgoingCall
        (
        targetUri,
        e,
        destinationResourceId,
        exc =>
        {
          try
          {
            if (Logs.LogLevel_flag_debug)
            {
              Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@session.TryBeginCreateOutgoingCall() callback: exc={0}", exc != null ? exc.Message : null);
            }

            if (exc != null)
            {
              // The inner exception is examined so a SessionInitiationFailedException wrapped by
              // the call machinery is still recognised.
              exc = Logs.GetInnerException(exc);
              if (exc is SessionInitiationFailedException)
              {
                if (Logs.LogLevel_flag_debug)
                {
                  Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call failed: {0}", exc.Message);
                }

                SessionInitiationFailedException exc2 = (SessionInitiationFailedException)exc;
                int statusCode = (int)exc2.statusCode;

                // lastError is set before the callfailure event is raised, so a handler for that
                // event can read the status code.
                session.SetVariable("lastError", statusCode.ToString());

                var statusCodeString = statusCode.ToString();
                // SIP headers of the failure response are copied into variables only when a
                // callfailure handler matches this status code.
                var ehn = session.FindEventHandlerNode(e, "callfailure", statusCodeString, true);
                if (ehn != null)
                {
                  session.SetSipHeaderVariables(new MessageHeaders(exc2.headers));
                }

                session.RaiseEvent("callfailure", statusCodeString);

                // Integer division groups statuses by class: 302 / 100 is 3, so any 3xx with a
                // Contact header is redirected there, keeping the original auth user and password.
                if (statusCode / 100 == 3)
                {
                  var Contact = exc2.headers["Contact"];
                  if (Contact != null)
                  {
                    var newUri = new SipCallUri(SipCallUri.ParseUri(Contact), targetUri.AuthUser, targetUri.AuthPassword);
                    if (Logs.LogLevel_flag_debug)
                    {
                      Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "redirecting call on received 3xx response {0} to new destination '{1}'", exc2.statusCode, newUri);
                    }
                    BeginExecute(session, op, newUri, cldOrigFromCallxml, destinationResourceId, e, terminator);

                    // Returning here leaves the Operation pending for the redirected call; the
                    // Disposed handler likewise skips 3xx causes.
                    return;
                  }
                }

                if (_needToInvokeCallbackOnCallFailed)
                {
                  InvokeCallbackIfNotInvoked(op);
                }

              }
              else
              {
                session.OnException(exc, "calling B " + targetUri);
              }
            }
            else
            {
              callAnswered = true;
              session.SetSipCallVariables();
              session.RaiseEvent("answer", null, null);

              // set maxansweredtime here, after answer event
              if (maxansweredtime != null)
              {
                // The answered-time limit starts only after the answer event. When it fires on a
                // live call and RaiseEvent returns false, the call is released.
                session.SetMaxAnsweredTimer_WhenCallAnswered(maxansweredtime.Value, () =>
                {
                  if (session.SipCallNullable != null && !session.SipCallNullable.IsDisposed)
                  {
                    if (Logs.LogLevel_flag_debug)
                      Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "terminating call on 'maxansweredtime' timeout");

                    if (!session.RaiseEvent("maxansweredtime"))
                      session.SipCallNullable.ReleaseAndDispose();
                  }
                });
              }

            }
          }
          catch (Exception exc2)
          {
            Logs.OnException(exc2, session, "handling TryBeginCreateOutgoingCall callback");
          }
        },
        partyIds,
        localSipAddress: terminator?.LocalSipAddress,
        localSipPort: default(int?)
        );

      // The call is null when TryBeginCreateOutgoingCall declined to create one; the Operation is
      // then completed at once so the script can continue.
      var thisCall = session.SipCallNullable;
      if (thisCall == null)
      {
        if (Logs.LogLevel_flag_debug)
        {
          Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "no call was created (e.g. because of max calls limit)");
        }
        InvokeCallbackIfNotInvoked(op);
        return;
      }
      // The new call is published on this session and, if present, on its parent session.
      session.SipCallNullable_ToReturnInCreateCallApi = thisCall;

      if (session.ParentSession != null)
      {
        session.ParentSession.SipCallNullable_ToReturnInCreateCallApi = thisCall;
      }

      var s_logMessage = session.GetOptionalAttribute(e, attr_logMessage);
      if (!string.IsNullOrEmpty(s_logMessage))
      {
        thisCall.WriteToRoutingBillingLog(s_logMessage);
      }

      if (terminator != null)
      {
        terminator.OnCreatedCallLegB(thisCall, cldOrigFromCallxml);
      }

      if (testCallFromOriginator != null)
      {
        testCallFromOriginator.OnCreatedTestCall(thisCall);
      }

      session.SetCallEventHandlersAndLinkToThisSession();
      session.SetSipCallVariables();

      var sentContactHeaderVar = session.GetOptionalAttribute(e, attr_sentContactHeaderVar);
      if (!string.IsNullOrEmpty(sentContactHeaderVar))
      {
        session.SetVariable(sentContactHeaderVar, thisCall.LocalContactHeader);
      }

      // Runs when this call is disposed. Nothing happens if a different transfer call is now the
      // session's active call. Otherwise the release cause decides the next step: 200 stores the
      // cause and completes the Operation, 486 stores it and sets the failure flag, and 302 does
      // nothing because a redirected call follows.
      thisCall.Disposed += () =>
      {
        try
        {
          if (session.LastAnotherCallForTransfer != null && session.LastAnotherCallForTransfer != thisCall)
          {
            if (Logs.LogLevel_flag_debug)
            {
              Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "session ended executing 'call' action on disposing of call {0}. not going to next CallXML element because another (transferred) call {1} is active for the session", thisCall, session.LastAnotherCallForTransfer);
            }
          }
          else
          {
            if (Logs.LogLevel_flag_debug)
            {
              Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "session ended executing 'call' action on disposing of call");
            }

            var thisCallSipReleaseCause = (int)thisCall.SipReleaseCause;
            if (thisCallSipReleaseCause / 100 != 3)
            {
              if (resultVarName != null) { session.SetVariable(resultVarName, thisCallSipReleaseCause.ToString()); }
              if (thisCallSipReleaseCause >= 400)
              {
                _needToInvokeCallbackOnCallFailed = true;
              }
              else
              {
                InvokeCallbackIfNotInvoked(op);
              }
            }
            else
            {
              if (Logs.LogLevel_flag_debug)
              {
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "not going to next element after <call> because SIP call {0} was rejected with status 3xx, and yet another call will be created", thisCall);
              }
            }
          }
        }
        catch (Exception exc)
        {
          Logs.OnException(exc, session, "handling Disposed event");
        }
      };

      // maxringtime takes precedence; maxtime is read only as a fallback when maxringtime is
      // absent.
      var maxringtime = session.GetOptionalAttribute(e, "maxringtime");
      if (maxringtime == null)
      {
        maxringtime = session.GetOptionalAttribute(e, "maxtime");
      }
      if (maxringtime != null)
      {
        var delay = TimeSpanConvertor.TimeSpanFromStr(maxringtime);
        ssk.DelayedEvents.Add(delay, () =>
        {
          try
          {
            if (Logs.LogLevel_flag_debug)
            {
              Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@maxringtime timer handler for call {0}", thisCall);
            }

            if (callAnswered)
            {
              return;
            }
            // The timer acts on whatever call the session holds when it fires, which can be a
            // redirected call rather than thisCall.
            if (session.SipCallNullable != null && !session.SipCallNullable.IsDisposed)
            {
              if (!session.SipCallNullable.ReceivedProvisionalResponseP)
              {
                // Reached when no provisional response arrived over TLS or TCP; only a diagnostic
                // is logged before the release.
                if (session.SipCallNullable.TransportIsTlsOrTcp)
                {
                  Logs.WriteToLog(LogModule.ssk, this, LogLevel.Error, "SIP call to {0} failed, it could mean firewall issue or using wrong local network adapter. Please try to set setting 'LocalSipAddress' to local IP address that has access to your SIP server", session.SipCallNullable.CalledId);
                }
              }

              session.SipCallNullable.ReleaseAndDispose();
              // 487 is stored as the result for a ring timeout. The maxtime event is raised only
              // if maxringtime returns false, and the Operation is completed only if both return
              // false.
              if (resultVarName != null) { session.SetVariable(resultVarName, "487"); }
              if (!session.RaiseEvent("maxringtime") && !session.RaiseEvent("maxtime"))
              {
                InvokeCallbackIfNotInvoked(op);
              }
            }
          }
          catch (Exception exc)
          {
            Logs.OnException(exc, session, "handling maxtime event");
          }
        });
      }

      var maxloopWaitTime = session.GetOptionalAttribute(e, attr_maxloopwaittime);
      if (maxloopWaitTime != null)
      {
        var delay = TimeSpanConvertor.TimeSpanFromStr(maxloopWaitTime);
        // Marks the session as carrying looped traffic before the timer is scheduled.
        session.UsedForLoopedTraffic = true;
        ssk.DelayedEvents.Add(delay, () =>
        {
          try
          {
            if (Logs.LogLevel_flag_debug)
            {
              Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@maxloopWaitTime timer handler for call {0}", thisCall);
            }

            if (session.SipCallNullable == null || session.SipCallNullable.IsDisposed)
            {
              return;
            }
            // A looped call that has been linked to another session is left running; only an
            // unlinked live call is released.
            if (session.UsedForLoopedTraffic_LinkedSession != null)
            {
              if (Logs.LogLevel_flag_debug)
              {
                Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@maxloopWaitTime timer handler: looped call is linked");
              }
              return;
            }

            session.SipCallNullable.ReleaseAndDispose();
            if (resultVarName != null) { session.SetVariable(resultVarName, "487"); }
            if (!session.RaiseEvent("maxringtime") && !session.RaiseEvent("maxtime"))
            {
              InvokeCallbackIfNotInvoked(op);
            }
          }
          catch (Exception exc)
          {
            Logs.OnException(exc, session, "handling maxloopWaitTime event");
          }
        });
      }
    }

    /// <summary>
    /// Shared completion point for no-call, disposal, failure and timer paths; whichever runs first
    /// completes the Operation, and later calls return early.
    /// </summary>
    private void InvokeCallbackIfNotInvoked(Operation op)
    {
      if (_invokedCallback) { return; }
      _invokedCallback = true;
      op.DoCallback();
    }

    /// <summary>
    /// Finishes the asynchronous pattern by passing the Operation returned from BeginExecute to
    /// Operation.End.
    /// </summary>
    public override void EndExecute(IAsyncResult ar)
    {
      Operation.End(ar);
    }

  }
}
