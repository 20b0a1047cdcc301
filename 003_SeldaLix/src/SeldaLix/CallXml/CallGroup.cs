/*
 * Runs a "callgroup" CallXML action: it finds the named group definition in a "callgroups" element
 * that is a sibling of the action or of one of its ancestors, and reads the group's mode and its
 * list of numbers. It can rotate the list so that a chosen item is dialed first, then hands the
 * list to an operation that dials the numbers one after another (serial) or all at once
 * (parallel). Each operation places B legs through the session and joins the answered leg with
 * call A in a media context. It completes when that B leg is hung up by the remote side, or when
 * dialing gives up and no event handler takes over. EndExecute finishes the operation that
 * BeginExecute returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml {
	[CallXmlAction("callgroup")]
	internal class CallGroup : CallXmlAction {
		/// <summary>
		/// The group is looked up by the action's "value" attribute, and an unknown name throws
		/// instead of starting any call.
		/// </summary>
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback) {
			var groupName = session.GetAttribute(e, "value");
			if (FindCallGroup(e, groupName) is XElement callGroupNode) {
				return BeginExecute(session, e, groupName, callGroupNode, userCallback);
			} else {
				throw new CallXmlException(string.Format("call group '{0}' not found", groupName));
			}
		}

		IAsyncResult BeginExecute(CallXmlSession session, XElement e, string groupName, XElement groupNode, AsyncCallback userCallback) {
			// With no "mode" attribute the group dials serially.
			var modeAttr = groupNode.Attribute("mode");
			CallGroupMode mode = CallGroupMode.serial;
			if (modeAttr != null) {
				try {
					// Enum.Parse is case-sensitive and throws on an unknown name; that error is
					// rethrown as a CallXmlException naming both the mode and the group.
					mode = (CallGroupMode)Enum.Parse(typeof(CallGroupMode), modeAttr.Value);
				} catch (Exception) {
					throw new CallXmlException(string.Format("invalid mode '{0}' for call group '{1}'", modeAttr.Value, groupName));
				}
			}

			var items = new List<CallGroupItem>();
			// Descendants is used, not Elements, so "callgroupitem" elements nested at any depth
			// under the group are collected, in document order.
			foreach (var itemNode in groupNode.Descendants()) {
				if (itemNode.Name == "callgroupitem") {
					TimeSpan? maxRingTime = null;
					if (itemNode.Attribute("maxringtime") != null || itemNode.Attribute("maxtime") != null) {
						// When both attributes are present, "maxringtime" wins over "maxtime".
						// With neither, MaxRingTime stays null and no ring timer is set for that
						// item.
						var timeStr = (string)itemNode.Attribute("maxringtime") ?? (string)itemNode.Attribute("maxtime");
						maxRingTime = TimeSpanConvertor.TimeSpanFromStr(timeStr, false);
					}
					var number = session.GetAttribute(itemNode, "value");
					items.Add(new CallGroupItem() { Number = number, MaxRingTime = maxRingTime });
				}
			}

			string firstItemStr = session.GetOptionalAttribute(e, "firstitem");

			int firstItem = -1;
			if (firstItemStr != null) {
				try {
					// Convert.ToInt32 throws on non-numeric text; the catch falls back to -1,
					// which means no rotation, and logs a warning.
					firstItem = Convert.ToInt32(firstItemStr);
				} catch {
					firstItem = -1;
					Logs.WriteToLog(LogModule.callxml, session, LogLevel.Warning, "Invalid first item attribute in 'callgroup'");
				}
			}
			if (firstItem != -1) {

				// firstitem is 1-based and rotates the list. For items A,B,C,D, firstitem 3 gives
				// C,D,A,B and firstitem 1 keeps the order; firstitem 5 exceeds the count and is
				// ignored with a warning.
				if (firstItem <= items.Count) {
					List<CallGroupItem> newItems = new List<CallGroupItem>();
					for (int i = firstItem - 1; i < items.Count; i++) {
						newItems.Add(items[i]);
					}
					for (int j = 0; j < firstItem - 1; j++) {
						newItems.Add(items[j]);
					}
					items.Clear();
					items = null;
					items = newItems;
				} else {
					Logs.WriteToLog(LogModule.callxml, session, LogLevel.Warning, "first item attribute value is more than items. firstitem attribute will be ignored");
				}
			}
			return BeginExecute(session, groupNode, e, mode, items, userCallback);
		}

		/// <summary>
		/// SerialCallOperation takes the action element before the group node, while the other two
		/// take the group node first. Serial calls are created with DTMF proxying off.
		/// </summary>
		IAsyncResult BeginExecute(CallXmlSession session, XElement groupNode, XElement e, CallGroupMode mode, List<CallGroupItem> items, AsyncCallback userCallback) {
			switch (mode) {
				case CallGroupMode.serial:
					return new SerialCallOperation(session, e, groupNode, mode, false, items, userCallback);
				case CallGroupMode.parallel:
					return new ParallelCallOperation(session, groupNode, e, mode, items, userCallback);
				case CallGroupMode.queue:
					return new QueueCallOperation(session, groupNode, e, mode, items, userCallback);
				default:
					throw new ArgumentException("invalid call group mode");
			}
		}

		public override void EndExecute(IAsyncResult ar) {
			Operation.End(ar);
		}



		/// <summary>
		/// Searches the siblings of currentNode for a "callgroups" element whose direct child has a
		/// matching "name" attribute, and if none is found it repeats one level up. The nearest
		/// enclosing definition therefore wins.
		/// </summary>
		private XElement FindCallGroup(XElement currentNode, string groupName) {
			if (currentNode == null || currentNode.Parent == null) {
				return null;
			}

			foreach (var sibling in currentNode.Parent.Elements()) {
				if (!object.ReferenceEquals(sibling, currentNode) && sibling.Name == "callgroups") {
					foreach (var gn in sibling.Elements()) {
						if (gn.Attribute("name") != null && gn.Attribute("name").Value == groupName) {
							return gn;
						}
					}
				}
			}

			// The search stops once the children of a "run" element have been checked, so nothing
			// above that element is searched.
			if (currentNode.Parent.Name == "run") {
				return null;
			}

			return FindCallGroup(currentNode.Parent, groupName);
		}

		#region Inner classes

		/// <summary>
		/// One dial target. Number is parsed with SipCallUri.ParseUri when dialed; a null
		/// MaxRingTime means the leg rings with no timer from this class.
		/// </summary>
		public class CallGroupItem {
			public TimeSpan? MaxRingTime { get; set; }

			public string Number { get; set; }
		}

		/// <summary>
		/// Dials items one at a time, with itemsIndex pointing at the current one. A failure or
		/// ring timeout moves to the next item. The operation completes when the list runs out or
		/// when an answered B leg is hung up remotely.
		/// </summary>
		public class SerialCallOperation : Operation {
			public SerialCallOperation(CallXmlSession session, XElement xElement, XElement groupNode, CallGroupMode mode, bool proxyDtmf, List<CallGroupItem> items, AsyncCallback userCallback)
				: base(userCallback) {
				this.proxyDtmf = proxyDtmf;
				this.xElement = xElement;
				this.session = session;
				this.items = items;

				// An empty list completes at once, without playing a tone or touching call A.
				if (items.Count == 0) {
					DoCallback();
					return;
				}
				var ssk = session.CallXmlEngine.SSK;
				var sipCall = session.SipCall;
				// The action's own "ringbacktone" takes precedence over the group's. The file path
				// is resolved against the current root CallXML location.
				var ringbackToneFileName = session.GetOptionalAttribute(xElement, "ringbacktone");
				if (string.IsNullOrEmpty(ringbackToneFileName)) {
					ringbackToneFileName = session.GetOptionalAttribute(groupNode, "ringbacktone");
				}
				if (!string.IsNullOrEmpty(ringbackToneFileName)) {
					// RepeatCount 1000 keeps the tone looping while B rings; it is stopped by the
					// first answer or failure in BeginCall.
					var pd = new PlayerDescription() {
						FileNamesOrTtsText = Path.Combine(session.CurrentRootNodeCallXmlLocationLocalPath, ringbackToneFileName),
						RepeatCount = 1000
					};
					sipCall.BeginPlayAnnouncement(pd, delegate (Exception exc) {
						if (exc != null) {
							session.OnException(exc, "playing ringback tone");
						}
					});
					// While the tone plays on call A the legs must not share media yet, so joining
					// is deferred until B answers.
					playingRingbacktone = true;
					addToContextBeforeAnswer = false;
				} else {
					// Without a ringback tone the legs join at once when call A has media (it is answered),
					// else when call B answers.
					addToContextBeforeAnswer = sipCall.CallIsAnswered;
				}
				BeginGetRouteAndCall();
			}

			private void BeginGetRouteAndCall() {
				// Reached after the last item fails without a callfailure handler, which completes
				// the operation.
				if (itemsIndex >= items.Count) {
					DoCallback();
					return;
				}

				var item = items[itemsIndex];
				var targetUri = SipCallUri.ParseUri(item.Number);
				BeginCall(targetUri, item.MaxRingTime);
			}

			/// <summary>
			/// Places one B leg. The delegate runs once, when B answers (exc is null) or fails. The
			/// locals context, callB and callBAnswered are captured and shared by that delegate,
			/// the dispose handlers and the ring timer.
			/// </summary>
			private void BeginCall(SipCallUri targetUri, TimeSpan? maxringtime) {
				var ssk = session.CallXmlEngine.SSK;
				var callA = session.SipCall;
				bool callBAnswered = false;
				Context context = null;
				SipCall callB = null;
				callB =
					session.TryBeginCreateOutgoingCall(
					 targetUri,
					 xElement,
					 null,
					 delegate (Exception exc) {

						// The tone is stopped on the first outcome of any item and is not
						// restarted, so later items ring without it.
						if (playingRingbacktone) {
							callA.BeginStopAnnouncement();
						}
						playingRingbacktone = false;

						if (exc != null) {
							bool raiseEventsResult = false;
							exc = Logs.GetInnerException(exc);
							if (exc is SessionInitiationFailedException) {
								if (Logs.LogLevel_flag_debug) {
									Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call failed {0}", exc.Message);
								}

								var e2 = (SessionInitiationFailedException)exc;
								// On a 3xx redirect the Contact header becomes the new target,
								// keeping the original AuthUser and AuthPassword. The same item is
								// redialed with the same maxringtime, and itemsIndex does not
								// advance.
								if (((int)e2.statusCode / 100) == 3) {
									var newUriStr = e2.headers["Contact"];

									if (newUriStr != null) {

										var newUri = new SipCallUri(SipCallUri.ParseUri(newUriStr), targetUri.AuthUser, targetUri.AuthPassword);
										//do transfers
										if (Logs.LogLevel_flag_debug) {
											Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "redirecting transfer on received 3xx response {0} to new destination '{1}'", e2.statusCode, newUri);
										}
										BeginCall(newUri, maxringtime);
										return;
									}
								}
								// RaiseEvents is true only for the last item, so lastError and
								// "callfailure" are set only when no items remain; earlier
								// failures move on silently.
								if (this.RaiseEvents) {
									session.SetVariable("lastError", ((int)e2.statusCode).ToString());
									raiseEventsResult = session.RaiseEvent("callfailure", ((int)e2.statusCode).ToString());
								}

							} else {
								// A failure that is not a SIP session failure is reported and then
								// also moves on to the next item.
								session.OnException(exc, "calling B");
							}
							// If a handler took "callfailure", the operation is not advanced and
							// not completed here; otherwise the next item is dialed.
							if (raiseEventsResult == false) {
								itemsIndex++;
								BeginGetRouteAndCall();
								return;
							} else {
								return;
							}
						} else {
							// Call A is answered only after a B leg answers, so until then the
							// caller is still in the ringing state.
							if (!callA.CallIsAnswered) {
								callA.BeginAnswer(null, null, null, PayloadType.Unknown, 0, null, false, 0, 0, null, delegate (IAsyncResult ar2) {
									try {
										callA.EndAnswer(ar2);
									} catch (Exception exc2) {
										session.OnException(exc2, "activating call A");
									}
								});
							}

							// The deferred join for the ringback-tone or unanswered-A case happens
							// here.
							if (!addToContextBeforeAnswer) {
								callA.BeginAddToContext(context, MediaDirection.Both);
								callB.BeginAddToContext(context, MediaDirection.Both);
							}
							callBAnswered = true;
							// Once B has answered, a remote hang-up by A disposes the context and
							// releases B. The handlers on B dispose the context and complete the
							// operation, so only B's remote hang-up ends the operation.
							callA.DisposedByRemoteSide +=
								delegate () {
									// release the call B on disposing callA
							try {
										if (context != null) {
											context.Dispose();
										}
										if (callB != null && !callB.IsDisposed) {
											callB.ReleaseAndDispose(null);
										}
									} catch (Exception exc3) {
										Logs.OnException(exc3, session, null, true);
									}
									callA = null;
								};

							callB.DisposedByRemoteSide +=
								delegate () {
									// release the context on disposing callB
							try {
										if (context != null) {
											context.Dispose();
										}
									} catch (Exception exc3) {
										Logs.OnException(exc3, session, null, true);
									}
									callB = null;
								};

							callB.DisposedByRemoteSide +=
								delegate () {
									// call scenario is done
							DoCallback();
								};

						}
					 },
					 null);

				// The closures capture the variable rather than its value, so they use this
				// context once it has been assigned.
				context = ssk.CreateContextInternal();
				context.ProxyDtmf = this.proxyDtmf;

				if (addToContextBeforeAnswer) {
					callA.BeginAddToContext(context, MediaDirection.Both);
					callB.BeginAddToContext(context, MediaDirection.Both);
				}

				// Disposed also fires on local disposal. If A ends before B answers, the context
				// is disposed and the pending B leg is released.
				callA.Disposed += delegate () {
					if (callBAnswered == false) {
						context.Dispose();
						if (!callB.IsDisposed) {
							callB.ReleaseAndDispose(null);
						}
					}
				};

				if (maxringtime != null) {
					// Example with three items at 20s each: a timeout at 20s dials item 2, at 40s
					// item 3, and at 60s raises the events. The timer does nothing if B has
					// already answered or is already gone.
					ssk.DelayedEvents.Add(maxringtime.Value, delegate () {
						if (Logs.LogLevel_flag_debug) {
							Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@SerialCallOperation.BeginCall: maxringtime ({0})",
							 maxringtime);
						}
						if (callBAnswered) {
							return;
						}

						if (callB.IsDisposed) {
							return;
						}

						callB.ReleaseAndDispose(null);
						context.Dispose();

						// For items other than the last, the timer dials the next one itself.
						if (itemsIndex < items.Count - 1) {
							itemsIndex++;
							BeginGetRouteAndCall();
							return;
						}

						// On the last item "maxringtime" is tried first, then "maxtime". The
						// operation completes only if neither event has a handler.
						if (!session.RaiseEvent("maxringtime") && !session.RaiseEvent("maxtime")) {
							DoCallback();
						}
					});
				}

			}

			readonly bool proxyDtmf;
			private bool RaiseEvents {
				get {
					// True when itemsIndex is at or past the last item; it gates the callfailure
					// event.
					return (itemsIndex >= (items.Count - 1));
				}
			}

			readonly XElement xElement;
			readonly CallXmlSession session;
			readonly List<CallGroupItem> items;
			/// <summary>
			/// Shared by the failure path and the ring timer; only these two advance it.
			/// </summary>
			int itemsIndex;
			bool playingRingbacktone;
			bool addToContextBeforeAnswer;
		}

		/// <summary>
		/// Dials every item at once and keeps the pending legs in callingItems. The first B leg to
		/// answer cancels the others and is joined with A. The operation completes when all legs
		/// fail or time out with no handler, or when the answered B is hung up remotely.
		/// </summary>
		class ParallelCallOperation : Operation {
			public ParallelCallOperation(CallXmlSession session, XElement groupNode, XElement xElement, CallGroupMode mode, List<CallGroupItem> items, AsyncCallback userCallback)
				: base(userCallback) {
				this.session = session;
				this.xElement = xElement;

				foreach (var item in items) {
					var maxTime = item.MaxRingTime;
					var targetUri = SipCallUri.ParseUri(item.Number);
					// answered can turn true during this loop only if a leg's completion delegate
					// runs before the loop ends.
					if (answered) {
						return;
					}
					BeginCall(item, targetUri, maxTime);
				}
				// The ringback tone starts after all legs have been launched; in this mode the
				// join always happens after an answer.
				var sipCall = session.SipCall;
				var ringbackToneFileName = session.GetOptionalAttribute(xElement, "ringbacktone");
				if (string.IsNullOrEmpty(ringbackToneFileName)) {
					ringbackToneFileName = session.GetOptionalAttribute(groupNode, "ringbacktone");
				}
				if (!string.IsNullOrEmpty(ringbackToneFileName)) {
					var pd = new PlayerDescription() {
						FileNamesOrTtsText = Path.Combine(session.CurrentRootNodeCallXmlLocationLocalPath, ringbackToneFileName),
						RepeatCount = 1000
					};
					sipCall.BeginPlayAnnouncement(pd, delegate (Exception exc) {
						if (exc != null) {
							session.OnException(exc, "playing ringback tone");
						}
					});
					playingRingbacktone = true;
				}
			}

			void BeginCall(CallGroupItem item, SipCallUri targetUri, TimeSpan? maxTime) {
				if (Logs.LogLevel_flag_debug) {
					Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, ">> ParallelCallOperation.BeginCall() targetUri={0}, maxTime={1}",
						targetUri, maxTime);
				}
				var ssk = session.CallXmlEngine.SSK;
				var callA = session.SipCall;
				bool callBAnswered = false;
				SipCall callB = null;
				callB = session.TryBeginCreateOutgoingCall(targetUri, xElement, null, delegate (Exception exc) {
					// The finished leg leaves the pending list before any decision is made. A 3xx
					// redial adds the same item back under a new call.
					callingItems.RemoveAll(i => (i.CallGroupItem == item));

					if (exc != null) {
						bool raiseEventsResult = false;
						exc = Logs.GetInnerException(exc);
						if (exc is SessionInitiationFailedException) {
							if (Logs.LogLevel_flag_debug) {
								Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "call failed: {0}", exc.Message);
							}

							var e2 = ((SessionInitiationFailedException)exc);
							if (((int)e2.statusCode / 100) == 3) {
								var newUriStr = e2.headers["Contact"];

								if (newUriStr != null) {
									var newUri = new SipCallUri(SipCallUri.ParseUri(newUriStr), targetUri.AuthUser, targetUri.AuthPassword);
									//do transfers
									if (Logs.LogLevel_flag_debug) {
										Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "redirecting transfer on received 3xx response {0} to new destination '{1}'", e2.statusCode, newUri);
									}
									BeginCall(item, newUri, maxTime);
									return;
								}
							}
							// "callfailure" is raised only when the failed leg was the last
							// pending one.
							if (callingItems.Count == 0) {
								session.SetVariable("lastError", ((int)e2.statusCode).ToString());
								raiseEventsResult = session.RaiseEvent("callfailure", ((int)e2.statusCode).ToString());
							}
						} else {
							session.OnException(exc, "calling B");
						}
						// While other legs are still pending, a failure just returns and waits for
						// them.
						if (callingItems.Count == 0 && raiseEventsResult == false) {
							DoCallback();
							return;
						} else {
							return;
						}
					} else {
						if (playingRingbacktone) {
							callA.BeginStopAnnouncement();
						}
						playingRingbacktone = false;

						if (!callA.CallIsAnswered) {
							callA.BeginAnswer(null, null, null, PayloadType.Unknown, 0, null, false, 0, 0, null, delegate (IAsyncResult ar2) {
								try {
									if (callA != null) {
										callA.EndAnswer(ar2);
									}
								} catch (Exception exc2) {
									session.OnException(exc2, "activating call A");
								}
							});
						}

						answered = true;
						callBAnswered = true;

						// kill other calls
						foreach (var i in callingItems) {
							try {
								i.Call.ReleaseAndDispose(null);
							} catch (Exception exc2) {
								Logs.OnException(exc2, i.Call, "canceling call", true);
							}
						}


						callingItems.Clear();

						Context context = ssk.CreateContextInternal();
						callA.BeginAddToContext(context, MediaDirection.Both);
						callB.BeginAddToContext(context, MediaDirection.Both);
						// Unlike the serial mode, an "answer" event is raised once the legs are
						// joined.
						session.RaiseEvent("answer");
						callA.DisposedByRemoteSide +=
							delegate () {
								// release the call B on disposing callA
						try {
									context.Dispose();
									if (callB != null && !callB.IsDisposed) {
										callB.ReleaseAndDispose(null);
									}
								} catch (Exception exc3) {
									Logs.OnException(exc3, session, null, true);
								}
								callA = null;
							};

						callB.DisposedByRemoteSide +=
							delegate () {
								// release the context on disposing callB
						try {
									context.Dispose();
								} catch (Exception exc3) {
									Logs.OnException(exc3, session, null, true);
								}
								callB = null;
							};

						callB.DisposedByRemoteSide +=
							delegate () {
								// call scenario is done
						DoCallback();
							};


					}
				}, null);
				// The pending entry is added after the call has been started.
				callingItems.Add(new CallingItem() { Call = callB, CallGroupItem = item });
				// If A is disposed before this leg answers, the leg is released; there is no
				// shared context to dispose yet.
				callA.Disposed += delegate () {
					if (callBAnswered == false) {
						if (!callB.IsDisposed) {
							callB.ReleaseAndDispose(null);
						}
					}
				};

				if (maxTime != null) {
					// Each leg has its own timer. A timed-out leg is dropped from the pending
					// list, and the events and completion follow only once no legs are pending.
					ssk.DelayedEvents.Add(maxTime.Value, delegate () {
						if (Logs.LogLevel_flag_debug) {
							Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@ParallelCallOperation.BeginCall: maxringtime ({0})",
								maxTime);
						}
						if (callBAnswered) {
							return;
						}

						if (callB.IsDisposed) {
							return;
						}
						callB.ReleaseAndDispose(null);
						callingItems.RemoveAll(i => (i.Call == callB));
						if (Logs.LogLevel_flag_debug) {
							Logs.WriteToLog(LogModule.callxml, session, LogLevel.Debug, "@ParallelCallOperation.BeginCall: maxringtime: raising event");
						}
						if (callingItems.Count == 0 && !session.RaiseEvent("maxringtime") && !session.RaiseEvent("maxtime")) {
							DoCallback();
						}

					});
				}

			}

			readonly CallXmlSession session;
			/// <summary>
			/// Set by the first answering leg; it stops the constructor from launching further
			/// legs.
			/// </summary>
			bool answered = false;
			bool playingRingbacktone;
			readonly XElement xElement;
			readonly List<CallingItem> callingItems = new List<CallingItem>();

			private class CallingItem {
				public CallGroupItem CallGroupItem { get; set; }
				public SipCall Call { get; set; }
			}
		}

		class QueueCallOperation : Operation {
			public QueueCallOperation(CallXmlSession session, XElement groupNode, XElement XElement, CallGroupMode mode, List<CallGroupItem> items, AsyncCallback userCallback)
				: base(userCallback) {

			}
		}

		#endregion
	}
}
