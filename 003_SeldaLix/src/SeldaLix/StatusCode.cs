using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// SIP response status codes (RFC 3261); Null is no response. Codes read from CallXML or
    /// routing are cast from their numbers.
    /// </summary>
    [ComVisible(true), Guid("5E2B8F3A-1C47-4D9E-A6B0-8D3F2C7E9A14")]
    public enum StatusCode
    {
        Null = 0,
        SessionProgress = 183,
        OK = 200,
        Accepted = 202,
        Unauthorized = 401,
        RequestTerminated = 487,
        NotAcceptableHere = 488,
        ServerInternalError = 500,
        ServiceUnavailable = 503,
        Declined = 603
    }
}
