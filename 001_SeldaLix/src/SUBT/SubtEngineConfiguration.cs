/*
 * Holds the SUBT engine's tuning constants and per-instance settings. Time constants are in
 * TimeSpan ticks (10,000,000 per second), and bandwidth constants are in bytes per second. Several
 * peer-idle timeouts are derived from SendHelloRequestPeriod, so changing that period moves all of
 * them. Instance members hold the local port range, coordinator endpoints, role flags and transmit
 * limits. CoordinatorsString converts the endpoint array to and from a semicolon-separated text
 * form.
 */
using System;
using System.Linq;
using System.Net;

namespace SeldaLix.SUBT
{
    public class SubtEngineConfiguration
    {
        /// <summary>
        /// 2,000,000 ticks is 0.2 s.
        /// </summary>
        internal const uint JitterBufferLengthTicks = 2000000;
        internal const uint JitterBufferMaxElementsCount = 200;

        internal const float RecentPacketLoss_BurstLength_DecayTimeTicks = 50000000;      // 5s

        internal const float RecentRxBandwidthDecayTimeTicks = 20000000;  // 2s
        internal const float RecentRxPpsDecayTimeTicks = 20000000;    // 2s
        internal const float RecentTxBandwidthDecayTimeTicks = 20000000;  // 2s

        internal const uint SubtRemoteStatusPacketTransmissionIntervalTicks = 6000000; // 0.6s

        internal const uint SubtAdjustmentRequestRetransmissionIntervalTicks = 2000000; // 0.2s

        internal const long MeasurementsIntervalTicks = TimeSpan.TicksPerSecond;
        internal const int MaxMeasurementsCountInRAM = 1000 * 1000; //1M

        /// <summary>
        /// 10 * 1024 * 1024 gives 10,485,760 bytes for the soft limit; the hard limit below is
        /// twice that.
        /// </summary>
        internal const float PerStreamSoftTxBandwidthLimit = 10.0f * 1024.0f * 1024.0f;
        internal const float PerStreamHardTxBandwidthLimit = 20.0f * 1024.0f * 1024.0f;
        internal const float MinPpsPerStreamForPacketLossJitterMeasurement = 4;
        internal const float PerStreamMinRecommendedBandwidth = 60 * 1024;

        internal const float MaxLocalTxBandwidthPerStream = 1 * 1024 * 1024;  //  1MB/s
        internal const float MaxLocalTxBandwidthPerStream_Passive = 5 * 1024 * 1024;  //  5MB/s

        /// <summary>
        /// A 20-byte IPv4 header without options plus an 8-byte UDP header.
        /// </summary>
        public const ushort IpAndUdpHeadersSizeBytes = 20 + 8;   // 28
        public const ushort IpAndUdpHeadersSizeBits = IpAndUdpHeadersSizeBytes * 8;   // 224

        public const ushort UdpMaxPacketSizeWithHeadersBytes = 1450;
        /// <summary>
        /// 1450 - 28 leaves 1422 bytes for the UDP payload.
        /// </summary>
        public const ushort UdpMaxPacketSizeWithoutHeadersBytes = UdpMaxPacketSizeWithHeadersBytes - IpAndUdpHeadersSizeBytes;
        public const ushort UdpMaxPacketSizeWithHeadersBits = UdpMaxPacketSizeWithHeadersBytes * 8;

        internal static readonly long MeasurementInitializationTimeTicks = TimeSpan.TicksPerSecond * 5;

        public static readonly TimeSpan SendHelloRequestPeriod = TimeSpan.FromSeconds(2);
        /// <summary>
        /// 2 s + 3 s gives a 5 s idle limit.
        /// </summary>
        internal static readonly TimeSpan MaxPeerIdleTime_TxPayload = SendHelloRequestPeriod + TimeSpan.FromSeconds(3);

        internal const uint SharePeerConnectionsCount = 10;
        internal static readonly TimeSpan SharePeerConnectionsPeriod = TimeSpan.FromSeconds(10);

        internal static readonly TimeSpan MaxPeerIdleTime_ToRemove = SendHelloRequestPeriod + TimeSpan.FromSeconds(3);
        /// <summary>
        /// 2 s + 1 s means a peer is shared only if it was heard from within 3 s, which is sooner
        /// than the 5 s removal limit above.
        /// </summary>
        internal static readonly TimeSpan MaxPeerIdleTime_ToShare = SendHelloRequestPeriod + TimeSpan.FromSeconds(1);

        /// <summary>
        /// 2 s + 5 s gives a 7 s reinitialization timeout.
        /// </summary>
        internal static readonly TimeSpan ReinitializationTimeout = SendHelloRequestPeriod + TimeSpan.FromSeconds(5);

        internal const int CoordinatorPeer_MaxConnectedPeersToAccept = 10000;
        internal const int SharedPeer_MaxConnectedPeersToAccept = 10000;
        internal const int UserPeer_MaxConnectedPeersToAccept = 60;

        internal const int ConnectedPeerMaxStreamsCount = 30;

        public ushort? LocalUdpPortRangeStart { get; set; }
        public ushort? DesiredLocalUdpPortRangeStart { get; set; }

        public IPEndPoint[] Coordinators;
        public string CoordinatorsString
        {
            get
            {
                // A null array becomes an empty string, and the setter turns an empty string back
                // into null, so a round trip keeps the value.
                if (Coordinators == null)
                {
                    return "";
                }

                return string.Join(";", Coordinators.Select(x => x.ToString()));
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    Coordinators = null;
                    return;
                }

                Coordinators = value.Split(';')
                    .Select(valueStr =>
                    {
                        return new
                        {
                            valueStr = valueStr,
                            pos = valueStr.IndexOf(':')
                        };
                    })
                    .Where(a => a.pos != -1)
                    .Select(a => new IPEndPoint(IPAddress.Parse(a.valueStr.Substring(0, a.pos)), int.Parse(a.valueStr.Substring(a.pos + 1))))
                    .ToArray();
            }
        }

        public bool RoleAsUser { get; set; }
        public bool RoleAsSharedPassive { get; set; }
        public bool RoleAsCoordinator { get; set; }

        public float MaxLocalTxBandwidthMbps
        {
            get
            {
                // The value is stored in bytes, so the stored default of 104,857,600 reads back as
                // 100.
                return MaxLocalTxBandwidth / 1024.0f / 1024.0f;
            }
            set
            {
                MaxLocalTxBandwidth = value * 1024.0f * 1024.0f;
            }
        }

        public int SocketsCount { get; set; } = 1;
        public int SenderThreadsCount { get; set; } = 4;

        /// <summary>
        /// The default is 100 * 1024 * 1024 bytes, which MaxLocalTxBandwidthMbps exposes in units
        /// of 1024 * 1024.
        /// </summary>
        public float MaxLocalTxBandwidth = 100.0f * 1024.0f * 1024.0f;

        public bool DisableNatRouterConfiguration { get; set; }
    }
}
