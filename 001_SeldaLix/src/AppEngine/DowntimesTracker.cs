using System;
using System.Drawing;
using System.IO;
using System.Globalization;

namespace SeldaLix.AppEngine
{
	/// <summary>
	/// Nullable thresholds, one per measured quality metric; this file only declares them, and it
	/// never reads them.
	/// </summary>
	public class DowntimesTrackerConfiguration
	{
		public TimeSpan? DowntimeThreshold_NoReceivedPacketsTime { get; set; }
		public TimeSpan? DowntimeThreshold_Rtt { get; set; }
		public Single? DowntimeThreshold_PacketLoss { get; set; }
		public Single? DowntimeThreshold_Rfc3550Jitter { get; set; }
		public Single? DowntimeThreshold_InstantJitter { get; set; }
	}

	/// <summary>
	/// One sample of link quality in both directions (Rx and Tx), with display strings and colors
	/// built from the raw values, a CSV row form and a compact binary form.
	/// </summary>
	public class Measurement
	{
		/// <summary>
		/// Local timestamp, which ToCsvLine uses; Encode writes only MeasurementTimeUTC, and Decode
		/// sets only that one, so after decoding this stays default(DateTime) unless the caller
		/// sets it.
		/// </summary>
		public DateTime MeasurementTime { get; set; }
		public DateTime MeasurementTimeUTC { get; set; }
		/// <summary>
		/// Target bandwidths are passed to MiscProcedures for formatting and coloring, but neither
		/// Encode nor Decode writes or reads them.
		/// </summary>
		public Single? TargetTxBandwidth { get; set; }
		public Single? TargetRxBandwidth { get; set; }
		public Single RxBandwidth { get; set; }
		public string RxBandwidthString
		{
			get { return MiscProcedures.BandwidthToString(this.RxBandwidth, this.TargetRxBandwidth); }
		}
		public Color RxBandwidthColor
		{
			get { return MiscProcedures.BandwidthToColor(this.RxBandwidth, this.TargetRxBandwidth); }
		}
		public Single TxBandwidth { get; set; }
		public Color TxBandwidthColor
		{
			get { return MiscProcedures.BandwidthToColor(this.TxBandwidth, this.TargetTxBandwidth); }
		}
		public String TxBandwidthString
		{
			get { return MiscProcedures.BandwidthToString(this.TxBandwidth, this.TargetTxBandwidth); }
		}
		/// <summary>
		/// Smaller of the two directions, e.g. Rx 5e6 and Tx 2e6 gives 2e6; on a tie Tx is
		/// returned, which is the same value.
		/// </summary>
		public Single RxTxMinBandwidth
		{
			get { return (this.RxBandwidth < this.TxBandwidth) ? this.RxBandwidth : this.TxBandwidth; }
		}

		/// <summary>
		/// Neither Encode nor Decode writes or reads this value.
		/// </summary>
		public TimeSpan? TimeSinceLastReceivedPacket { get; set; }
		public Single? BestRttMs { get; set; }
		public Color BestRttColor
		{
			get { return MiscProcedures.RttToColor(this.BestRttMs); }
		}
		public string BestRttString
		{
			get { return MiscProcedures.TimeSpanToString(this.BestRttMs); }
		}

