/*
 * Evaluates the "span" children of a "checktime" action against the session's scheduler time. A
 * span matches when all of its weekday, time-of-day and date conditions hold and its nested spans
 * do not evaluate to false. Without a "var" attribute, a true result raises an event (by default
 * "time_matches") and the action completes when the handler finishes. Any other result completes
 * synchronously. With "var", the "value" text of the last matching span is stored in that variable
 * instead.
 */
using System;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.CallXml {
	[CallXmlAction("checktime")]
	public class CheckTimeAction : CallXmlAction {


		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback) {
			Operation op = new Operation(userCallback);

			string eventToRaise = session.GetOptionalAttribute(e, "event");
			string valueVariable = session.GetOptionalAttribute(e, "var");
			if (string.IsNullOrEmpty(eventToRaise)) {
				eventToRaise = "time_matches";
			}

			string valueXmlAttributeOfSelectedSpan;
			// result is null when no span matches or there are no span children.
			var result = CheckSpan_Recursive(session, e, session.DateTimeNowForScheduler, out valueXmlAttributeOfSelectedSpan);
			if (string.IsNullOrEmpty(valueVariable)) {
				if (result == true) {
					// DoCallback is passed as the continuation, so the action completes only after
					// the handler finishes. A missing handler throws.
					if (!session.RaiseEvent(eventToRaise, null, () => op.DoCallback())) {
						throw new CallXmlException(string.Format("cannot find handler for event '{0}'", eventToRaise));
					}
				} else {
					op.completedSynchronously = true;
					op.DoCallback();
				}
			} else {
				// In "var" mode the true/false outcome is ignored, and the variable is left
				// unchanged when nothing matched.
				if (!string.IsNullOrEmpty(valueXmlAttributeOfSelectedSpan)) {
					session.SetVariable(valueVariable, valueXmlAttributeOfSelectedSpan);
				}
				op.completedSynchronously = true;
				op.DoCallback();
			}
			return op;
		}

		/// <summary>
		/// Every span child is checked, and the last matching one sets both the result and the
		/// value text. Example: span value="true" with no conditions, then span value="false"
		/// weekdays="sat;sun": on Saturday the result is false, on Monday it is true.
		/// </summary>
		bool? CheckSpan_Recursive(CallXmlSession session, XElement parentElement, DateTime date, out string valueXmlAttributeOfSelectedSpan) {
			valueXmlAttributeOfSelectedSpan = null;
			bool? result = null;
			if (parentElement.HasElements) {
				foreach (var eld in parentElement.Elements()) {

					if ((eld.Name == XNamespace.None + "span") && this.CheckSpan(session, eld, date, out var match)) {
						result = match;
						valueXmlAttributeOfSelectedSpan = ((string)eld.Attribute("value"));
					}
				}
			}
			return result;
		}

		bool CheckSpan(CallXmlSession session, XElement childSpanNode, DateTime date, out bool value) {
			value = true;
			if (childSpanNode.Attribute("value") != null) {
				// A missing "value" counts as true, and any text other than "true" (in any case)
				// counts as false.
				value = (childSpanNode.Attribute("value").Value.ToLower() == "true");
			}

			if (!this.CheckSpanCondition_WeekDay(session, childSpanNode, date)) {
				return false;
			}

			if (!this.CheckSpanCondition_DayStartAndStop(session, childSpanNode, date)) {
				return false;
			}

			if (!CheckSpanCondition_Date(session, childSpanNode, date)) {
				return false;
			}

			string s;
			// Nested spans veto only by evaluating to false; when none of them match, the result
			// is null and the span still passes.
			var result = CheckSpan_Recursive(session, childSpanNode, date, out s);
			if (result == false) {
				return false;
			}
			return true;
		}

		private bool CheckSpanCondition_WeekDay(CallXmlSession session, XElement spanNode, DateTime date) {
			string weekdaysStr = session.GetOptionalAttribute(spanNode, "weekdays");
			if (weekdaysStr == null) {
				return true;
			}

			// Days may be separated by ';' or ','. Any listed day that matches succeeds, and an
			// unrecognised name throws.
			foreach (var weekdayStr in weekdaysStr.Split(';', ',')) {
				var dayOfWeek1 = date.DayOfWeek;
				if (dayOfWeek1 == DayOfWeekFromStr(weekdayStr)) {
					return true;
				}
			}

			return false;
		}

		private bool CheckSpanCondition_DayStartAndStop(CallXmlSession session, XElement spanNode, DateTime date) {
			string daystartStr = session.GetOptionalAttribute(spanNode, "daystart");
			string daystopStr = session.GetOptionalAttribute(spanNode, "daystop");
			if (daystartStr != null && daystopStr != null) {
				var dayStart = TimeOfDayFromStr(daystartStr);
				var dayStop = TimeOfDayFromStr(daystopStr);
				// Both bounds are exclusive. When stop is not later than start the range wraps
				// midnight: for 22:00 to 06:00, 23:30 and 05:00 match but 12:00 does not.
				if (dayStop > dayStart) {
					return ((date.TimeOfDay > dayStart) && (date.TimeOfDay < dayStop));
				} else {
					return ((date.TimeOfDay < dayStop) || (date.TimeOfDay > dayStart));
				}
			} else if (daystartStr != null) {
				// With only one bound, the bound itself counts as a match.
				if (date.TimeOfDay < TimeOfDayFromStr(daystartStr)) {
					return false;
				}
			} else if (daystopStr != null) {
				if (date.TimeOfDay > TimeOfDayFromStr(daystopStr)) {
					return false;
				}
			}
			return true;
		}

		private bool CheckSpanCondition_Date(CallXmlSession session, XElement spanNode, DateTime date) {
			string dateStr = session.GetOptionalAttribute(spanNode, "date");
			if (dateStr != null) {
				if (TimeConversionProcedures.TryParseString(dateStr, out var year, out var month, out var day)) {
					// A date with a year must match exactly; without a year it matches the same
					// month and day every year.
					if (year != null) {
						if (date.Year != year.Value || date.Month != month || date.Day != day) {
							return false;
						}
					} else {
						if (date.Month != month || date.Day != day) {
							return false;
						}
					}
				} else {
					throw new CallXmlException(string.Format("invalid date '{0}'", dateStr));
				}
			}
			return true;
		}

		private DayOfWeek DayOfWeekFromStr(string str) {
			if (MatchesDayOfWeek(DayOfWeek.Monday, str)) {
				return DayOfWeek.Monday;
			}
			if (MatchesDayOfWeek(DayOfWeek.Tuesday, str)) {
				return DayOfWeek.Tuesday;
			}
			if (MatchesDayOfWeek(DayOfWeek.Wednesday, str)) {
				return DayOfWeek.Wednesday;
			}
			if (MatchesDayOfWeek(DayOfWeek.Thursday, str)) {
				return DayOfWeek.Thursday;
			}
			if (MatchesDayOfWeek(DayOfWeek.Friday, str)) {
				return DayOfWeek.Friday;
			}
			if (MatchesDayOfWeek(DayOfWeek.Saturday, str)) {
				return DayOfWeek.Saturday;
			}
			if (MatchesDayOfWeek(DayOfWeek.Sunday, str)) {
				return DayOfWeek.Sunday;
			}
			throw new CallXmlException(string.Format("invalid day of week '{0}'", str));
		}

		private bool MatchesDayOfWeek(DayOfWeek d, string str) {
			// Compares the first three letters ignoring case, so "Mon" and "monday" both give
			// Monday. Text shorter than three characters makes Substring throw.
			return str.Substring(0, 3).ToLower() == d.ToString().Substring(0, 3).ToLower();
		}

		/// <summary>
		/// Hours and minutes may be separated by ':' or '.', so "08.40" becomes 8h40m. Seconds are
		/// always zero, and a missing separator or non-numeric part throws.
		/// </summary>
		private TimeSpan TimeOfDayFromStr(string str) {
			//10:10
			//08.40
			int iColon = str.IndexOf(':');
			if (iColon == -1) {
				iColon = str.IndexOf('.');
			}
			if (iColon != -1) {
				var h = str.Substring(0, iColon);
				var m = str.Substring(iColon + 1);
				if (int.TryParse(h, out var hours) && int.TryParse(m, out var minutes)) {
					return new TimeSpan(hours, minutes, 0);
				}
			}
			throw new CallXmlException(string.Format("invalid time of day '{0}'", str));
		}

		public override void EndExecute(IAsyncResult ar) {
			Operation.End(ar);
		}
	}

}
