/*
 * Measures how long named operations take and keeps running statistics for each name in one static
 * table. A DelaysTracker starts its stopwatch when constructed; Stop or End adds one measurement
 * to TrackedDelays. TrackedDelays keeps, per delay id, the maximum, the UTC time it occurred, the
 * sum and the count. Every table access is done under a lock on the dictionary, and queries for an
 * unknown id return an empty string, zero or null.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using SeldaLix.CRM.Client.Models;

namespace SeldaLix.CRM.Client
{
	public class DelaysTracker
	{
		private readonly Stopwatch _stopwatch;
		private readonly string _delayId;

		public DelaysTracker (string delayId)
		{
			_delayId = delayId;

			_stopwatch = Stopwatch.StartNew ();
		}

		/// <summary>
		/// The stopwatch is stopped, not reset, so each call records the same frozen elapsed time
		/// again as a new measurement.
		/// </summary>
		public void Stop ()
		{
			_stopwatch.Stop ();

			double ms = _stopwatch.Elapsed.TotalMilliseconds;

			TrackedDelays.OnTrackedDelay (_delayId, ms);
		}

		/// <summary>
		/// As Stop, and a delay of at least warnMs (errMs) is also reported as a trace warning
		/// (error) naming the delay id. Returns the measured milliseconds.
		/// </summary>
		public double End (int warnMs, int errMs)
		{
			Stop ();

			// Read after Stop, so this equals the value just recorded.
			double ms = _stopwatch.Elapsed.TotalMilliseconds;

			// The error threshold is checked first. With warnMs 100 and errMs 500: 700 ms logs
			// only an error, 300 ms a warning, and 50 ms nothing.
			if (ms >= errMs) {
				Trace.TraceError ("delay '{0}': {1:0} ms", _delayId, ms);
			} else if (ms >= warnMs) {
				Trace.TraceWarning ("delay '{0}': {1:0} ms", _delayId, ms);
			}

			return ms;
		}
	}

	public static class TrackedDelays
	{
		private static Dictionary<string, TrackedDelayStatistics> _delaysById =
			new Dictionary<string, TrackedDelayStatistics> ();

		public static void OnTrackedDelay (
			string delayId
			, double elapsedMilliseconds
		)
		{
			lock (_delaysById) {
				TrackedDelayStatistics tds;
				if (_delaysById.TryGetValue (delayId, out tds)) {

					// The maximum changes only on a strictly larger value, so a tie keeps the
					// earlier timestamp.
					if (elapsedMilliseconds > tds.MaxDelayTimeMs) {
						tds.MaxDelayTimeMs = elapsedMilliseconds;
						tds.MaxDelayTimeUtc = DateTime.UtcNow;
					}
					tds.DelaysSumMs += elapsedMilliseconds;
					tds.DelaysCount++;
					return;
				}

				_delaysById.Add (delayId, new TrackedDelayStatistics {
					MaxDelayTimeMs = elapsedMilliseconds
					, DelaysSumMs = elapsedMilliseconds
					, DelaysCount = 1
					, MaxDelayTimeUtc = DateTime.UtcNow
				});
			}
		}

		public static void Reset ()
		{
			lock (_delaysById) {
				_delaysById.Clear ();
			}
		}

		/// <summary>
		/// Removing an id that is not present does nothing.
		/// </summary>
		public static void Reset (string delayId)
		{
			lock (_delaysById) {
				if (_delaysById.ContainsKey (delayId)) {
					_delaysById.Remove (delayId);
				}
			}
		}

		public static string HtmlReport {
			get {
				string html = string.Empty;

				lock (_delaysById) {
				}

				return html;
			}
		}

		public static string TextReport (string delayId)
		{
			string report = string.Empty;

			lock (_delaysById) {
				TrackedDelayStatistics tds;
				if (_delaysById.TryGetValue (delayId, out tds)) {
					report = tds.TextReport;
				}
			}

			return report;
		}

		public static int MeasurementsCount (string delayId)
		{
			int mcount = 0;

			lock (_delaysById) {
				TrackedDelayStatistics tds;
				if (_delaysById.TryGetValue (delayId, out tds)) {
					mcount = tds.DelaysCount;
				}
			}

			return mcount;
		}

		/// <summary>
		/// Returns the stored object itself, so later measurements keep changing the fields the
		/// caller sees.
		/// </summary>
		public static TrackedDelayStatistics GetStatistics (string delayId)
		{
			TrackedDelayStatistics tds = null;

			lock (_delaysById) {
				_delaysById.TryGetValue (delayId, out tds);
			}

			return tds;
		}
	}

	public class TrackedDelayStatistics
	{
		/// <summary>
		/// A caller can derive the mean as DelaysSumMs / DelaysCount. For delays of 100, 200 and
		/// 300 ms: max 300, sum 600, count 3, mean 200.
		/// </summary>
		public double MaxDelayTimeMs { get; set; }
		public double DelaysSumMs { get; set; }
		public int DelaysCount { get; set; }
		public DateTime MaxDelayTimeUtc { get; set; }

		public string TextReport {
			get {
				return string.Format ("max {0} ms at {1}; dalay sums: {2} ms; count: {3}", MaxDelayTimeMs, MaxDelayTimeUtc, DelaysSumMs, DelaysCount);
			}
		}
	}
}