		/// <summary>
		/// Stored as a fraction: 0.0123 is shown as "1.23%" by the string below and written to CSV
		/// as 1.23; null gives an empty string.
		/// </summary>
		public Single? RxPacketLoss { get; set; }
		public String RxPacketLossString
		{
			get { return (this.RxPacketLoss.HasValue ? string.Format("{0:0.00}%", this.RxPacketLoss * 100) : ""); }
		}
		public Color RxPacketLossColor
		{
			get { return MiscProcedures.PacketLossToColor(this.RxPacketLoss); }
		}
		public Color RxPacketLossColor_UBw
		{
			get { return MiscProcedures.PacketLossToColor_UBw(this.RxPacketLoss); }
		}
		/// <summary>
		/// Some optional metrics are public fields rather than properties, but Encode, Decode and
		/// the string and color members treat them exactly like the nullable properties.
		/// </summary>
		public Single? RxPacketLossAvgBurstLength;
		public string RxPacketLossAvgBurstLengthString
		{
			get { return (this.RxPacketLossAvgBurstLength.HasValue ? string.Format("{0:0.00} packet(s)", this.RxPacketLossAvgBurstLength) : ""); }
		}
		public Color RxPacketLossAvgBurstLengthColor
		{
			get { return MiscProcedures.AvgBurstLengthToColor(this.RxPacketLossAvgBurstLength); }
		}
		public Single? Recent1sInstantRxJitter;
		public string Recent1sInstantRxJitterString
		{
			get { return (this.Recent1sInstantRxJitter.HasValue ? string.Format("{0:0.0}ms", this.Recent1sInstantRxJitter) : ""); }
		}
		public Color Recent1sInstantRxJitterColor
		{
			get { return MiscProcedures.InstantJitterToColor(this.Recent1sInstantRxJitter); }
		}
		public Single? Recent1sRfc3550RxJitter;
		public string Recent1sRfc3550RxJitterString
		{
			get { return (this.Recent1sRfc3550RxJitter.HasValue ? string.Format("{0:0.0}ms", this.Recent1sRfc3550RxJitter) : ""); }
		}
		public Color Recent1sRfc3550RxJitterColor
		{
			get { return MiscProcedures.Rfc3550JitterToColor(this.Recent1sRfc3550RxJitter); }
		}

		public Single? TxPacketLoss { get; set; }
		public String TxPacketLossString
		{
			get { return (this.TxPacketLoss.HasValue ? string.Format("{0:0.00}%", this.TxPacketLoss * 100) : ""); }
		}
		public Color TxPacketLossColor
		{
			get { return MiscProcedures.PacketLossToColor(this.TxPacketLoss); }
		}
		public Color TxPacketLossColor_UBw
		{
			get { return MiscProcedures.PacketLossToColor_UBw(this.TxPacketLoss); }
		}
		public Single? TxPacketLossAvgBurstLength;
		public string TxPacketLossAvgBurstLengthString
		{
			get { return (this.TxPacketLossAvgBurstLength.HasValue ? string.Format("{0:0.00} packet(s)", this.TxPacketLossAvgBurstLength) : ""); }
		}
		public Color TxPacketLossAvgBurstLengthColor
		{
			get { return MiscProcedures.AvgBurstLengthToColor(this.TxPacketLossAvgBurstLength); }
		}
		public Single? Recent1sInstantTxJitter;
		public string Recent1sInstantTxJitterString
		{
			get { return (this.Recent1sInstantTxJitter.HasValue ? string.Format("{0:0.0}ms", this.Recent1sInstantTxJitter) : ""); }
		}
		public Color Recent1sInstantTxJitterColor
		{
			get { return MiscProcedures.InstantJitterToColor(this.Recent1sInstantTxJitter); }
		}
		public Single? Recent1sRfc3550TxJitter;
		public string Recent1sRfc3550TxJitterString
		{
			get { return (this.Recent1sRfc3550TxJitter.HasValue ? string.Format("{0:0.0}ms", this.Recent1sRfc3550TxJitter) : ""); }
		}
		public Color Recent1sRfc3550TxJitterColor
		{
			get { return MiscProcedures.Rfc3550JitterToColor(this.Recent1sRfc3550TxJitter); }
		}

		/// <summary>
		/// The flag passed to DowntimesTracker.IsItUptime is the only difference between IsUp and
		/// IsUpDueToNoReceivedPackets.
		/// </summary>
		public Boolean IsUp
		{
			get { return DowntimesTracker.IsItUptime(this, false); }
		}
		public Boolean IsUpDueToNoReceivedPackets
		{
			get { return DowntimesTracker.IsItUptime(this, true); }
		}
		/// <summary>
		/// Set only by Decode; while it is null the state is computed from IsUp each time it is
		/// read.
		/// </summary>
		private String _state_Decoded;
		public String StateString
		{
			// A decoded state string takes priority, so a decoded sample keeps its recorded "up"
			// or "down" even if IsUp would now compute differently.
			get { return this._state_Decoded ?? (this.IsUp ? "up" : "down"); }
		}
		public Color StateColor
		{
			// Still follows IsUp, not the decoded state string, so after Decode the color can
			// disagree with StateString.
			get { return (this.IsUp ? Color.FromArgb(255, 150, 255, 150) : Color.FromArgb(255, 255, 150, 150)); }
		}

