/*
 * Removes installed components (printer drivers, WIA scanner drivers, fonts and apps), choosing a
 * removal strategy from each component's type and name and reporting an UninstallationStatus.
 * Printer, WIA and File Management Utility removals go through a KmInst wrapper bound to the
 * architecture-specific executable picked in the constructor. Apps and fonts run the component's
 * own uninstall command in a child process, and success is then judged by asking the installation
 * service whether the app or the fonts are still present. Every Uninstall call ends by refreshing
 * the shell icon cache. PNF files are read as INI data to test compatibility and to build app
 * components, and the machine can be restarted on request.
 */
namespace WebInstaller.Services
{
    using Ookii.Dialogs.Wpf;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Threading.Tasks;
    using WebInstaller.Model;
    using Serilog;

    public class UninstallationService : IUninstallationService
    {
        private readonly IInstallationService _installationService;
        private readonly SystemUtility _systemUtility;

        private const string INFORMATION_IDENTIFIER = "Information";
        private const string VERSION_IDENTIFIER = "Version";
        private const string NAME_IDENTIFIER = "Name";
        private const string ATTRIBUTE_IDENTIFIER = "Attribute";
        private const string HANDLER_IDENTIFIER = "Handler";
        private const string APPREMOVE_IDENTIFIER = "AppRemove";
        private const string REMOVECMD_IDENTIFIER = "RemoveCmd";
        public IniParser.FileIniDataParser Parser { get; set; }
        public string UninstallerLocation { get; set; }
        public string Environ { get; set; }

        public string[] ProhibitedList { get; set; } = new string[] { "snmpco.pnf" };

        public UninstallationService(IInstallationService installationService, SystemUtility systemUtility)
        {
            this._installationService = installationService;
            this._systemUtility = systemUtility;
            // Skipping invalid lines and accepting duplicate keys and sections lets irregular PNF
            // files parse instead of throwing; the same parser serves both PNF readers below.
            Parser = new IniParser.FileIniDataParser(new IniParser.Parser.IniDataParser(new IniParser.Model.Configuration.IniParserConfiguration
            {
                SkipInvalidLines = true,
                AllowDuplicateKeys = true,
                AllowDuplicateSections = true
            }));
            // 64-bit is tested first, so a system reporting both flags gets the x64 tool; Environ
            // is later passed as the -env value of the printer driver removal command.
            if (_systemUtility.Is64Bit)
            {
                UninstallerLocation = "Utils\\kminst64.exe";
                Environ = "Windows x64";
            }
            else if (_systemUtility.IsArm)
            {
                UninstallerLocation = "Utils\\kminstarm.exe";
                Environ = "Windows ARM";
            }
            else
            {
                UninstallerLocation = "Utils\\kminst32.exe";
                Environ = "Windows NT x86";
            }
        }

        /// <summary>
        /// A PNF qualifies only when all of these hold: it parses, its file name is not on
        /// ProhibitedList, its Information Attribute is present and does not start with HIDE, and
        /// its Handler is one of four DLL names. Any exception is logged and counts as not
        /// compatible.
        /// </summary>
        private bool IsPNFCompatible(string location)
        {
            Log.Information("Checking if PNF {PnfLocation} is compatible", location);
            try
            {
                var data = this.Parser.ReadFile(location);
                // The file name is lowercased before comparing, so ProhibitedList entries only
                // match if they are written in lowercase.
                if (this.ProhibitedList.Any(prohibited => Path.GetFileName(location).ToLower().Equals(prohibited)))
                    return false;

                string attributeInfo = data[INFORMATION_IDENTIFIER][ATTRIBUTE_IDENTIFIER];
                if (attributeInfo == null || attributeInfo.StartsWith("HIDE"))
                    return false;

                var handler = data[INFORMATION_IDENTIFIER][HANDLER_IDENTIFIER];
                // Handler names are compared case-sensitively; a missing handler makes Equals
                // throw, which the catch turns into false.
                if (
                    !(handler.Equals("DriverDll.dll")) &&
                    !(handler.Equals("KMNV.dll")) &&
                    !(handler.Equals("StmSubDll.dll")) &&
                    !(handler.Equals("ClientTool.dll"))
                   ) return false;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when checking if PNF {PnfLocation} is compatible", location);
                return false;
            }
        }

