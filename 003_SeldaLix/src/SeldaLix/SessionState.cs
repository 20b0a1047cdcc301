namespace SeldaLix
{
    /// <summary>
    /// State of a call's INVITE session, as shown in lower case in the calls lists.
    /// </summary>
    public enum SessionState
    {
        Null,
        Calling,
        Incoming,
        Early,
        Connecting,
        INCALL,
        Disposed
    }
}
