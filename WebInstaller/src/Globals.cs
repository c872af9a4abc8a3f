using System.Globalization;
using System.Net;
using Downloader;
using WebInstaller.ViewModel;

namespace WebInstaller
{
    /// <summary>
    /// State shared across services and view models for the life of the process.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The options every package download uses.
        /// </summary>
        public static DownloadConfiguration DownloadConfiguration { get; set; } = new DownloadConfiguration();

        /// <summary>
        /// The proxy with the credentials the user entered, once a 407 asked for them.
        /// </summary>
        public static IWebProxy GlobalProxy { get; set; }

        /// <summary>
        /// The UI culture of the system, before the saved language is applied.
        /// </summary>
        public static CultureInfo OriginalUICulture { get; set; }

        public static bool IsUsingInternet { get; set; }

        public static bool IsInstalling { get; set; }

        public static bool IsUninstalling { get; set; }

        public static bool IsForMaintenanceFlow { get; set; }

        /// <summary>
        /// The SNMP settings discovery uses; the settings dialog replaces them when saved.
        /// </summary>
        public static SNMPSettingsViewModel SNMPSettingsVM { get; set; } = new SNMPSettingsViewModel();
    }
}