        /// <summary>
        /// Builds an APP component from a PNF, taking the Information Name with surrounding double
        /// quotes trimmed and the AppRemove RemoveCmd as its removal arguments. Any failure is
        /// logged and yields null, so callers must check for it.
        /// </summary>
        private Component GetComponentFromPNF(string location)
        {
            Log.Information("Creating component from {PnfLocation}", location);
            try
            {
                var data = this.Parser.ReadFile(location);

                var name = data[INFORMATION_IDENTIFIER][NAME_IDENTIFIER].Trim('"');
                var removeString = data[APPREMOVE_IDENTIFIER][REMOVECMD_IDENTIFIER];

                // Only the first matching key is replaced. For example, "Status Monitor 3" becomes
                // "Jalrovik Status Monitor 3".
                var replacementDictionary = new Dictionary<string, string>() { { "Status Monitor", "Jalrovik Status Monitor" } };
                // FirstOrDefault on a dictionary returns a default pair whose Key is null when
                // nothing matches, which the check below relies on.
                var comparison = replacementDictionary.FirstOrDefault(c => name.Contains(c.Key));
                if (comparison.Key != null)
                {
                    name = name.Replace(comparison.Key, comparison.Value);
                }

                return new Component
                {
                    Name = name,
                    RemoveCmd = removeString,
                    Type = ComponentType.APP,
                    PnfLocation = location
                };
            } catch (Exception ex)
            {
                Log.Error(ex, "Error when creating component from {PnfLocation}", location);
                return null;
            }
        }

        
        /// <summary>
        /// Marks the item UNINSTALLING, dispatches on the component's type and name, and stores the
        /// helper's result on the item. Any exception from a helper or the default case is logged
        /// and turned into FAILED rather than rethrown, and the finally block refreshes the icon
        /// cache on every exit path.
        /// </summary>
        public async Task<UninstallationStatus> Uninstall(UninstallationItem item)
        {
            Log.Information("Uninstalling component {Component}", item.Component.Name);

            try
            {
                var component = item.Component;

                // Set before dispatch so the item shows UNINSTALLING while the helper runs; every
                // branch then overwrites it.
                item.Status = UninstallationStatus.UNINSTALLING;
                switch (component.RetrieveType())
                {
                    case ComponentType.PRINTER:

                        item.Status = await UninstallPrinterDriver(component).ConfigureAwait(false);
                        break;
                    case ComponentType.SCANNER:

                        // A scanner named neither TWAIN nor WIA is FAILED. The finally block still
                        // clears the icon cache.
                        if (item.Component.Name.Contains("TWAIN"))
                        {
                            item.Status = await UninstallApp(component).ConfigureAwait(false);
                        }
                        else if (item.Component.Name.Contains("WIA"))
                        {
                            item.Status = await UninstallWIADriver(component).ConfigureAwait(false);
                        }
                        else
                        {
                            return item.Status = UninstallationStatus.FAILED;
                        }
                        break;
                    case ComponentType.APP:
                        // FONTS must match exactly, while File Management Utility may appear
                        // anywhere in the name; every other app uses the generic uninstaller path.
                        if (component.Name.Equals("FONTS"))
                            item.Status = await UninstallFonts(component).ConfigureAwait(false);
                        else if(component.Name.Contains("File Management Utility"))
                            item.Status = await UninstallAppViaKmInst(component).ConfigureAwait(false);
                        else item.Status = await UninstallApp(component).ConfigureAwait(false);
                        break;
                    // Utilities use the same process-based removal as ordinary apps.
                    case ComponentType.UTIL:
                        item.Status = await UninstallApp(component).ConfigureAwait(false);
                        break;

                    default:
                        throw new Exception(string.Format("Unknown component type {0}", component.Type));
                }

                return item.Status;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when uninstalling component {Component}", item.Component.Name);
                item.Status = UninstallationStatus.FAILED;
                return item.Status;
            } finally
            {
                this.ClearIconCache();
            }
        }

        /// <summary>
        /// Starts an immediate reboot with zero delay and blocks until shutdown.exe returns.
        /// </summary>
        public void InitiateRestart() 
        {
            Process restartProc = CreateProcess("shutdown.exe", "-r -t 0");
            restartProc.Start();
            restartProc.WaitForExit();
        }