		/// <summary>
		/// Column order must match GetCsvHeader: argument 0 is the delimiter and arguments 1 to 14
		/// fill the 14 columns. Null metrics become empty fields because Convert.ToString returns
		/// an empty string for null.
		/// </summary>
		public String ToCsvLine(String delimiter, CultureInfo cultureInfo)
		{
			return string.Format("{1:yyyy-MM-dd HH:mm:ss}{0}{2}{0}{3}" +
				"{0}{4}{0}{5}{0}{6}{0}{7}" +
				"{0}{8}{0}{9}{0}{10}{0}{11}{0}{12}{0}{13}{0}{14}"
				, delimiter
				, this.MeasurementTime
				, this.RxBandwidth.ToString(cultureInfo), this.RxBandwidthString
				, Convert.ToString(this.RxPacketLoss * 100, cultureInfo)
				, this.TxBandwidth.ToString(cultureInfo), this.TxBandwidthString
				, Convert.ToString(this.TxPacketLoss * 100, cultureInfo)
				, Convert.ToString(this.BestRttMs, cultureInfo)
				, Convert.ToString(this.RxPacketLossAvgBurstLength, cultureInfo)
				, Convert.ToString(this.TxPacketLossAvgBurstLength, cultureInfo)
				, Convert.ToString(this.Recent1sInstantRxJitter, cultureInfo)
				, Convert.ToString(this.Recent1sInstantTxJitter, cultureInfo)
				, Convert.ToString(this.Recent1sRfc3550RxJitter, cultureInfo)
				, Convert.ToString(this.Recent1sRfc3550TxJitter, cultureInfo)
				);
		}
		/// <summary>
		/// Fourteen columns separated by the delimiter, in the same order as the values in
		/// ToCsvLine.
		/// </summary>
		public static string GetCsvHeader(String delimiter)
		{
			return string.Format("Local time{0}Download (Rx) bandwidth (bps){0}Download bandwidth" +
				"{0}Rx packet loss (percent){0}Upload (Tx) bandwidth (bps){0}Upload bandwidth{0}Tx packet loss (percent)" +
				"{0}RTT (ping) (ms){0}Rx packet loss burst length (packets){0}Tx packet loss burst length (packets)" +
				"{0}Rx instant jitter (ms){0}Tx instant jitter (ms){0}Rx RFC3550 jitter (ms){0}Tx RFC3550 jitter (ms)"
				, delimiter);
		}

		/// <summary>
		/// One bit for each optional Single, nine bits in use; a set bit means that value follows
		/// in the binary record.
		/// </summary>
		const UInt16 Flags_RxPacketLoss = 0x1, Flags_TxPacketLoss = 0x2, Flags_BestRtt = 0x4
			, Flags_RxPacketLossAvgBurstLength = 0x8, Flags_TxPacketLossAvgBurstLength = 0x10
			, Flags_Recent1sInstantRxJitter = 0x20, Flags_Recent1sInstantTxJitter = 0x40
			, Flags_Recent1sRfc3550RxJitter = 0x80, Flags_Recent1sRfc3550TxJitter = 0x100;
		
