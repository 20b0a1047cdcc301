using System.Configuration;

namespace SeldaLix.VoipStatus.Properties
{
    /// <summary>
    /// Application settings, read from the applicationSettings section of Web.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool RequireHttps => (bool)this[nameof(RequireHttps)];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool DownloadVoipReadinessTestFromCurrentDomain => (bool)this[nameof(DownloadVoipReadinessTestFromCurrentDomain)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SmtpUserName => (string)this[nameof(SmtpUserName)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SmtpPassword => (string)this[nameof(SmtpPassword)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SmtpServerHost => (string)this[nameof(SmtpServerHost)];

        [ApplicationScopedSetting, DefaultSettingValue("25")]
        public int SmtpServerPort => (int)this[nameof(SmtpServerPort)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool SmtpUseSsl => (bool)this[nameof(SmtpUseSsl)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SmtpFrom => (string)this[nameof(SmtpFrom)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SendGridApiKey => (string)this[nameof(SendGridApiKey)];
    }
}