        /// <summary>
        /// Runs two KmInst sessions in sequence: one removes the printer queue, then a fresh one
        /// removes the driver. Exit codes are only logged, so the result is UNINSTALLED whenever no
        /// exception escapes. The task is already completed when returned, because all the work
        /// runs on the calling thread.
        /// </summary>
        protected Task<UninstallationStatus> UninstallPrinterDriver(Component component)
        {
            var printer = component.DeviceModel;
            Log.Information("Uninstalling {ComponentName} on device {DeviceName} {DeviceAddress}",
                component.Name, printer.CleanName, printer.Address);
            
            KmInstWrapper.KmInstFunctions kminst = new KmInstWrapper.KmInstFunctions(UninstallerLocation, "KmInst");

            try
            {
                var task = new TaskCompletionSource<UninstallationStatus>();

                // Each space becomes #\, so "Office Printer 2" is sent as "Office#\Printer#\2".
                var printerName = component.Name.Replace(" ", "#\\");
                var command = "RMVPRN -p \"" + printerName + "\"";

                var response = "";

                var exitCode = kminst.ProcessCommand(command, ref response);

                // The first session is cleaned before the second is created, because the finally
                // block only cleans whichever instance the variable holds at exit.
                kminst.Clean();

                Log.Information("Removing printer: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}",
                    command, response, exitCode);

                kminst = new KmInstWrapper.KmInstFunctions(UninstallerLocation, "KmInst");

                // The driver name is the component name, and the environment comes from the
                // constructor, such as "Windows x64" on 64-bit systems.
                command = "RMVDRV -d \"" + component.Name + "\" -env \"" + Environ + "\" -v3 -rmdp";
                // For XPS class drivers, the driver name is rebuilt from the device's clean name
                // with a "Jalrovik " prefix, in place of the component name.
                if (printer.CleanName.Contains("XPS Class Driver"))
                {
                    command = "RMVDRV -d \"Jalrovik " + printer.CleanName + "\" -env \"" + Environ + "\" -v3 -rmdp";
                }

                response = "";

                exitCode = kminst.ProcessCommand(command, ref response);
                Log.Information("Uninstalling printer driver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}",
                    command, response, exitCode);
                task.SetResult(UninstallationStatus.UNINSTALLED);

                return task.Task;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while uninstalling {ComponentName} on device {DeviceName} {DeviceAddress}",
                    component.Name, printer.CleanName, printer.Address);
                throw;
            }
            finally
            {
                kminst.Clean();
            }
        }

