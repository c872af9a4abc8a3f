/*
 * Enables a printer plugin by sending a command to a helper executable through KmInstFunctions. On
 * a success status it then calls SetChinaRed for the same device. The helper binary is chosen
 * once, in the constructor, and each call uses its own shared folder, which is cleaned afterwards.
 */
using System;
using System.IO;
using System.Linq;
using KmInstWrapper;
using Serilog;

namespace WebInstaller.Services
{
    public class PluginService : IPluginService
    {
        private readonly IPrinterService _printerService;
        private readonly SystemUtility _systemUtility;
        private string PostInstCoreLocation { get; set; }
        public PluginService(IPrinterService printerService, SystemUtility systemUtility)
        {
            _printerService = printerService;
            _systemUtility = systemUtility;
            string executableDirectory = Path.GetDirectoryName(typeof(PluginService).Assembly.Location);
            // The 64-bit check comes first, so a system reporting both flags gets the 64-bit
            // helper.
            if (_systemUtility.Is64Bit)
            {
                PostInstCoreLocation = Path.Combine(executableDirectory, "Utils", "postinstcore64.exe");
            }
            else if (_systemUtility.IsArm)
            {
                PostInstCoreLocation = Path.Combine(executableDirectory, "Utils", "postinstcorearm.exe");
            }
            else
            {
                PostInstCoreLocation = Path.Combine(executableDirectory, "Utils", "postinstcore32.exe");
            }
        }
        public bool Enable(string deviceName, string pluginLocation)
        {
            Log.Information("Enabling plugin {Plugin} on device {DeviceName}", pluginLocation, deviceName);
            var sharedFolderPath = $"PostInstCore32-{Guid.NewGuid()}";
            var kmInstFunctions = new KmInstFunctions(PostInstCoreLocation, sharedFolderPath);
            try
            {
                // Quotes are stripped so the values cannot close the quoted arguments early; a
                // null value becomes an empty argument.
                var safeDeviceName = deviceName?.Replace("\"", string.Empty);
                var safePluginLocation = pluginLocation?.Replace("\"", string.Empty);
                var payload = $"PLUGINS -ENABLE -p \"{safeDeviceName}\" -dll \"{safePluginLocation}\"";
                var responseString = "";
                var exitCode = kmInstFunctions.ProcessCommand(payload, ref responseString);

                Log.Information(
                    "Checking status: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}",
                    payload, responseString, exitCode);

                // The status is the second space-separated token if, with quotes trimmed, it is
                // all digits; otherwise it is the first token. So '0 "1"' gives 1 and '2 done'
                // gives 2, and a response without a space throws.
                var statusString = responseString.Split(' ')[1];
                if (statusString.Trim('"').All(char.IsDigit) && !string.IsNullOrEmpty(statusString.Trim('"')))
                {
                    exitCode = int.Parse(statusString.Trim('"'));
                }
                else
                {
                    exitCode = int.Parse(responseString.Split(' ')[0]);
                }

                // Codes 0 and 1 both count as success, and any other code returns false.
                var result = exitCode == 0 || exitCode == 1;
                if (result)
                {
                    result = _printerService.SetChinaRed(deviceName, out var error);

                    if (!result)
                    {
                        // A SetChinaRed failure becomes an exception, so false comes only from the
                        // status code.
                        throw new Exception(error);
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while enabling plugin {Plugin} on device {DeviceName}", pluginLocation,
                    deviceName);

                throw;
            }
            finally
            {
                // This runs whether the call succeeds or the catch rethrows.
                kmInstFunctions.Clean();
            }
        }
    }
}