		/// <summary>
		/// Record layout: UInt16 flags, Int64 UTC ticks, Rx and Tx bandwidth as Singles, then each
		/// present optional Single in flag-bit order, then the state string. For example, if only
		/// RxPacketLoss and BestRttMs are set, flags is 0x5 and 2+8+4+4+4+4 = 26 bytes come before
		/// the string.
		/// </summary>
		public void Encode(BinaryWriter writer)
		{
			UInt16 flags = 0;
			if (this.RxPacketLoss.HasValue) flags |= Flags_RxPacketLoss;
			if (this.TxPacketLoss.HasValue) flags |= Flags_TxPacketLoss;
			if (this.BestRttMs.HasValue) flags |= Flags_BestRtt;
			if (this.RxPacketLossAvgBurstLength.HasValue) flags |= Flags_RxPacketLossAvgBurstLength;
			if (this.TxPacketLossAvgBurstLength.HasValue) flags |= Flags_TxPacketLossAvgBurstLength;
			if (this.Recent1sInstantRxJitter.HasValue) flags |= Flags_Recent1sInstantRxJitter;
			if (this.Recent1sInstantTxJitter.HasValue) flags |= Flags_Recent1sInstantTxJitter;
			if (this.Recent1sRfc3550RxJitter.HasValue) flags |= Flags_Recent1sRfc3550RxJitter;
			if (this.Recent1sRfc3550TxJitter.HasValue) flags |= Flags_Recent1sRfc3550TxJitter;
			writer.Write(flags);
			// Only UTC time goes into the record; local time, target bandwidths and
			// TimeSinceLastReceivedPacket are not written.
			writer.Write(MiscProcedures.DateTimeToInt64ticks(this.MeasurementTimeUTC));
			writer.Write(this.RxBandwidth);
			writer.Write(this.TxBandwidth);
			// These writes must keep the same order as the flag checks in Decode, which reads
			// blindly by position; a new field needs its own flag bit and the same position on
			// both sides.
			if(this.RxPacketLoss.HasValue) writer.Write(this.RxPacketLoss.Value);
			if(this.TxPacketLoss.HasValue) writer.Write(this.TxPacketLoss.Value);
			if(this.BestRttMs.HasValue) writer.Write(this.BestRttMs.Value);
			if(this.RxPacketLossAvgBurstLength.HasValue) writer.Write(this.RxPacketLossAvgBurstLength.Value);
			if(this.TxPacketLossAvgBurstLength.HasValue) writer.Write(this.TxPacketLossAvgBurstLength.Value);
			if(this.Recent1sInstantRxJitter.HasValue) writer.Write(this.Recent1sInstantRxJitter.Value);
			if(this.Recent1sInstantTxJitter.HasValue) writer.Write(this.Recent1sInstantTxJitter.Value);
			if(this.Recent1sRfc3550RxJitter.HasValue) writer.Write(this.Recent1sRfc3550RxJitter.Value);
			if(this.Recent1sRfc3550TxJitter.HasValue) writer.Write(this.Recent1sRfc3550TxJitter.Value);
			// Writes StateString, so re-encoding a decoded sample keeps its original state rather
			// than computing a new one.
			BinaryProcedures.EncodeString1ASCII(writer, this.StateString, true);
		}
		/// <summary>
		/// Reads the layout written by Encode; a cleared flag leaves that metric null and consumes
		/// no bytes.
		/// </summary>
		public static Measurement Decode(BinaryReader reader)
		{
			Measurement result = new Measurement();
			var flags = reader.ReadUInt16();
			result.MeasurementTimeUTC = MiscProcedures.Int64ticksToDateTime(reader.ReadInt64());
			result.RxBandwidth = reader.ReadSingle();
			result.TxBandwidth = reader.ReadSingle();
			if ((flags & Flags_RxPacketLoss) != 0) result.RxPacketLoss = reader.ReadSingle();
			if ((flags & Flags_TxPacketLoss) != 0) result.TxPacketLoss = reader.ReadSingle();
			if ((flags & Flags_BestRtt) != 0) result.BestRttMs = reader.ReadSingle();
			if ((flags & Flags_RxPacketLossAvgBurstLength) != 0) result.RxPacketLossAvgBurstLength = reader.ReadSingle();
			if ((flags & Flags_TxPacketLossAvgBurstLength) != 0) result.TxPacketLossAvgBurstLength = reader.ReadSingle();
			if ((flags & Flags_Recent1sInstantRxJitter) != 0) result.Recent1sInstantRxJitter = reader.ReadSingle();
			if ((flags & Flags_Recent1sInstantTxJitter) != 0) result.Recent1sInstantTxJitter = reader.ReadSingle();
			if ((flags & Flags_Recent1sRfc3550RxJitter) != 0) result.Recent1sRfc3550RxJitter = reader.ReadSingle();
			if ((flags & Flags_Recent1sRfc3550TxJitter) != 0) result.Recent1sRfc3550TxJitter = reader.ReadSingle();
			// Storing the string here makes StateString return it instead of computing from
			// thresholds.
			result._state_Decoded = BinaryProcedures.DecodeString1ASCII(reader);
			return result;
		}
	}
}