        /// <summary>
        /// Removes a WIA scanner driver through one KmInst session, identifying it by device clean
        /// name, component name and hardware id. As with printers, the exit code is only logged and
        /// the result is UNINSTALLED unless an exception escapes.
        /// </summary>
        protected Task<UninstallationStatus> UninstallWIADriver(Component component)
        {
            var scanner = component.DeviceModel;
            Log.Information("Uninstalling {ComponentName} on device {DeviceName} {DeviceAddress}",
                component.Name, scanner.CleanName, scanner.Address);

            KmInstWrapper.KmInstFunctions kminst = new KmInstWrapper.KmInstFunctions(UninstallerLocation, "KmInst");

            try
            {
                var task = new TaskCompletionSource<UninstallationStatus>();

                var command = "RMVWIA -d \"" + component.DeviceModel.CleanName + "\" -p \"" + component.Name + "\" -hid \"" + scanner.HardwareId + "\"";

                var response = "";

                var exitCode = kminst.ProcessCommand(command, ref response);

                Log.Information("Uninstalling wia scanner driver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}",
                    command, response, exitCode);
                task.SetResult(UninstallationStatus.UNINSTALLED);

                return task.Task;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while uninstalling {ComponentName} on device {DeviceName} {DeviceAddress}",
                    component.Name, scanner.CleanName, scanner.Address);
                throw;
            }
            finally
            {
                kminst.Clean();
            }
        }

        /// <summary>
        /// Runs the component's uninstall executable with RemoveCmd as its arguments, waits for it
        /// without a time limit, then decides the outcome by whether an installed app with exactly
        /// the same name remains. TWAIN Driver and Net Direct Print apps that remain get one retry
        /// with empty arguments. The retry cannot repeat, because RemoveCmd is then empty.
        /// </summary>
        protected async Task<UninstallationStatus> UninstallApp(Component component)
        {
            Log.Information("Uninstalling {ComponentName}", component.Name);

            try
            {
                var uninstallProcess = CreateProcess(component.UninstallString, "");
                uninstallProcess.StartInfo.Arguments = component.RemoveCmd;
                Log.Debug("UninstallProcess StartInfo: {FileName} {Arguments}",
                    uninstallProcess.StartInfo.FileName, uninstallProcess.StartInfo.Arguments);
                uninstallProcess.Start();
                uninstallProcess.WaitForExit();

                var result = _installationService.GetInstalledApps().Any(c => c.Name.Equals(component.Name)) ?
                    UninstallationStatus.FAILED : UninstallationStatus.UNINSTALLED;
                var isTwainOrNetPrint = (component.Name.Contains("TWAIN Driver") || component.Name.Contains("Net Direct Print"));
                var failedWithQuietCommand = (result == UninstallationStatus.FAILED 
                                                && isTwainOrNetPrint
                                                && component.RemoveCmd != "");
                if (failedWithQuietCommand)
                {
                    // Clearing RemoveCmd also changes the caller's component, and it is what stops
                    // the recursion after one retry.
                    component.RemoveCmd = "";
                    uninstallProcess.Dispose();
                    return await UninstallApp(component);
                }

                Log.Information("Finished uninstalling component {ComponentName}", component.Name);

                uninstallProcess.Dispose();

                return result;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Log.Warning("Error while uninstalling {ComponentName}, the uninstaller file is not found, remove this in the registry",
                    component.Name);
                if (string.IsNullOrEmpty(component.RegKeyName)) throw;

                var regKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                List<Microsoft.Win32.RegistryView> regViews = new List<Microsoft.Win32.RegistryView>();
                regViews.Add(Microsoft.Win32.RegistryView.Registry32);
                regViews.Add(Microsoft.Win32.RegistryView.Registry64);
                // Both the 32-bit and the 64-bit registry views are cleared because the entry may
                // sit under either; an ArgumentException means the key is absent in that view and
                // is ignored.
                foreach(var regView in regViews)
                {
                    using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, regView).OpenSubKey(regKey, true))
                    {
                        try
                        {
                            key.DeleteSubKeyTree(component.RegKeyName);
                        }
                        catch (ArgumentException)
                        {

                        }
                    }
                }

                // Success is still judged by the installed-apps list, not by whether the registry
                // deletes ran.
                return _installationService.GetInstalledApps().Any(c => c.Name.Equals(component.Name)) ?
                    UninstallationStatus.FAILED : UninstallationStatus.UNINSTALLED;
            } catch (Exception ex)
            {
                Log.Error(ex, "Error while uninstalling {ComponentName}", component.Name);
                throw;
            }
        }

        /// <summary>
        /// Closes a running FileManagementUtility instance, runs kminst REMOVE with the first PNF
        /// beside the uninstaller, and on success deletes the start menu and installer folders. The
        /// returned status is FAILED while the app is still among the installed apps.
        /// </summary>
        protected Task<UninstallationStatus> UninstallAppViaKmInst(Component component)
        {
            Log.Information("Uninstalling {ComponentName} via UninstallAppViaKmInst", component.Name);

            KmInstWrapper.KmInstFunctions kminst = new KmInstWrapper.KmInstFunctions(UninstallerLocation, "KmInst");

            try
            {
                var task = new TaskCompletionSource<UninstallationStatus>();

                // Only the first matching process is killed; any further instances stay running.
                var fileProcesses = Process.GetProcessesByName("FileManagementUtility");
                if (fileProcesses.Count() != 0) fileProcesses.FirstOrDefault().Kill();

                var programPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "Jalrovik");
                var programStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Jalrovik");
                var languageId = 9;
                // On 64-bit systems ProgramW6432 points at the native Program Files folder even
                // from a 32-bit process, and the start menu path gains a Programs level.
                if (_systemUtility.Is64Bit)
                {
                    programPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "Jalrovik");
                    programStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                        "Programs", "Jalrovik");
                }


                // Takes the first PNF in the uninstaller's own folder, ignoring subfolders; when
                // there is none, the -i value is formatted as an empty string.
                var pnfLocation = Directory.EnumerateFiles(Path.GetDirectoryName(component.UninstallString), "*.pnf", SearchOption.TopDirectoryOnly).FirstOrDefault();
                var command = String.Format("REMOVE -i \"{0}\" -mt \"{1}\" -ml \"{2}\" -l {3}",
                    pnfLocation, programPath, programStartMenuPath, languageId);

                var response = "";

                var exitCode = kminst.ProcessCommand(command, ref response);

                // The app counts as removed only if no installed app has exactly this name,
                // whatever the exit code was.
                var result = _installationService.GetInstalledApps().Any(c => c.Name.Equals(component.Name)) ?
                    UninstallationStatus.FAILED : UninstallationStatus.UNINSTALLED;
                // Folders are deleted only after the app has disappeared from the installed list,
                // and each deletion is recursive.
                if (result == UninstallationStatus.UNINSTALLED) 
                {
                    var programMenuFolderToRemove = Path.Combine(programStartMenuPath, component.Name);
                    var installerFolder = Path.GetDirectoryName(component.UninstallString);
                    if (Directory.Exists(programMenuFolderToRemove)) Directory.Delete(programMenuFolderToRemove, true);
                    if (Directory.Exists(installerFolder)) Directory.Delete(installerFolder, true);
                }

                Log.Information("Uninstalling {ComponentName}: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}",
                    component.Name, command, response, exitCode);
                task.SetResult(result);

                return task.Task;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while uninstalling {ComponentName}  ia UninstallAppViaKmInst", component.Name);
                throw;
            }
            finally
            {
                kminst.Clean();
            }
        }

        /// <summary>
        /// Runs the fonts uninstaller without the hidden-window settings of CreateProcess and waits
        /// at most 10 seconds. It then deletes the RegValues subtree under the fonts registry key
        /// in the operating system's native view. The result comes from the installation service's
        /// fonts status rather than from the process exit.
        /// </summary>
        protected Task<UninstallationStatus> UninstallFonts(Component component)
        {
            Log.Information("Uninstalling {ComponentName}", component.Name);

            try
            {
                var task = new TaskCompletionSource<UninstallationStatus>();

                var uninstallProcess = new Process();
                uninstallProcess.StartInfo.FileName = component.UninstallString;
                uninstallProcess.StartInfo.Arguments = component.RemoveCmd;
                Log.Debug("UninstallProcess StartInfo: {FileName} {Arguments}",
                    uninstallProcess.StartInfo.FileName, uninstallProcess.StartInfo.Arguments);

                uninstallProcess.Start();
                // WaitForExit(10000) returns after 10 seconds even if the process is still
                // running, and the code carries on regardless.
                uninstallProcess.WaitForExit(10000);

                var regKey = @"SOFTWARE\Jalrovik Caldaza\KcInst32\FONTS";
                var regView = Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 :
                    Microsoft.Win32.RegistryView.Registry32;

                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, regView).OpenSubKey(regKey, true))
                {
                    // DeleteSubKeyTree throws ArgumentException when RegValues is absent, which
                    // Uninstall then reports as FAILED.
                    key.DeleteSubKeyTree("RegValues");
                }

                var result = (_installationService.GetFontsStatus() == InstallationStatus.NOTINSTALLED) ?
                    UninstallationStatus.UNINSTALLED : UninstallationStatus.FAILED;
                
                Log.Information("Finished uninstalling component {ComponentName}", component.Name);

                task.SetResult(result);

                uninstallProcess.Dispose();

                return task.Task;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while uninstalling {ComponentName}", component.Name);
                throw;
            }
        }

        /// <summary>
        /// Builds a hidden, windowless process with redirected input and output; UseShellExecute
        /// must be false for the redirection to be allowed. Nothing is started here.
        /// </summary>
        protected Process CreateProcess(string fileName = "", string arguments = "")
        {
            return new Process()
            {
                StartInfo = {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
        }

        /// <summary>
        /// Runs ie4uinit -show to refresh the shell's icon cache and does not wait for it.
        /// Sysnative is tried first because it reaches the 64-bit System32 from a 32-bit process;
        /// where it does not exist, System32 is used.
        /// </summary>
        protected void ClearIconCache()
        {
            const string ie4uinitFileName = @"ie4uinit.exe";
            var ie4uinitPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Sysnative", ie4uinitFileName);
            if (!File.Exists(ie4uinitPath)) ie4uinitPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", ie4uinitFileName);

            Process clearIconCache = CreateProcess(ie4uinitPath, "-show");
            clearIconCache.Start();
            // Dispose releases only the handle; the started process keeps running.
            clearIconCache.Dispose();
        }
    }

    /// <summary>
    /// Plain holder for a printer name, driver name, port, hardware id and version; the
    /// parameterless constructor sets all five to empty strings so that none starts out null.
    /// </summary>
    internal class MiniComponentHolder
    {
        public MiniComponentHolder(string printerName, string driverName, string port, string hardwareId, string version)
        {
            this.PrinterName = printerName;
            this.DriverName = driverName;
            this.Port = port;
            this.HardwareId = hardwareId;
            this.Version = version;
        }

        public MiniComponentHolder() : this("", "", "", "", "")
        {
        }

        public string PrinterName { get; set; }

        public string DriverName { get; set; }

        public string Port { get; set; }

        public string HardwareId { get; set; }

        public string Version { get; set; }
    }
}
