using System;
using System.Collections.Generic;
using System.Linq;
using SeldaLix.SUBT;

namespace SeldaLix.AppEngine
{
	/// <summary>
	/// Collects the readings of all running testers into Measurements: one stored each second, more on demand
	/// for the live display, and pages of the stored ones for the history view.
	/// </summary>
	public class MeasurementsHistory
	{
		static CstAppEngine Engine => CstAppEngine.Instance;

		readonly List<Measurement> _measurements = new List<Measurement>();
		DateTime? _initializationStartTimeUtc, _latestStoredMeasurementTimeUtc, _latestMeasureIfNeededCallUtc;

		/// <summary>
		/// a new stored measurement once a second, after the testers ran for the initialization time; else null
		/// </summary>
		public Measurement MeasureIfNeeded()
		{
			var now = Engine.DateTimeNowUtc;
			// the testers were not running (or this is the first call): a new initialization starts
			if (_latestMeasureIfNeededCallUtc == null || now - _latestMeasureIfNeededCallUtc.Value > TimeSpan.FromSeconds(1))
				_initializationStartTimeUtc = now;
			_latestMeasureIfNeededCallUtc = now;

			if (!MeasurementsInitializationIsComplete(now)) return null;
			if (_latestStoredMeasurementTimeUtc.HasValue && (now - _latestStoredMeasurementTimeUtc.Value).Ticks < SubtEngineConfiguration.MeasurementsIntervalTicks) return null;

			var m = Measure();
			AddNewMeasurement(m);
			return m;
		}

		public bool MeasurementsInitializationIsComplete(DateTime nowUtc)
		{
			return _initializationStartTimeUtc.HasValue && (nowUtc - _initializationStartTimeUtc.Value).Ticks >= SubtEngineConfiguration.MeasurementInitializationTimeTicks;
		}

		/// <summary>
		/// a new measurement of the current readings (not stored)
		/// </summary>
		public Measurement Measure()
		{
			var e = Engine;
			var m = new Measurement
			{
				MeasurementTime = e.DateTimeNow,
				MeasurementTimeUTC = e.DateTimeNowUtc,
				TargetRxBandwidth = e.SelectedTestMode_DownloadLimitEnabled ? e.RxBandwidthLimitForAllTests : (float?)null,
				TargetTxBandwidth = e.SelectedTestMode_UploadLimitEnabled ? e.TxBandwidthLimitForAllTests : (float?)null,
			};
			TimeSpan? sinceRx = null;
			void Received(TimeSpan? t) { if (t.HasValue && (sinceRx == null || t < sinceRx)) sinceRx = t; }

			var download = e.HttpDownloadTester;
			if (download != null) { m.RxBandwidth += (float)download.ActualDownloadBandwidth; Received(download.TimeSinceLastReceivedPacket); }
			Measure(m);
			Received(m.TimeSinceLastReceivedPacket);
			var server = e.HttpServer;
			if (server != null) { m.RxBandwidth += (float)server.RxBandwidth; m.TxBandwidth += (float)server.TxBandwidth; Received(server.TimeSinceLastReceivedPacket); }
			var ping = e.PingTester;
			if (ping != null) { m.BestRttMs = ping.RecentWindowMinRttMs; Received(ping.TimeSinceLastReceivedPacket); }
			var subt = e.SubtEngine;
			if (subt != null)
			{
				m.TimeSinceLastReceivedPacket = null;
				subt.Measure(m);
				Received(m.TimeSinceLastReceivedPacket);
			}
			m.TimeSinceLastReceivedPacket = sinceRx;
			return m;
		}

		/// <summary>
		/// adds the upload part to a measurement taken earlier
		/// </summary>
		public void Measure(Measurement m)
		{
			var upload = Engine.HttpUploadTester;
			if (upload == null) return;
			m.TxBandwidth += (float)upload.ActualUploadBandwidth;
			var t = upload.TimeSinceLastReceivedPacket;
			if (t.HasValue && (m.TimeSinceLastReceivedPacket == null || t < m.TimeSinceLastReceivedPacket)) m.TimeSinceLastReceivedPacket = t;
		}

		public void AddNewMeasurement(Measurement m)
		{
			lock (_measurements)
			{
				_measurements.Add(m);
				if (_measurements.Count > SubtEngineConfiguration.MaxMeasurementsCountInRAM) _measurements.RemoveAt(0);
				_latestStoredMeasurementTimeUtc = m.MeasurementTimeUTC;
			}
		}

		public void Clear()
		{
			lock (_measurements) _measurements.Clear();
		}

		public int MeasurementsCountInRam { get { lock (_measurements) return _measurements.Count; } }
		public List<Measurement> RamMeasurements { get { lock (_measurements) return _measurements.ToList(); } }

		public int? DisplayMeasurementsMaxCount { get; set; } = 10;
		/// <summary>
		/// null: the most recent ones are shown; else the ones up to this local time
		/// </summary>
		public DateTime? DisplayMeasurementsMostRecentDateTime { get; set; }

		/// <summary>
		/// newest first
		/// </summary>
		public IEnumerable<Measurement> DisplayedMeasurements
		{
			get
			{
				lock (_measurements)
				{
					var until = DisplayMeasurementsMostRecentDateTime;
					return _measurements.Where(x => until == null || x.MeasurementTime <= until).Reverse().Take(DisplayMeasurementsMaxCount ?? 10).ToList();
				}
			}
		}

		public void DisplayMeasurementsMostRecentDateTime_GotoEarlierMeasurements()
		{
			var oldest = DisplayedMeasurements.LastOrDefault();
			if (oldest != null) DisplayMeasurementsMostRecentDateTime = oldest.MeasurementTime.AddTicks(-1);
		}

		public void DisplayMeasurementsMostRecentDateTime_GotoLaterMeasurements()
		{
			if (DisplayMeasurementsMostRecentDateTime == null) return;
			lock (_measurements)
			{
				var later = _measurements.Where(x => x.MeasurementTime > DisplayMeasurementsMostRecentDateTime).Take(DisplayMeasurementsMaxCount ?? 10).ToList();
				// past the end the view follows the most recent ones again
				DisplayMeasurementsMostRecentDateTime = later.Count == 0 || later.Last() == _measurements.Last() ? (DateTime?)null : later.Last().MeasurementTime;
			}
		}

		/// <summary>
		/// shows the measurements up to the latest one before the newest displayed that matches; false when there is none
		/// </summary>
		public bool GotoPreviousDisplayedMeasurement(Func<Measurement, bool> predicate)
		{
			var newest = DisplayedMeasurements.FirstOrDefault();
			if (newest == null) return false;
			Measurement found;
			lock (_measurements) found = _measurements.LastOrDefault(x => x.MeasurementTime < newest.MeasurementTime && predicate(x));
			if (found == null) return false;
			DisplayMeasurementsMostRecentDateTime = found.MeasurementTime;
			return true;
		}
	}
}
