/*
 * Defines the callback a packet analyser uses to log and to report SIP calls it detects. The event
 * type tells whether a call was created, updated, destroyed or re-invited. The two flags mark
 * destroyed calls whose packets are then fetched on the GUI thread, and calls found while loading
 * a pcap file.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
	[ComVisible(true), Guid("2B829280-9521-4579-8EF2-689B92054A89")]
	public interface IPacketAnalyserManager
	{
        void WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel);
        LogLevel GetLogLevel();
        bool OnSipCallDetected(
            IPacketAnalyserManager_OnSipCallDetected_EventType eventType,
            string callId, DetectedSipCallInfo info, bool whenDestroyed_NeedToCall_TryGetDetectedSipCallInfo_InGuiThread_AndGetSipPackets, bool loadingPcapFile);
	}

    [ComVisible(true), Guid("78954B01-5B9D-4B8A-8177-C4CD40FF96A7")]
	public enum IPacketAnalyserManager_OnSipCallDetected_EventType 
    {
        /// <summary>
        /// Values are set explicitly so COM clients see stable numbers.
        /// </summary>
        created = 0,
        updated = 1,
        destroyed = 2,
        reinvite = 3
    }

}
