using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// What the packet analyser found about one SIP call in captured packets. Declared with the fields that the built files read.
    /// </summary>
    [ComVisible(true), Guid("C0AA5F89-2793-4B7D-999C-9BED0FCB684F")]
    public struct DetectedSipCallInfo
    {
        public string CallerId;
        public string CalledId;
        /// <summary>
        /// Where the INVITE came from and went to.
        /// </summary>
        public string CallerIpAddress;
        public string CalledIpAddress;
        /// <summary>
        /// RTP address and port of each side's SDP.
        /// </summary>
        public string CallerRtpAddress;
        public int CallerRtpPort;
        public string CalledRtpAddress;
        public int CalledRtpPort;
        /// <summary>
        /// The first payload type of the called side's SDP; -1: none.
        /// </summary>
        public int PayloadType;
        /// <summary>
        /// The final response to the INVITE; 0: none.
        /// </summary>
        public int StatusCode;
        /// <summary>
        /// "caller" or "called": the side that sent BYE or CANCEL.
        /// </summary>
        public string ReleasedBy;
        public DateTime Created;
        public DateTime? Trying;
        public DateTime? Ringing;
        public DateTime? SessionProgress;
        public DateTime? Answered;
        public DateTime? Destroyed;
    }
}
