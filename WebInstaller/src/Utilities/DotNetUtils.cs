using Microsoft.Win32;

namespace WebInstaller
{
    /// <summary>
    /// Checks the installed .NET Framework 4.x against a required release.
    /// </summary>
    public static class DotNetUtils
    {
        /// <summary>
        /// The minimum "Release" value of each .NET Framework version.
        /// </summary>
        public enum DotNetRelease
        {
            NET45 = 378389,
            NET451 = 378675,
            NET452 = 379893,
            NET46 = 393295,
            NET461 = 394254,
            NET462 = 394802,
            NET47 = 460798,
            NET471 = 461308,
            NET472 = 461808,
            NET48 = 528040,
            NET481 = 533320
        }

        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        /// <summary>
        /// True when the installed release is the required one or newer.
        /// </summary>
        public static bool IsCompatible(DotNetRelease required)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NdpKey))
            {
                return key?.GetValue("Release") is int release && release >= (int)required;
            }
        }
    }
}
