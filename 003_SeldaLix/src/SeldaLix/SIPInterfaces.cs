/*
 * Defines COM-visible types shared by the SIP code: a log level ranked by detail, and a snapshot
 * of media gateway load.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace SeldaLix
{
    [ComVisible(true), Guid("D37D7022-3359-4D56-BD6B-CCE36B519461")]
    public enum LogLevel
    {
        /// <summary>
        /// Values rise with detail, from Error at 0 to Trace at 4.
        /// </summary>
        Error = 0,
        Warning = 1,
        Info = 2,
        Debug = 3,
        Trace = 4
    }

    [ComVisible(true), Guid("E5F684C7-BC1B-4FF3-A752-F852C5D44AA9")]
    public struct MediaGatewayStatistics
    {
        /// <summary>
        /// Largest media processor clock delay, in milliseconds.
        /// </summary>
        public double     MediaProcessorMaxClockDelayMs;
        public int        RtpChannelsCount;
        public int        G711EncodersCount;
        public int        G729EncodersCount;
        public int        G711DecodersCount;
        public int        G729DecodersCount;
    }
}
