using System.Runtime.InteropServices;

namespace SeldaLix
{
    public enum EventSubscriptionState
    {
        Pending,
        Active,
        Terminated
    }

    /// <summary>
    /// The receiving side of a REFER (call transfer): it answers the REFER transaction and reports
    /// the transfer's progress with NOTIFY. Declared with the members that the built files call
    /// (the engine and its stand-in implement it).
    /// </summary>
    [ComVisible(true), Guid("9C1E5B27-4D83-4A6F-8E02-7B3D9A5C1F64")]
    public interface IReferee
    {
        void AnswerReferTransaction(StatusCode statusCode, string statusText);
        void Notify(EventSubscriptionState state, StatusCode statusCode, string statusText);
    }
}
