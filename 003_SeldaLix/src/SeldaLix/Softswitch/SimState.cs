/*
 * Tracks call statistics for one SIM: a daily call counter tied to a date, the total billed
 * minutes, three streak counters that decide when the SIM is marked blocked, and the last 20
 * billed durations used for the ACD and ASR display. OnCreatedOutgoingCall and
 * OnDestroyedOutgoingCall are where these values change, and every time value comes from
 * MainViewModel.Instance.DateTimeNowNonInterrupted. ToXml and FromXml round-trip all of these
 * fields, with the recent durations stored as numbered attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
	public class SimState
	{
		public int NumberOfCallsToday { get; set; }

		/// <summary>
		/// The stored count belongs to NumberOfCallsToday_ValidForDate, so once the date has moved
		/// on, or was never set, it reads as 0 without being reset.
		/// </summary>
		public int ActualNumberOfCallsToday
		{
			get
			{
				DateTime n = SIP.MvvmLevel.MainViewModel.Instance.DateTimeNowNonInterrupted.Date;
				if (NumberOfCallsToday_ValidForDate != n)
				{
					return 0;
				}

				return NumberOfCallsToday;
			}
		}

		public decimal BilledDurationM { get; set; }

		public DateTime? NumberOfCallsToday_ValidForDate { get; set; }

		public void ResetMarkAsBlockedCounters()
		{
			NumbeOfFailed5xx6xxCallsInARow = 0;
			NumbeOfShortCallsInARow = 0;
		}

		public void OnCreatedOutgoingCall()
		{
			DateTime n = SIP.MvvmLevel.MainViewModel.Instance.DateTimeNowNonInterrupted.Date;
			// The first call on a new date restarts the count at 1 instead of adding to the
			// previous day's value.
			if (NumberOfCallsToday_ValidForDate == null || NumberOfCallsToday_ValidForDate.Value != n)
			{
				NumberOfCallsToday_ValidForDate = n;
				NumberOfCallsToday = 1;
			}
			else
			{
				NumberOfCallsToday++;
			}
		}

		public DateTime? LastCallDestroyedTime { get; set; }

		public TimeSpan? TimeSinceLastCallDestroyed
		{
			get
			{
				DateTime n = SIP.MvvmLevel.MainViewModel.Instance.DateTimeNowNonInterrupted;
				if (LastCallDestroyedTime == null) return null;
				return n - LastCallDestroyedTime.Value;
			}
		}

		int NumberOfFailedCallsInARow;

		int NumbeOfFailed5xx6xxCallsInARow;

		int NumbeOfShortCallsInARow;

		/// <summary>
		/// A 2xx call shorter than the operator's threshold extends the short-call streak and a
		/// longer one clears it, and any 2xx clears both failure streaks. A 5xx or 6xx extends its
		/// own streak, and any non-2xx extends the general failure streak. Example: with a limit of
		/// 3 and a 10 s threshold, the fourth 2xx call in a row under 10 s raises the streak to 4,
		/// which is greater than 3, so the SIM is marked blocked.
		/// </summary>
		public void OnDestroyedOutgoingCall(double billedDurationM, StatusCode statusCode, SimOperatorViewModel op, SimViewModel sim)
		{
			bool blocked = false;

			{
				StatusCode s = statusCode;
				if (((int)s / 100) == 2)
				{
					if (billedDurationM * 60 < op.BlockedSimDetection_ShortCallDurationThresholdS)
					{
						NumbeOfShortCallsInARow++;
						if (NumbeOfShortCallsInARow > op.BlockedSimDetection_SerialShortCallsCount)
						{
							blocked = true;
						}
					}
					else
					{
						NumbeOfShortCallsInARow = 0;
					}

					NumbeOfFailed5xx6xxCallsInARow = 0;
					NumberOfFailedCallsInARow = 0;
				}
				else if (((int)s / 100) == 5 || ((int)s / 100) == 6)
				{
					NumbeOfFailed5xx6xxCallsInARow++;
					if (NumbeOfFailed5xx6xxCallsInARow > op.BlockedSimDetection_Serial5xx6xxCallsCount)
					{
						blocked = true;
					}
				}
			}

			if (((int)statusCode / 100) != 2)
			{
				NumberOfFailedCallsInARow++;
				if (NumberOfFailedCallsInARow > op.BlockedSimDetection_SerialFailedCallsCount)
				{
					blocked = true;
				}
			}

			// This reset comes after the block decision above, so it affects only the counting for
			// later calls.
			if (statusCode == StatusCode.RequestTerminated) NumbeOfFailed5xx6xxCallsInARow = 0;

			if (blocked) sim.MarkAsBlocked();

			LastCallDestroyedTime = SIP.MvvmLevel.MainViewModel.Instance.DateTimeNowNonInterrupted;

			BilledDurationM += (decimal)billedDurationM;

			// Durations are added newest first as whole milliseconds, and once there are more than
			// 20 entries the oldest are dropped. A call with 0 billed minutes is kept as 0 and
			// counts as not connected.
			lock (_recentBilledDurationsMs)
			{
				_recentBilledDurationsMs.AddFirst(((int)(billedDurationM*60*1000)));
				while (_recentBilledDurationsMs.Count > recentBilledDurationsMaxCount)
				{
					_recentBilledDurationsMs.RemoveLast();
				}
			}
		}
		



		readonly LinkedList<int> _recentBilledDurationsMs = new LinkedList<int>();

		const int recentBilledDurationsMaxCount = 20;

		const string recentBilledDurationPrefix = "d";



		public string AcdHtml
		{
			get
			{
				lock (_recentBilledDurationsMs)
				{
					// Example: recent values of 60000, 120000 and 0 give 180000 ms over 2
					// connected calls. That averages 1.5 minutes, shown as 1:30, and 1 - 1.5/4 =
					// 0.625 is passed for the style.
					int allMs = _recentBilledDurationsMs.Sum();
					int recentConnectedCount = _recentBilledDurationsMs.Count(x => x > 0);
					if (allMs > 0 && recentConnectedCount > 0)
					{
						TimeSpan elapsed = TimeSpan.FromMinutes((allMs/1000.0)/60.0/recentConnectedCount);

						return string.Format("<span style='{0}' title='ACD ({3} recent connected calls)'>{1}:{2:D2}</span>", SeldaLix.WebServer.ColorConversionProcedures.ValueToCssStyle(1.0f-(float)elapsed.TotalMinutes / 4.0f), (int)elapsed.TotalMinutes, elapsed.Seconds, recentConnectedCount);
					}
					else
					{
						return "<span title='no calls connected recently'>N/A</span>";
					}
				}
			}
		}




		public string AsrHtml
		{
			get
			{
				lock (_recentBilledDurationsMs)
				{
					if (_recentBilledDurationsMs.Count < 1)
					{
						return "<span title='no calls made yet'>N/A</span>";
					}
					else
					{
						int connectedCount = _recentBilledDurationsMs.Count(x => x > 0);
						// This is the share of recent calls with a non-zero duration. With the
						// values above, 2 of 3 gives 66.7%.
						float asr = ((float) connectedCount/(float) _recentBilledDurationsMs.Count);

						return string.Format("<span style='{1}' title='ASR ({2} connected of recent {3} calls)'>{0:0.0}%</span>", asr * 100, SeldaLix.WebServer.ColorConversionProcedures.ValueToCssStyle(1.0f-asr/0.3f), connectedCount, _recentBilledDurationsMs.Count);
					}
				}
			}
		}



		public XElement ToXml()
		{
			XElement s = new XElement("s",
									XmlHelper.ToXAttribute(NumberOfCallsToday, "minutes"),
									XmlHelper.ToXAttribute(NumberOfCallsToday_ValidForDate, "activated"),
									XmlHelper.ToXAttribute(LastCallDestroyedTime, "lastCall"),
									XmlHelper.ToXAttribute(BilledDurationM, "sms"),
									XmlHelper.ToXAttribute(NumbeOfFailed5xx6xxCallsInARow, "failedCalls"),
									XmlHelper.ToXAttribute(NumbeOfShortCallsInARow, "failedCalls2"),
									XmlHelper.ToXAttribute(NumberOfFailedCallsInARow, "failedCalls3")
									);

			lock (_recentBilledDurationsMs)
			{
				int i = 0;
				foreach (var e in _recentBilledDurationsMs)
				{
					// The attributes d0, d1 and so on follow the list order, so d0 is the newest
					// duration.
					s.Add(new XAttribute(recentBilledDurationPrefix + i, e));

					i++;
				}
			}

			return s;
		}



		public static SimState FromXml(XElement e)
		{
			// A missing element yields a fresh state with zeroed counters and no recent durations.
			if (e == null) return new SimState();

			SimState r = new SimState
			{
				NumberOfCallsToday = XmlHelper.ToInt32(e.Attribute("minutes")),
				NumberOfCallsToday_ValidForDate = XmlHelper.ToDateTimeNullable(e.Attribute("activated")),
				LastCallDestroyedTime = XmlHelper.ToDateTimeNullable(e.Attribute("lastCall")),
				BilledDurationM = XmlHelper.ToDecimalNullable(e.Attribute("sms")) ?? 0,
				NumbeOfFailed5xx6xxCallsInARow = XmlHelper.ToInt32Nullable(e.Attribute("failedCalls")) ?? 0,
				NumbeOfShortCallsInARow = XmlHelper.ToInt32Nullable(e.Attribute("failedCalls2")) ?? 0,
				NumberOfFailedCallsInARow = XmlHelper.ToInt32Nullable(e.Attribute("failedCalls3")) ?? 0,
			};

			lock (r._recentBilledDurationsMs)
			{
				// Reads d0, d1 and so on until the first missing index and appends them in that
				// order, which restores the newest-first list that ToXml wrote.
				for (int i = 0; true; i++)
				{
					int? v = XmlHelper.ToInt32Nullable(e.Attribute(recentBilledDurationPrefix + i));
					if (!v.HasValue)
					{
						break;
					}

					r._recentBilledDurationsMs.AddLast(v.Value);
				}
			}

			return r;
		}
	}
}
