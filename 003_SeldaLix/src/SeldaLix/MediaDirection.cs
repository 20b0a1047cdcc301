using System;

namespace SeldaLix
{
    /// <summary>
    /// Direction of media from a point towards its peer; Both is SendOnly | ReceiveOnly.
    /// </summary>
    [Flags]
    public enum MediaDirection
    {
        None = 0,
        SendOnly = 1,
        ReceiveOnly = 2,
        Both = SendOnly | ReceiveOnly
    }

    public static class MediaDirectionProcedures
    {
        /// <summary>
        /// The same connection seen from the peer: sending becomes receiving and back.
        /// </summary>
        public static MediaDirection GetOppositeDirection(MediaDirection direction)
        {
            var r = MediaDirection.None;
            if ((direction & MediaDirection.SendOnly) != 0)
                r |= MediaDirection.ReceiveOnly;
            if ((direction & MediaDirection.ReceiveOnly) != 0)
                r |= MediaDirection.SendOnly;
            return r;
        }
    }
}
