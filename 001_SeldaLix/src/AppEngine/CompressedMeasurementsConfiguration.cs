/*
 * Holds settable float defaults giving first and maximum range values for bandwidth, round-trip
 * time, packet loss and instant jitter.
 */
namespace SeldaLix.AppEngine;

public class CompressedMeasurementsConfiguration
{
     /// <summary>
     /// Bandwidth alone has no first-range setting.
     /// </summary>
     public float BandwidthMaxRange { get; set; } = 0.4f;
     public float RttMaxRange { get; set; } = 0.6f;
     public float RttFirstRangeMs { get; set; } = 25f;
     public float PacketLossFirstRange { get; set; } = 0.01f;
     public float PacketLossMaxRange { get; set; } = 0.6f;
     public float InstantJitterFirstRange { get; set; } = 80f;
     public float InstantJitterMaxRange { get; set; } = 0.6f;
}
