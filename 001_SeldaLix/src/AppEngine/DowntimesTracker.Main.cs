using System;

namespace SeldaLix.AppEngine
{
	/// <summary>
	/// Decides up/down for each measurement from the thresholds of DowntimesTrackerConfiguration and keeps the
	/// uptime statistics: time up and down, number of downtimes, the latest one.
	/// </summary>
	public class DowntimesTracker : BaseNotify
	{
		/// <param name="noReceivedPacketsOnly">only the "no received packets" threshold counts</param>
		public static bool IsItUptime(Measurement m, bool noReceivedPacketsOnly)
		{
			var c = CstAppEngine.Instance.DowntimesTrackerConfiguration;
			if (c.DowntimeThreshold_NoReceivedPacketsTime.HasValue
				&& (m.TimeSinceLastReceivedPacket == null || m.TimeSinceLastReceivedPacket > c.DowntimeThreshold_NoReceivedPacketsTime))
				return false;
			if (noReceivedPacketsOnly) return true;
			if (c.DowntimeThreshold_Rtt.HasValue && m.BestRttMs > c.DowntimeThreshold_Rtt.Value.TotalMilliseconds) return false;
			if (c.DowntimeThreshold_PacketLoss.HasValue && (m.RxPacketLoss > c.DowntimeThreshold_PacketLoss || m.TxPacketLoss > c.DowntimeThreshold_PacketLoss)) return false;
			if (c.DowntimeThreshold_InstantJitter.HasValue && (m.Recent1sInstantRxJitter > c.DowntimeThreshold_InstantJitter || m.Recent1sInstantTxJitter > c.DowntimeThreshold_InstantJitter)) return false;
			if (c.DowntimeThreshold_Rfc3550Jitter.HasValue && (m.Recent1sRfc3550RxJitter > c.DowntimeThreshold_Rfc3550Jitter || m.Recent1sRfc3550TxJitter > c.DowntimeThreshold_Rfc3550Jitter)) return false;
			return true;
		}

		readonly object _lock = new object();
		Measurement _previous;

		public TimeSpan Uptime { get; private set; }
		public TimeSpan Downtime { get; private set; }
		public int DowntimesCount { get; private set; }
		public DateTime? LatestDowntimeStartTime { get; private set; }
		public bool? IsUp { get; private set; }

		/// <summary>
		/// the time since the previous measurement counts to the state of this one; a change from up to down starts a downtime
		/// </summary>
		public void OnMeasured(Measurement m)
		{
			var isUp = m.IsUp;
			lock (_lock)
			{
				if (_previous != null)
				{
					var dt = m.MeasurementTimeUTC - _previous.MeasurementTimeUTC;
					if (isUp) Uptime += dt; else Downtime += dt;
				}
				if (!isUp && IsUp != false)
				{
					DowntimesCount++;
					LatestDowntimeStartTime = m.MeasurementTime;
				}
				IsUp = isUp;
				_previous = m;
			}
		}

		public string UptimePercentString
		{
			get
			{
				var all = Uptime + Downtime;
				return all.Ticks == 0 ? "" : string.Format("{0:0.000}%", Uptime.TotalSeconds * 100 / all.TotalSeconds);
			}
		}
		public string UptimeString => MiscProcedures.TimeSpanToStringHMS(Uptime);
		public string DowntimeString => MiscProcedures.TimeSpanToStringHMS(Downtime);
		public string StateString => IsUp == null ? "" : IsUp.Value ? "up" : "down";

		public void UpdateGui()
		{
			RaisePropertyChanged(() => Uptime);
			RaisePropertyChanged(() => Downtime);
			RaisePropertyChanged(() => UptimeString);
			RaisePropertyChanged(() => DowntimeString);
			RaisePropertyChanged(() => UptimePercentString);
			RaisePropertyChanged(() => DowntimesCount);
			RaisePropertyChanged(() => LatestDowntimeStartTime);
			RaisePropertyChanged(() => StateString);
		}
	}
}
