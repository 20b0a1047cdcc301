using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// Names of the settings: each is a child element of the settings file's root, holding the
    /// value as its text (UasCredentials holds credential elements).
    /// </summary>
    [ComVisible(true), Guid("3B9D4C1E-6A2F-4E57-8C1D-9F0B7A6E2D43")]
    public enum SettingsNames
    {
        CdrOdbcConnectionString,
        CdrStatisticsReadTimeoutS,
        CsvDelimiter,
        DefaultSignalDetectorThresholdDb,
        EnableLightweightMediaProcessing,
        EnableMultiTenancy,
        EnableSoundCardModule,
        EnableWinpcapRtpSender,
        FirewallSipAllowedIps,
        FirewallSipIsEnabled,
        FirewallSipMaxNumberOf401ResponsesToBlockAttack,
        FirewallSipMaxNumberOf403ResponsesToBlockAttack,
        FirewallSipPotentialAttackInactivityTimeoutH,
        FirewallWebAllowedIps,
        FirewallWebBadPasswordRequestsCountResetTimeoutH,
        FirewallWebIsEnabled,
        FirewallWebMaxNumberOfBadPasswordRequestsToBlockAttack,
        GoipRcsAddress,
        GoipRcsPort,
        LicenseKey,
        LicenseProgram0,
        LocalSIPPort,
        LocalSmppAddress,
        LocalSmppPorts,
        MailSenderFrom,
        MailSenderPassword,
        MailSenderServer,
        MailSenderServerPort,
        MailSenderUseSsl,
        MailSenderUserName,
        MaxCdrReaderThreadsCount,
        MaxDisplayedCdrCallsCount,
        MaxRegistrationsPerSecond,
        OssBssWebServerUrl,
        /// <summary>URL of the PayPal NVP API; empty: PayPal's sandbox or live API as the tenant chooses.</summary>
        PaypalApiUrl,
        /// <summary>PayPal's page where the payer approves an express checkout (the token is appended).</summary>
        PaypalCheckoutUrl,
        SaveReportToFileDirectory_EnableYN,
        ShowSMD,
        SipThreadMaxQueueCountToRejectNewCall,
        SipThreadMaxQueueDelayMsToBlockNewDialerCampaignCall,
        SipThreadMaxQueueDelayMsToRejectNewCall,
        UasCredentials,
        /// <summary>Base URL of the call-centre (VCC) JSON API that vccconnecttoagent calls; empty: VCC off.</summary>
        VccApiUrl,
        /// <summary>Web UI password of the user "admin"; empty: anonymous users are admin.</summary>
        WebAdminPassword,
        /// <summary>Address the web UI listens on (default 127.0.0.1).</summary>
        WebServerAddress,
        /// <summary>Port the web UI listens on (default 8080; 0: web UI off).</summary>
        WebServerPort,
        /// <summary>
        /// URL that SendDemoEvent posts events to; empty (the default) sends nothing.
        /// </summary>
        DemoEventsCollectorUrl,
        /// <summary>URL of the VoIP status site's report handler that the test node pings; empty: no ping.</summary>
        VoipStatusReportUrl,
        /// <summary>The test node's API key on the VoIP status site.</summary>
        VoipStatusApiKey,
    }
}
