using System;
using System.IO;

namespace SeldaLix
{
    /// <summary>
    /// Which product the running program is: its start (CLI, service) sets this before building
    /// MainViewModel; the library reads it to switch features.
    /// </summary>
    public static class ProductInfo
    {
        public static bool ProductIsSeldalixSipTester { get; set; }
        public static bool ProductIsSeldalixSmsTester { get; set; }
        public static bool ProductIsSeldalixSoftswitch { get; set; }

        public static bool EnableSip { get; set; } = true;

        private static bool? _enableSimManagement, _enableVoipMarketplaceFeatures;

        /// <summary>
        /// GoIP gateways and SIMs: a softswitch feature unless set otherwise.
        /// </summary>
        public static bool EnableSimManagement
        {
            get { return _enableSimManagement ?? ProductIsSeldalixSoftswitch; }
            set { _enableSimManagement = value; }
        }

        /// <summary>
        /// Originator sign-up and payments: a softswitch feature unless set otherwise.
        /// </summary>
        public static bool EnableVoipMarketplaceFeatures
        {
            get { return _enableVoipMarketplaceFeatures ?? ProductIsSeldalixSoftswitch; }
            set { _enableVoipMarketplaceFeatures = value; }
        }

        public static bool EnableVoipRetailFeatures { get; set; }

        public static string ProductTypeAndVersion { get; set; }
        public static string WebInterfaceAppTitle { get; set; }
        public static string WebInterfaceAppTitlePrefix { get; set; }
    }

    public static class CompilationInfo
    {
        /// <summary>
        /// The build time of this library: the time its file was written.
        /// </summary>
        public static DateTime GetCompilationDateTimeUtc()
        {
            return File.GetLastWriteTimeUtc(typeof(CompilationInfo).Assembly.Location);
        }
    }
}
