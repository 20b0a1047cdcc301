using System;

namespace SeldaLix
{
    /// <summary>
    /// The native T.38 fax library that SipModule loads after the engine. It is not rebuilt:
    /// creating it fails, and SipModule keeps the message for FaxServer's error
    /// ("T.38 fax library initialization failed: ...").
    /// </summary>
    public class FaxModule : IDisposable
    {
        public FaxModule()
        {
            throw new NotSupportedException("T.38 fax library is not available");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The SIP tester's start-up splash; it only logs here, the GUI shows no splash.
    /// </summary>
    public static class SplashScreen
    {
        public static void OnSecurityFeaturesEnabled_SipThread()
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Info, "security features are enabled in the media gateway");
        }
    }
}
