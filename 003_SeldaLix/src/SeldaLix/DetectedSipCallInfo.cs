using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// What the packet analyser found about one SIP call in captured packets. Declared with the fields that the built files read.
    /// </summary>
    [ComVisible(true), Guid("C0AA5F89-2793-4B7D-999C-9BED0FCB684F")]
    public struct DetectedSipCallInfo
    {
    }
}
