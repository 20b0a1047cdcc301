/*
 * Declares a completion delegate and enums for player actions and RTP payloads.
 */
using System;

namespace SeldaLix
{
    public delegate void OperationCompletedEventHandler(Exception exc);
    public enum LocalAudioPlayerControlAction
        : int
    {
        seekRelative = 1,
        pauseResume = 2,

    }


    public enum PayloadType
        : int
    {
        Unknown = -1,
        /// <summary>
        /// Numbers follow the static RTP payload types.
        /// </summary>
        G711U = 0,
        GSM = 3,
        G711A = 8,
        G723 = 4,
        G729 = 18
    }

}
