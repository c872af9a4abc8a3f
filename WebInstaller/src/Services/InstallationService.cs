/*
 * Installs, upgrades and inspects printer drivers, scanner drivers, utilities and apps. It drives
 * an external installer through KmInstFunctions command strings and reads INI-style .pnf and .inf
 * descriptors with a lenient IniParser. Install and Upgrade are the entry points. Each one finds
 * or downloads a package under the static DownloadLock, extracts it with a 7z process and records
 * it in DownloadedComponents for reuse. It then dispatches on component type under the static
 * InstallationLock and re-derives the outcome through CheckStatus. The constructor fixes the
 * installer, extractor, environment strings and target folders per architecture, and the commands
 * built later embed those values and the locale code. Installed state is rebuilt by merging
 * ENUMDEVICES output, spooler queues from EnumPrinters and the registry uninstall entries.
 */
using Downloader;
using IniParser;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using KmInstWrapper;
using LocalizationResources;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebInstaller.Model;
using WebInstaller.Properties;

namespace WebInstaller.Services
{
    /// <summary>
    /// Both semaphores are static, so downloads and installs are serialized across every instance
    /// of this class. Other state, such as DownloadedComponents and the paths, belongs to each
    /// instance.
    /// </summary>
    public class InstallationService : IInstallationService
    {
        private readonly IPortManagerService _portManagerService;
        private readonly IApiService _apiService;
        private readonly IPrinterService _printerService;
        private readonly SystemUtility _systemUtility;
        private readonly IPluginService _pluginService;
        /// <summary>
        /// Holds packages already downloaded and extracted during this run. Install and Upgrade
        /// look entries up by component name, series name and IsJapanese, and only touch the list
        /// while holding DownloadLock. A hit skips both download and extraction, so two models of
        /// one series share a single extracted folder.
        /// </summary>
        public IList<DownloadLocation> DownloadedComponents { get; set; } = new List<DownloadLocation>();
        /// <summary>
        /// Relative path of the architecture-specific installer executable. Each helper passes it
        /// to a fresh KmInstFunctions instance.
        /// </summary>
        public string InstallerLocation { get; set; }
		public string ExtractorLocation { get; set; }
		public string MainTarget { get; set; }
		public string MainLocation { get; set; }
		/// <summary>
		/// Passed as -env to the ADDDRV command. On ARM it is "Windows ARM", while RealEnvironByOS
		/// carries "Windows ARM64" for the prndrvr.vbs fallback. On the other two architectures the
		/// two strings are equal.
		/// </summary>
		public string Environ { get; set; }
		public string RealEnvironByOS { get; set; }
        /// <summary>
        /// One parser shared by every .pnf and .inf read. The constructor lets it skip invalid
        /// lines and accept repeated keys and sections, so descriptors containing such lines still
        /// load instead of aborting the read.
        /// </summary>
        public IniParser.FileIniDataParser Parser { get; set; }
		/// <summary>
		/// Numeric locale code from GetLocaleID. It is sent as -l and -ul in installer commands,
		/// and GetInfLocation pads it to four digits to name a localized section: 9 becomes
		/// "Private.0009".
		/// </summary>
		public int LanguageCode;
        public string LanguageString; 
		/// <summary>
		/// A static initializer, so it is read once when the type is first used; later changes to
		/// CurrentCulture do not change it.
		/// </summary>
		public static string LanguageStringTwoLetter = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        // Constants
        private const string PRIVATE_IDENTIFIER = "Private";
		/// <summary>
		/// Architecture-specific sections that GetInfLocation consults when the localized Private
		/// section has no Inf key.
		/// </summary>
		private const string PRIVATEX64_IDENTIFIER = "Private.x64";
		private const string PRIVATEARM_IDENTIFIER = "Private.InfARM64";
		private const string INFLOCATION_IDENTIFIER = "Inf";
		private const string MANUFACTURER_IDENTIFIER = "Manufacturer";
		/// <summary>
		/// Used as a folder name under Program Files, the Start Menu and the temp folder. It is
		/// also one of the publisher values that GetInstalledList accepts, compared without regard
		/// to case.
		/// </summary>
		private const string MANUFACTURERVALUE_IDENTIFIER = "Jalrovik";
		private const string INFORMATION_IDENTIFIER = "Information";
		private const string PACKAGEKEY_IDENTIFIER = "PackageKey";
		private const string CATEGORY_IDENTIFIER = "Category";
		private const string NAME_IDENTIFIER = "Name";
		private const string REQUIRED_IDENTIFIER = "Required";
		private const string VERSION_IDENTIFIER = "Version";

        // Mutex
        private static SemaphoreSlim InstallationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the cache lookup, the download, the extraction and the DownloadedComponents
        /// update as one step, so two installs of the same component cannot both miss the cache and
        /// fetch it twice.
        /// </summary>
        private static SemaphoreSlim DownloadLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// GetRealTwoCodeID tests membership against these keys. A two-letter culture name is never
        /// "zh-Hans", "zh-Hant" or "pt-PT", so those three keys are reached only through the
        /// special zh handling or not at all.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, string> TwoCodeLanguage = new System.Collections.Generic.Dictionary<string, string>
        {
            {"ar","EN"},
            {"ca","EN"},
            {"zh-Hans","SCH"},
            {"zh-Hant","TCH"},
            {"cs","EN"},
            {"da","EN"},
            {"nl","DU"},
            {"en","EN"},
            {"fi","EN"},
            {"fr","FR"},
            {"de","DE"},
            {"el","EN"},
            {"hu","EN"},
            {"ja","JA"},
            {"it","IT"},
            {"ko","KR"},
            {"nb","EN"},
            {"pl","EN"},
            {"pt","PT-BR"},
            {"pt-PT","EN"},
            {"ro","EN"},
            {"ru","RU"},
            {"es","ES"},
            {"sv","EN"},
            {"tr","EN"},
        };

        /// <summary>
        /// Stores the dependencies, resolves the locale values, builds the parser and then picks
        /// architecture paths. Is64Bit is tested before IsArm, so a system reporting both takes the
        /// x64 branch.
        /// </summary>
        public InstallationService(
            IPortManagerService portManagerService,
            IApiService apiService,
            IPrinterService printerService,
            IPluginService pluginService,
            SystemUtility systemUtility
        )
        {
            _portManagerService = portManagerService;
            _apiService = apiService;
            _printerService = printerService;
            _pluginService = pluginService;
            _systemUtility = systemUtility;

            // Resolved once at construction, so a culture change after this point does not alter
            // the codes sent to the installer.
            LanguageCode = GetLocaleID();
            LanguageString = GetLocaleString();

            // Duplicate sections are merged instead of throwing, and invalid lines are skipped.
            // Every Parser.ReadFile call in this class relies on this configuration.
            Parser = new FileIniDataParser(
                new IniDataParser(
                    new IniParserConfiguration
                    {
                        SkipInvalidLines = true,
                        AllowDuplicateKeys = true,
                        AllowDuplicateSections = true
                    }
                )
            );

            if (_systemUtility.Is64Bit)
            {
                InstallerLocation = "Utils\\kminst64.exe";
                ExtractorLocation = "Utils\\7z\\64bit\\7z.exe";
                Environ = "Windows x64";
                RealEnvironByOS = Environ;
                // %ProgramW6432% expands to the 64-bit Program Files folder even inside a 32-bit
                // process. The x86 branch below uses %ProgramFiles% instead.
                MainTarget = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), MANUFACTURERVALUE_IDENTIFIER);
                // Only the x64 branch nests the Start Menu folder under "Programs". The ARM and
                // x86 branches put it directly under CommonStartMenu.
                MainLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", MANUFACTURERVALUE_IDENTIFIER);
            }
            else
            {
                if (_systemUtility.IsArm)
                {
                    // ARM uses its own installer but the 32-bit extractor, and it sets Environ and
                    // RealEnvironByOS to different strings.
                    InstallerLocation = "Utils\\kminstarm.exe";
                    ExtractorLocation = "Utils\\7z\\32bit\\7z.exe";
                    Environ = "Windows ARM";
                    RealEnvironByOS = "Windows ARM64";
                    MainTarget = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), MANUFACTURERVALUE_IDENTIFIER);
                    MainLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), MANUFACTURERVALUE_IDENTIFIER);
                }
                else
                {
                    InstallerLocation = "Utils\\kminst32.exe";
                    ExtractorLocation = "Utils\\7z\\32bit\\7z.exe";
                    Environ = "Windows NT x86";
                    RealEnvironByOS = Environ;
                    MainTarget = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), MANUFACTURERVALUE_IDENTIFIER);
                    MainLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), MANUFACTURERVALUE_IDENTIFIER);
                }
            }
        }

        /// <summary>
        /// FONTS is answered from a single font file. Every other component is matched against the
        /// full installed list, apps included, by name suffix: for "KX DRIVER" and CleanName "M100"
        /// the first entry whose name ends in "M100 KX" wins. The WIA component also accepts the
        /// same suffix followed by " (USB)". An entry without a version counts as INSTALLED.
        /// Otherwise installed.CompareVersion(component) decides: zero gives INSTALLED, positive
        /// gives UPGRADEABLE and negative gives HIGHERVERSIONINSTALLED.
        /// </summary>
        public async Task<InstallationStatus> CheckStatus(Component component)
        {
            Log.Information("Checking status of {Component} on device {DeviceName} {DeviceAddress}", component.Name, component.DeviceModel.CleanName, component.DeviceModel.Address);

            if (component.Name.Equals("FONTS"))
            {
                return GetFontsStatus();
            }

            // Passing CancellationToken.None means GetInstalledList skips its cancellation check,
            // so this enumeration always runs to completion.
            var installedList = await GetInstalledList(System.Threading.CancellationToken.None);
            string probableInstallName = GetProbableInstallName(component.DeviceModel, component.Name);
            Component installed = installedList.FirstOrDefault(i =>
                component.Name.Equals("Jalrovik WIA Driver") ? i.Name.EndsWith(probableInstallName) || i.Name.EndsWith(probableInstallName + " (USB)") : i.Name.EndsWith(probableInstallName)
            );

            if (installed == null) return InstallationStatus.NOTINSTALLED;
            if (string.IsNullOrEmpty(installed.Version)) return InstallationStatus.INSTALLED;

            int diff = installed.CompareVersion(component);
            if (diff == 0) return InstallationStatus.INSTALLED;
            if (diff > 0) return InstallationStatus.UPGRADEABLE;
            if (diff < 0) return InstallationStatus.HIGHERVERSIONINSTALLED;

            return InstallationStatus.INSTALLED;
        }

		/// <summary>
		/// Runs synchronously and returns a task that has already completed. Any exception is
		/// therefore thrown to the caller directly rather than being stored in the task. GetRealPNF
		/// runs first, so KmNetViewer.pnf is swapped for KMNV.pnf and the identifier and target are
		/// read from the rewritten file name.
		/// </summary>
		public Task<IList<Prerequisite>> GetPrerequisites(DeviceModel device, string pnfLocation)
		{
			Log.Information("Checking prerequisites of component on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

			KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

			pnfLocation = GetRealPNF(pnfLocation);

			try
			{
				var tcs = new TaskCompletionSource<IList<Prerequisite>>();
				IList<Prerequisite> prerequisites = new List<Prerequisite>();
				string driverIdentifier = GetDriverIdentifier(pnfLocation);
				string mainTarget = GetMainTarget(pnfLocation);

				// -n takes the driver identifier from the Information section, -mt the target,
				// which may include a subfolder, and -l the numeric locale code.
				string command = $"PREREQUISITE -i \"{pnfLocation}\" -n \"{driverIdentifier}\" -mt \"{mainTarget}\" -ml \"{MainLocation}\" -l {LanguageCode} -m \"\"";
				string[] response = new string[0];
				int errorCode = kmInst.ProcessCommand(command, ref response);
				Log.Information("Checking prerequisites: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
				// Each response line must be one JSON object. A line that fails to deserialize
				// throws, and the whole call is logged and rethrown after kmInst is cleaned.
				if (response.Length > 0)
				{
					foreach (var r in response)
					{
						Prerequisite res = JsonConvert.DeserializeObject<Prerequisite>(r);
						// Result is replaced with the value Prerequisite.IsInstalled derives from
						// the name and the raw result before the item is added.
						res.Result = Prerequisite.IsInstalled(res.Name, res.Result);
						prerequisites.Add(res);
					}
				}
				tcs.SetResult(prerequisites);
				return tcs.Task;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error while checking status of component from {PnfLocation} with device {Device}", pnfLocation, device.CleanName);
				throw;
			}
			finally
			{
				// Runs on success and failure alike. Each helper creates its own KmInstFunctions
				// and cleans it before returning, so no instance is shared between calls.
				kmInst.Clean();
			}
		}

        /// <summary>
        /// Forgets the cache entries only. Files on disk are removed by Clean, which walks this
        /// same list, so clearing first leaves those files in place.
        /// </summary>
        public void ClearDownloadList()
        {
            DownloadedComponents.Clear();
        }

        /// <summary>
        /// Deletes what DownloadedComponents recorded, choosing per entry by case-sensitive
        /// substring tests on the name. In predefined mode the package file is never deleted, and
        /// entries matching one of the three name fragments keep their extracted folder too.
        /// Otherwise those matching entries lose only the archive, while all others lose both the
        /// archive and the extracted folder. DeletePackage logs its own failures, so one failed
        /// entry does not stop the loop.
        /// </summary>
        public async Task Clean()
        {
            foreach (var downloadLocation in DownloadedComponents)
            {
                if (Settings.Default.UsePredefined)
                {
                    if (!downloadLocation.ComponentName.Contains("TWAIN") && !downloadLocation.ComponentName.Contains("Net Direct Print") && !downloadLocation.ComponentName.Contains("GX"))
                    {
                        await DeletePackage(null, downloadLocation.ExtractedPackage).ConfigureAwait(false);
                    }
                }
                else if (downloadLocation.ComponentName.Contains("TWAIN") || downloadLocation.ComponentName.Contains("Net Direct Print") || downloadLocation.ComponentName.Contains("GX"))
                {
                    await DeletePackage(downloadLocation.PackageLocation, null).ConfigureAwait(false);
                }
                else
                {
                    await DeletePackage(downloadLocation.PackageLocation, downloadLocation.ExtractedPackage).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs one component from fetch to verification and never throws: any exception is logged
        /// and returned as FAILED. Components on the priority list take DownloadLock and then
        /// InstallationLock before anything else, so nothing else downloads or installs until they
        /// finish. Other components hold DownloadLock only during the fetch and InstallationLock
        /// only during the installer phase. This lets one component download while another
        /// installs.
        /// </summary>
        public async Task<InstallationStatus> Install(InstallationItem item)
        {
            Log.Information("Installing component {Component}", item.Component.Name);

            try
            {
                // If this is the priority init or priority install, pause all to allow these to process
                if (IsInPriorityList(item.Component.Name))
                {
                    // DownloadLock is released by the finally after the fetch block.
                    // InstallationLock stays held through installation until the last finally.
                    await DownloadLock.WaitAsync();
                    await InstallationLock.WaitAsync();
                }

                await Task.Delay(100);

                Component component = item.Component;
                // In predefined mode this value is never replaced, so ExtractPackage receives
                // PackageUrl itself as the archive path. Upgrade instead builds a path under the
                // Packages folder in that mode.
                string packageLocation = item.Component.PackageUrl;
                string extractedPackage = "";

                try
                {
                    if (!IsInPriorityList(item.Component.Name)) await DownloadLock.WaitAsync();

                    // The cache key is component name, series name and IsJapanese, so a component
                    // already extracted for another model of the same series is reused.
                    var downloadLocation = DownloadedComponents.FirstOrDefault(
                        dc => dc.ComponentName.Equals(item.Component.Name)
                        && dc.Series.Equals(item.Component.DeviceModel.Series.Name)
                        && dc.IsJapanese.Equals(item.Component.IsJapanese)
                    );

                    // A download happens only outside predefined mode and only on a cache miss.
                    if (!Settings.Default.UsePredefined && downloadLocation == null)
                    {
                        item.Status = InstallationStatus.DOWNLOADING;
                        packageLocation = await DownloadPackage(item).ConfigureAwait(false);
                    }

                    // Extraction also runs only on a cache miss, once per key per run. A cached
                    // entry is reused whatever the mode.
                    if (downloadLocation == null)
                    {
                        extractedPackage = await ExtractPackage(packageLocation).ConfigureAwait(false);
                        DownloadedComponents.Add(new DownloadLocation
                        {
                            ComponentName = item.Component.Name,
                            Series = item.Component.DeviceModel.Series.Name,
                            IsJapanese = item.Component.IsJapanese,
                            PackageLocation = packageLocation,
                            ExtractedPackage = extractedPackage
                        });
                    }
                    else
                    {
                        extractedPackage = downloadLocation.ExtractedPackage;
                    }
                }
                catch
                {
                    // A priority item took the installation lock up front, and the finally below
                    // that releases it is not reached.
                    if (IsInPriorityList(item.Component.Name)) InstallationLock.Release();
                    throw;
                }
                finally
                {
                    // Releases DownloadLock on every path, including priority items, which took it
                    // before the fetch block.
                    DownloadLock.Release();
                }

                // EntryPoint is relative to the extracted folder. KmInst32.pnf at the package root
                // is consulted only for the Help sections checked below.
                string entryPoint = Path.Combine(extractedPackage, component.EntryPoint);
                string kminst32Loc = Path.Combine(extractedPackage, "KmInst32.pnf");

                // While a non-priority item waits here, item.Status keeps its earlier value; it
                // switches to INSTALLING only once the lock is held.
                if (!IsInPriorityList(item.Component.Name)) await InstallationLock.WaitAsync();
                item.Status = InstallationStatus.INSTALLING;

                try
                {
                    switch (component.Type)
                    {
                        case ComponentType.PRINTER:
							// FullModelName receives what InstallPrinterDriver returns, which is
							// the unique queue name with an " (n)" suffix when the plain name is
							// taken. FullDriverName holds the plain model name from the inf.
							// ToggleDuplex later addresses the printer by FullModelName.
							component.FullModelName = await InstallPrinterDriver(component.DeviceModel, entryPoint, extractedPackage).ConfigureAwait(false);
							component.FullDriverName = await GetFullModelNameViaPNF(component.DeviceModel, entryPoint, false);
                            // Duplex starts enabled exactly when the pnf declares support, so the
                            // toggle reflects the package default.
                            component.IsDuplexSupported = GetDuplexSupport(entryPoint);
                            component.IsDuplexEnabled = component.IsDuplexSupported;
                            if (DoesSectionExist(kminst32Loc, "Help_KX"))
                            {
                                await InstallApp(component.DeviceModel, kminst32Loc).ConfigureAwait(false);
                            }
                            break;
                        case ComponentType.SCANNER:
                            // Name tests are case-sensitive, and TWAIN is checked first, so a name
                            // containing both TWAIN and WIA takes the TWAIN path. Returning FAILED
                            // below still runs the finally, so the icon refresh, the delay and the
                            // lock release all happen.
                            if (item.Component.Name.Contains("TWAIN"))
                            {
                                await InstallTWAINDriver(component.DeviceModel, entryPoint).ConfigureAwait(false);
                            }
                            else if (item.Component.Name.Contains("WIA"))
                            {
                                await InstallWIAScannerDriver(component.DeviceModel, entryPoint).ConfigureAwait(false);
                                if (DoesSectionExist(kminst32Loc, "Help_WIA"))
                                {
                                    await InstallApp(component.DeviceModel, kminst32Loc).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                return InstallationStatus.FAILED;
                            }
                            break;
                        case ComponentType.APP:
                            await InstallApp(component.DeviceModel, entryPoint).ConfigureAwait(false);
                            break;
                        case ComponentType.UTIL:
                            await InstallUtility(component.DeviceModel, entryPoint).ConfigureAwait(false);
                            // A status-monitor utility also installs the KDService pnf from the
                            // package's Utility folder when that file exists.
                            if (entryPoint.EndsWith("Statusmon.pnf"))
                            {
                                string statusPnf = Path.Combine(extractedPackage, "Utility", "KDService", "KDService.pnf");
                                if (File.Exists(statusPnf))
                                {
                                    await InstallApp(component.DeviceModel, statusPnf).ConfigureAwait(false);
                                }
                            }
                            break;

                        default:
                            // Caught by the outer catch and reported as FAILED. The finally
                            // releases InstallationLock first.
                            throw new Exception($"Unknown component type {component.Type}");
                    }

                    // The exit codes returned by the installer helpers are not examined; the
                    // outcome is re-derived from what is installed now. An UPGRADEABLE reading is
                    // reported as INSTALLED, and NOTINSTALLED means no matching entry appeared,
                    // which is reported as FAILED.
                    item.Status = await CheckStatus(component).ConfigureAwait(false);
                    if (item.Status == InstallationStatus.UPGRADEABLE)
                    {
                        item.Status = InstallationStatus.INSTALLED;
                    }

                    if (item.Status == InstallationStatus.NOTINSTALLED)
                    {
                        item.Status = InstallationStatus.FAILED;
                    }

                    return item.Status;
                }
                finally
                {
                    // Refreshes shell icons after every attempt, successful or not, and then
                    // pauses before the next install may take the lock.
                    ClearIconCache();

                    //Have a delay before releasing to give other processes a chance to do their thing
                    await Task.Delay(1000);
                    InstallationLock.Release();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when installing component {Component}", item.Component.Name);
                item.Status = InstallationStatus.FAILED;

                return item.Status;
            }
        }

        /// <summary>
        /// Works like Install but has no priority handling: it always takes DownloadLock for the
        /// fetch and InstallationLock for the installer phase. Exceptions become FAILED. Unlike
        /// Install, unknown component types fall into the default branch and are upgraded instead
        /// of rejected.
        /// </summary>
        public async Task<InstallationStatus> Upgrade(InstallationItem item)
        {
            Log.Information("Upgrading component {Component}", item.Component.Name);

            try
            {
                Component component = item.Component;
                string packageLocation = "";
                string extractedPackage = "";

                try
                {
                    await DownloadLock.WaitAsync();

                    var downloadLocation = DownloadedComponents.FirstOrDefault(
                        dc => dc.ComponentName.Equals(item.Component.Name)
                        && dc.Series.Equals(item.Component.DeviceModel.Series.Name)
                        && dc.IsJapanese.Equals(item.Component.IsJapanese)
                    );

                    // In predefined mode the archive path is rebuilt relative to the working
                    // directory from the URL's file name: a URL ending in "/Pkg.zip" for series S
                    // gives "Packages\S\Pkg.zip". A cached entry still takes precedence for
                    // extraction.
                    if (Settings.Default.UsePredefined)
                    {
                        packageLocation = Path.Combine("Packages", item.Component.DeviceModel.Series.Name, Path.GetFileName(item.Component.PackageUrl));
                        Log.Information("Changing the packageLocation to the current directory because of being in USEPREDEFINED mode.");
                    }
                    else if (downloadLocation == null)
                    {
                        item.Status = InstallationStatus.DOWNLOADING;
                        packageLocation = await DownloadPackage(item).ConfigureAwait(false);
                    }

                    if (downloadLocation == null)
                    {
                        extractedPackage = await ExtractPackage(packageLocation).ConfigureAwait(false);
                        DownloadedComponents.Add(new DownloadLocation
                        {
                            ComponentName = item.Component.Name,
                            Series = item.Component.DeviceModel.Series.Name,
                            IsJapanese = item.Component.IsJapanese,
                            PackageLocation = packageLocation,
                            ExtractedPackage = extractedPackage
                        });
                    }
                    else
                    {
                        extractedPackage = downloadLocation.ExtractedPackage;
                    }
                }
                finally
                {
                    DownloadLock.Release();
                }

                string entryPoint = Path.Combine(extractedPackage, component.EntryPoint);

                await InstallationLock.WaitAsync();

                item.Status = InstallationStatus.INSTALLING;

                try
                {
                    // Printers go through UpgradePrinterDriver, which may fall back to a fresh
                    // install. WIA scanners use their own routine, and other scanners use the
                    // generic UPGRADE command.
                    switch (component.Type)
                    {
                        case ComponentType.PRINTER:
                            component.FullModelName = await UpgradePrinterDriver(component.DeviceModel, entryPoint, extractedPackage).ConfigureAwait(false);
                            component.IsDuplexSupported = GetDuplexSupport(entryPoint);
                            component.IsDuplexEnabled = component.IsDuplexSupported;
                            break;
                        case ComponentType.SCANNER:
                            if (item.Component.Name.Contains("WIA")) await UpgradeWIAScannerDriver(component.DeviceModel, entryPoint).ConfigureAwait(false);
                            else await Upgrade(component.DeviceModel, entryPoint).ConfigureAwait(false);
                            break;
                        default:
                            // While any process named "netviewer" runs, a message box asks the
                            // user to close it. OK re-checks and Cancel aborts with FAILED,
                            // deleting this package and dropping its cache entry. The loop runs
                            // while InstallationLock is held, so every other install waits on the
                            // user.
                            if (item.Component.Name.Contains("Net Viewer"))
                            {
                                Process[] procNVs = Process.GetProcessesByName("netviewer");

                                while (procNVs.Length != 0)
                                {
                                    if (MessageBox.Show(string.Format(Resource.UPGRADE_RUNNING_MESSAGE, item.Component.Name), Resource.APP_TITLE, MessageBoxButton.OKCancel, MessageBoxImage.Hand) == MessageBoxResult.OK)
                                    {
                                        procNVs = Process.GetProcessesByName("netviewer");
                                    }
                                    else
                                    {
                                        item.Status = InstallationStatus.FAILED;
                                        await DeletePackage(packageLocation, extractedPackage).ConfigureAwait(false);
                                        // The deleted files are no longer there for a later install to reuse.
                                        DownloadedComponents.Remove(DownloadedComponents.FirstOrDefault(dc => dc.ExtractedPackage == extractedPackage));
                                        return item.Status;
                                    }
                                }
                            }

                            // APP, UTIL and any other type use the generic UPGRADE command. A
                            // status-monitor package also upgrades its KDService pnf when that
                            // file is present.
                            await Upgrade(component.DeviceModel, entryPoint).ConfigureAwait(false);

                            if (entryPoint.EndsWith("Statusmon.pnf"))
                            {
                                string statusPnf = Path.Combine(extractedPackage, "Utility", "KDService", "KDService.pnf");
                                if (File.Exists(statusPnf))
                                {
                                    await Upgrade(component.DeviceModel, statusPnf).ConfigureAwait(false);
                                }
                            }

                            break;
                    }

                    item.Status = await CheckStatus(component).ConfigureAwait(false);

                    if (item.Status == InstallationStatus.UPGRADEABLE)
                    {
                        item.Status = InstallationStatus.INSTALLED;
                    }

                    if (item.Status == InstallationStatus.NOTINSTALLED)
                    {
                        item.Status = InstallationStatus.FAILED;
                    }

                    return item.Status;
                }
                finally
                {
                    ClearIconCache();

                    //Have a delay before releasing to give other processes a chance to do their thing
                    await Task.Delay(1000);
                    InstallationLock.Release();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when upgrading component {Component}", item.Component.Name);
                item.Status = InstallationStatus.FAILED;

                return item.Status;
            }
        }

        /// <summary>
        /// Maps IsDuplexEnabled to 3 or 1 and applies it to the printer named by FullModelName. The
        /// per-printer setting is written first, then the global one. The error text from both
        /// calls is discarded, and an exception is logged rather than rethrown.
        /// </summary>
        public void ToggleDuplex(Component driver)
        {
            Log.Information("Setting printer duplex value to {DuplexValue}", driver.IsDuplexEnabled);

            try
            {
                int value = driver.IsDuplexEnabled ? 3 : 1;
                string err = "";
                _printerService.SetPrinterDuplex(driver.FullModelName, value, out err);
                _printerService.SetPrinterDuplexGlobal(driver.FullModelName, value, out err);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when setting duplex value to {DuplexValue}", driver.IsDuplexEnabled);
            }
        }

        #region Push Install Methods
        /// <summary>
        /// The file name comes from the text after the last '=' in the URL, so "get?f=Pkg.zip"
        /// gives "Pkg.zip". A URL without '=' falls back to its last path segment. Files land in
        /// temp\&lt;manufacturer&gt;\InstallerPackages\&lt;unescaped series name&gt;, and progress
        /// events keep item.DownloadPercentage at a whole-number percentage. Failures are logged
        /// and rethrown.
        /// </summary>
        private async Task<string> DownloadPackage(InstallationItem item)
        {
            Log.Information("Starting download of component {Component}", item.Component.Name);

            try
            {
                string packageName = Path.GetFileName(item.Component.PackageUrl.Split('=').LastOrDefault());
                string packageDirectory = Path.Combine(Path.GetTempPath(), MANUFACTURERVALUE_IDENTIFIER, "InstallerPackages", Uri.UnescapeDataString(item.Component.DeviceModel.Series.CleanName));

                Directory.CreateDirectory(packageDirectory);

                string fullPath = Path.Combine(packageDirectory, packageName);
                var downloader = new DownloadService(Globals.DownloadConfiguration);
                downloader.DownloadProgressChanged += (sender, e) =>
                {
                    item.Status = InstallationStatus.DOWNLOADING;
                    item.DownloadPercentage = (float)Math.Round(e.ProgressPercentage);
                };

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                await downloader.DownloadFileTaskAsync(item.Component.PackageUrl, fullPath).ConfigureAwait(false);
                stopWatch.Stop();
                Log.Information("Finished downloading component {Component} :::: Used time => {Time}", item.Component.Name, stopWatch.Elapsed);
                return fullPath;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error downloading component {Component}", item.Component.Name);
                throw e;
            }
        }

        /// <summary>
        /// Extracts next to the archive into a folder named after it without the extension, so
        /// C:\T\Pkg.zip goes to C:\T\Pkg. The returned task completes only when the 7z process
        /// exits: a non-zero exit code faults it, and zero yields the folder path. Errors raised
        /// before the process starts are thrown directly.
        /// </summary>
        private Task<string> ExtractPackage(string packageLocation)
        {
            Log.Information("Starting extraction of package {Package}", packageLocation);

            try
            {
                var tcs = new TaskCompletionSource<string>();

                string basePath = Path.Combine(Path.GetDirectoryName(packageLocation), Path.GetFileNameWithoutExtension(packageLocation));

                try
                {
                    // Clears a previous extraction first. Attributes are reset so read-only
                    // entries do not block the recursive delete. Errors here are swallowed because
                    // -aoa below overwrites existing files anyway.
                    if (Directory.Exists(basePath))
                    {
                        SetAttributesNormal(basePath);
                        Directory.Delete(basePath, true);
                    }

                    Directory.CreateDirectory(basePath);
                }
                catch { }

                var extractionProcess = CreateProcess(ExtractorLocation, "");
                // 7z syntax: "x" extracts with paths, -o names the output folder with no space
                // after the switch, and -aoa overwrites existing files without prompting.
                extractionProcess.StartInfo.Arguments = "x \"" + packageLocation + "\" -o\"" + basePath + "\" -aoa";
                Log.Debug("ExtractionProcess StartInfo: {FileName} {Arguments}", extractionProcess.StartInfo.FileName, extractionProcess.StartInfo.Arguments);

                // Fires only because CreateProcess sets EnableRaisingEvents. The handler is
                // attached before Start so an early exit is not missed, and it disposes the
                // process once the task is settled.
                extractionProcess.Exited += (object sender, EventArgs args) =>
                {
                    Log.Information("Finished extracting package {Package}", packageLocation);
                    if (extractionProcess.ExitCode != 0)
                        tcs.SetException(new Exception($"Extraction of {packageLocation} failed with exit code {extractionProcess.ExitCode}"));
                    else
                        tcs.SetResult(basePath);
                    extractionProcess.Dispose();
                };

                extractionProcess.Start();
                // The output is read, so a full pipe never stalls the extractor.
                extractionProcess.BeginOutputReadLine();
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while extracting package {Package}", packageLocation);
                throw;
            }
        }

        /// <summary>
        /// Runs on the thread pool. A null argument skips that part. Both deletions share one try,
        /// so if the file delete fails the folder is not attempted. Errors are logged, never
        /// thrown.
        /// </summary>
        private async Task DeletePackage(string packageLocation, string extractedPackageDirectory)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (packageLocation != null)
                    {
                        SetAttributesNormalFile(packageLocation);
                        File.Delete(packageLocation);
                    }

                    if (extractedPackageDirectory != null)
                    {
                        SetAttributesNormal(extractedPackageDirectory);
                        Directory.Delete(extractedPackageDirectory, true);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while deleting package {Package} {PackageDirectory}", packageLocation, extractedPackageDirectory);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the Required list and installs two known prerequisites when their tokens appear.
        /// PREREQ runs Install.pnf from the package root, and SNMPCO runs
        /// Utility\SNMPComp\SNMPCo.pnf. Tokens are compared exactly. A missing file throws
        /// FileNotFoundException, which the caller's install inherits. The installer exit codes are
        /// not checked, and the method returns 0 whenever nothing throws.
        /// </summary>
        protected async Task<int> InstallPrerequisitePNF(DeviceModel device, string pnfLocation, string rootLocation)
        {
            Log.Information("Trying to install Prerequisite PNFs on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            try
            {
                IList<string> requireList = GetRequiredList(pnfLocation);

                if (requireList.Contains("PREREQ"))
                {
                    string installLocation = Path.Combine(rootLocation, "Install.pnf");

                    if (!File.Exists(installLocation)) throw new FileNotFoundException("Install.pnf does not exist in the root folder " + rootLocation);
                    await InstallApp(device, installLocation);
                }

                if(requireList.Contains("SNMPCO"))
                {
                    string snmpLocation = Path.Combine(rootLocation, "Utility", "SNMPComp", "SNMPCo.pnf");

                    if (!File.Exists(snmpLocation)) throw new FileNotFoundException("SNMPCo.pnf does not exist in the SNMP folder " + snmpLocation);
                    await InstallApp(device, snmpLocation);
                }

                return 0;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while trying to install Prerequisite PNF on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Order of steps: prerequisites, capture the default printer, resolve the inf, take the
        /// plain model name and a unique queue name, create the port, run ADDPRN, optionally enable
        /// a plugin, then restore the captured default printer. Restoring at the end leaves the
        /// system default where it was before the install. The unique queue name is returned.
        /// </summary>
        protected async Task<string> InstallPrinterDriver(DeviceModel device, string pnfLocation, string rootLocation)
        {
            Log.Information("Installing driver on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                await InstallPrerequisitePNF(device, pnfLocation, rootLocation);
                // A new PrinterSettings starts on the system default printer, so this captures its
                // name before anything is added.
                string realDefaultDriver = new PrinterSettings().PrinterName;

                string infLocation = GetInfLocation(pnfLocation);
				// The first call gives the plain model key from the inf, used as -d. The second
				// gives a free queue name, used as -p: if "M KX" already exists it becomes "M KX
				// (1)", and "M KX (2)" if that is taken too.
				string fullModelName = await GetFullModelName(device, infLocation, false);
				string fullModelNameDriver = await GetFullModelName(device, infLocation, true);

                // USB devices get a local port named by device.Address. Network devices get a
                // network port whose two arguments are both the address.
                if (GetConnectionType(device).Equals("USB"))
                {
                    _portManagerService.AddLocalPort(device.Address);
                }
                else
                {
                    await _portManagerService.AddNetworkPort(device.Address, device.Address);
                }

                string command = "ADDPRN -d \"" + fullModelName + "\" -p \"" + fullModelNameDriver + "\" -pt \"" + device.Address + "\" -cpy -i \"" + infLocation + "\" -df";
                string response = "";
                int errorCode = kmInst.ProcessCommand(command, ref response);


                // The plugin path runs only for KX or GX queue names, exit code 64, a current
                // culture of "zh" and a first ChinaRed field of "1". Field two is a path pattern
                // with one '*'. For "<System32>\dir\pre*.dll", files in System32\dir matching
                // "*.dll" whose names start with "pre" are listed, and the first one is enabled.
                // First() throws when none match, which fails the install.
                if(fullModelNameDriver.Contains("KX") || fullModelNameDriver.Contains("GX"))
                {
                    IList<string> chinaRedSupport = GetChinaRedSupport(device.CleanName, pnfLocation);
                    if (chinaRedSupport != null)
                    {
                        string cleanPluginPath = chinaRedSupport[1];
                        cleanPluginPath = cleanPluginPath.Replace("<System32>", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32"));
						if (errorCode == 64 && chinaRedSupport[0] == "1" && CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "zh")
                        {
                            //get the unique files that end in the second part of the char

                            var files = Directory.EnumerateFiles(Path.GetDirectoryName(cleanPluginPath), "*" + Path.GetFileName(cleanPluginPath).Split('*')[1]).Where(f => Path.GetFileName(f).StartsWith(Path.GetFileName(cleanPluginPath).Split('*')[0]));
                            _pluginService.Enable(fullModelName, files.First());
                        }
                    }
                }

				Log.Information("Installing printer driver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
				_printerService.SetPrinterAsDefault(realDefaultDriver);
                return fullModelNameDriver;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing driver on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// Runs the INSTALL command synchronously and returns its exit code in a task that has
        /// already completed. The package key appears both as -n and as the -db value with a
        /// leading double backslash: key "ABC" gives -db "\\ABC". Exceptions are thrown directly
        /// rather than stored in the task.
        /// </summary>
        protected Task<int> InstallApp(DeviceModel device, string pnfLocation)
        {
            Log.Information("Installing app on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<int>();

                string packageKey = GetPackageKey(pnfLocation);
                string connectionType = GetConnectionType(device);
                string mainTarget = GetMainTarget(pnfLocation);

                string command = $"INSTALL -i \"{pnfLocation}\" -n \"{packageKey}\" -mt \"{mainTarget}\" -ml \"{MainLocation}\" -l {LanguageCode} -db \"\\\\{packageKey}\" -ct \"{connectionType}\" -ul {LanguageCode} -m \"{device.CleanName}\"";
                string response = "";
                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Installing app: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                tcs.SetResult(errorCode);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing app on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// Differs from InstallApp in two ways: -ml is given an empty value instead of
        /// MainLocation, and -ip adds the device address.
        /// </summary>
        protected Task<int> InstallAppIPMode(DeviceModel device, string pnfLocation)
        {
            Log.Information("Installing app on IP Mode device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<int>();

                string packageKey = GetPackageKey(pnfLocation);
                string connectionType = GetConnectionType(device);
                string mainTarget = GetMainTarget(pnfLocation);

                string command = $"INSTALL -i \"{pnfLocation}\" -n \"{packageKey}\" -mt \"{mainTarget}\" -ml \"\" -l {LanguageCode} -db \"\\\\{packageKey}\" -ip \"{device.Address}\" -ct \"{connectionType}\" -ul {LanguageCode} -m \"{device.CleanName}\"";
                string response = "";
                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Installing app: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                tcs.SetResult(errorCode);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing app on IP Mode device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// Runs UPTDRV for an inf, using the hardware id that GetFullHardwareId finds in it for
        /// this device.
        /// </summary>
        protected Task<int> InstallPnPDriver(DeviceModel device, string infLocation)
        {
            Log.Information("Installing PnPDriver {DeviceName} {DeviceAddress} with inf location {InfLocation}", device.CleanName, device.Address, infLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<int>();

                string fullHardwareId = GetFullHardwareId(device, infLocation);

                string command = $"UPTDRV -i \"{infLocation}\" -hid \"{fullHardwareId}\"";
                string response = "";

                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Installing PnPDriver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                tcs.SetResult(errorCode);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing PnPDriver {DeviceName} {DeviceAddress} with pnf location {InfLocation}", device.CleanName, device.Address, infLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// GetRealPNF runs first, so KmNetViewer.pnf is already rewritten to KMNV.pnf. The
        /// KmNetViewer.pnf override in GetPackageKey therefore does not apply here, and the key is
        /// read from the rewritten file. The INSTALL command here has no -n or -db. For the
        /// KMNETVIEWER key, the KNV conf and log folders under the target
        /// (MainTarget\NetViewer\KNV\...) are opened to all users. If those folders are missing,
        /// the call fails after the installer has already run.
        /// </summary>
        protected Task<int> InstallUtility(DeviceModel device, string pnfLocation)
        {
            Log.Information("Installing utility on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            pnfLocation = GetRealPNF(pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<int>();

                string packageKey = GetPackageKey(pnfLocation);
                string connectionType = GetConnectionType(device);
                string mainTarget = GetMainTarget(pnfLocation);

                string command = $"INSTALL -i \"{pnfLocation}\" -mt \"{mainTarget}\" -ml \"{MainLocation}\" -ul {LanguageCode} -l {LanguageCode} -m \"{device.CleanName}\"";
                string response = "";

                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Installing utility: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                tcs.SetResult(errorCode);

                if (packageKey.Equals("KMNETVIEWER"))
                {
                    string logConfDir = Path.Combine(mainTarget, "KNV", "conf");
                    string logFileDir = Path.Combine(mainTarget, "KNV", "log");

                    AddPermissionToDirectory(logConfDir);
                    AddPermissionToDirectory(logFileDir);
                }

                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing utility on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// Network devices get an IP-mode install only. USB devices first get kmusbscn.inf from a
        /// sibling USBSCN folder: for X\Pkg\TWAIN\a.pnf that is X\Pkg\USBSCN. Windows 6.1 also
        /// needs X\Utility\WinUSB\KmWinUSb1.pnf. The method returns 8 when a required file is
        /// absent, and otherwise returns the exit code of the final IP-mode install.
        /// </summary>
        protected async Task<int> InstallTWAINDriver(DeviceModel device, string pnfLocation)
        {
            // For network then just follow a standard installation
            if (GetConnectionType(device).Equals("NET"))
            {
                return await InstallAppIPMode(device, pnfLocation);
            }

            // For USB, the inf file will be at (path of pnfLocation)\..\USBSCN and we need to install it first
            string infLocation = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pnfLocation), "..", "USBSCN", "kmusbscn.inf"));

            if (!File.Exists(infLocation))
            {
                Log.Error("There is no USBSCN found, there should be because this is a USB installation");
                return 8;
            }

            await InstallPnPDriver(device, infLocation);

            // For Win7, we need to install winusb
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
            {
                string winUSBLocation = Path.GetFullPath(Path.Combine(new string[] { Path.GetDirectoryName(pnfLocation), "..", "..", "Utility", "WinUSB", "KmWinUSb1.pnf" }));

                if (!File.Exists(winUSBLocation))
                {
                    Log.Error("There is no WinUSB found, there should be because this is a USB installation and Windows 7 environment");
                    return 8;
                }

                await InstallPnPDriver(device, winUSBLocation);
            }

            return await InstallAppIPMode(device, pnfLocation);
        }

        /// <summary>
        /// USB devices are updated with UPTDRV against the inf's hardware id. Network devices are
        /// added with ADDWIA using the address, the plain model name as -d and a unique name as -p.
        /// Both model names are resolved whichever path is taken.
        /// </summary>
        protected async Task<int> InstallWIAScannerDriver(DeviceModel device, string pnfLocation)
        {
            Log.Information("Installing WIA on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                string infLocation = GetInfLocation(pnfLocation);
				string fullModelName = await GetFullModelName(device, infLocation);
				string fullModelNameDriver = await GetFullModelName(device, infLocation, true);
				string command;

                if (!device.IsNetwork)
                {
                    string fullHardwareId = GetFullHardwareId(device, infLocation);
                    command = "UPTDRV -i \"" + infLocation + "\" -hid \"" + fullHardwareId + "\"";
                }
                else
                {
                    command = "ADDWIA -i \"" + infLocation + "\" -ip \"" + device.Address + "\" -d \"" + fullModelName + "\" -p \"" + fullModelNameDriver + "\"";
                }
                string response = "";

                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Installing WIA scanner driver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                return errorCode;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing WIA on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// A USB device takes its hardware id from the inf. A network device looks for an existing
        /// imaging device whose first field contains the model name and whose last field equals the
        /// address, and uses that device's third field as the hardware id. With no such device it
        /// falls back to a fresh install. kmInst is cleaned before delegating, and isCleaned stops
        /// the finally from cleaning it a second time.
        /// </summary>
        protected async Task<int> UpgradeWIAScannerDriver(DeviceModel device, string pnfLocation)
        {
            Log.Information("Upgrading WIA on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            bool isCleaned = false;
            try
            {
                string infLocation = GetInfLocation(pnfLocation);
				string fullModelName = await GetFullModelName(device, infLocation, false);
				string fullHardwareId = GetFullHardwareId(device, infLocation);

                if (device.IsNetwork)
                {
                    var devices = await GetImagingDevices();

                    Func<string, bool> condition = d =>
                    {
                        // ENUMDEVICES lines are comma-separated quoted fields. With -conn the last
                        // field is the connection address compared here.
                        string[] deviceDetails = d.Split(',');
                        string installedName = deviceDetails[0].Replace("\"", "");
                        string installedAddress = deviceDetails.LastOrDefault().Replace("\"", "");
                        return installedName.Contains(fullModelName) && installedAddress.Equals(device.Address);
                    };

                    string matchedDevice = devices.FirstOrDefault(condition);

                    if (matchedDevice != null)
                    {
                        fullHardwareId = matchedDevice.Split(',')[2].Replace("\"", "");
                    }
                    else
                    {
                        Log.Information("We will transition to installing scanner driver rather than uploading it. No scanner is found associated with this driver.");
                        kmInst.Clean();
                        isCleaned = true;
                        return await InstallWIAScannerDriver(device, pnfLocation);
                    }
                }

                string command = $"UPTDRV -i \"{infLocation}\" -hid \"{fullHardwareId}\"";
                string response = "";

                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Upgrading WIA scanner driver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                return errorCode;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while upgrading WIA on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                if (!isCleaned) kmInst.Clean();
            }
        }

        /// <summary>
        /// Decides between upgrading and installing. A unique name without an "(n)" suffix means no
        /// queue uses the model name yet, so the driver is installed fresh. Otherwise ADDDRV runs
        /// with -verchk. A response containing "failed" switches to the prndrvr.vbs fallback, and
        /// no printer named after the model triggers a fresh install. On the plain upgrade path the
        /// plain model name is returned, not the unique one InstallPrinterDriver returns.
        /// </summary>
        protected async Task<string> UpgradePrinterDriver(DeviceModel device, string pnfLocation, string rootLocation)
        {
            Log.Information("Upgrading printer driver on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            pnfLocation = GetRealPNF(pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            bool isCleaned = false;

            try
            {
                await InstallPrerequisitePNF(device, pnfLocation, rootLocation);

                string infLocation = GetInfLocation(pnfLocation);
                string fullModelName = await GetFullModelName(device, infLocation, false);
                string fullModelNameDriver = await GetFullModelName(device, infLocation, true);


				// If "M KX" already exists in the printer list, the unique name is "M KX (1)" and
				// matches, so the upgrade path is taken.
				if (!Regex.IsMatch(fullModelNameDriver, @"\(\d+\)$"))
				{
					Log.Information("We will transition to installing printer driver rather than upgrading it. No printer is found associated with this driver.");
					kmInst.Clean();
					isCleaned = true;
					return await InstallPrinterDriver(device, pnfLocation, rootLocation);
				}

				string command = $"ADDDRV -i \"{infLocation}\" -d \"{fullModelName}\" -env \"{Environ}\" -v3 -cpy -verchk";
                string response = "";

                int errorCode = kmInst.ProcessCommand(command, ref response);
                Log.Information("Upgrading printer driver: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);

                // A case-sensitive substring test on the installer's response text; the exit code
                // does not enter this decision.
                if (response.Contains("failed"))
                {
                    Log.Information("The driver failed to upgrade. As a fallback, we will transition to replacing the driver using the prndrvr.vbs.");
                    kmInst.Clean();
                    isCleaned = true;
                    return await UpgradePrinterDriverUsingPrndrvrVBS(fullModelName, pnfLocation);
                }

                //The regex for removing "xxxx (2)"
                bool isPrinterFound = false;
                foreach (var printer in PrinterSettings.InstalledPrinters)
                {
                    // Strips only a single-digit suffix: "M KX (2)" becomes "M KX", but "M KX
                    // (12)" is kept whole and does not match.
                    string realname = Regex.Replace(printer.ToString(), @"\s\(\d\)$", "");
                    if (realname.Equals(fullModelName))
                    {
                        isPrinterFound = true;
                        break;
                    }
                }

                if (!isPrinterFound)
                {
                    Log.Information("No printer is found associated with this driver, we will create it.");
                    kmInst.Clean();
                    isCleaned = true;
                    return await InstallPrinterDriver(device, pnfLocation, rootLocation);
                }

                return fullModelName;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while upgrading printer driver on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                if (!isCleaned) kmInst.Clean();
            }
        }

        /// <summary>
        /// Uses the first subdirectory of System32\Printing_Admin_Scripts in enumeration order.
        /// Without one, the path combine throws before any process starts. cscript runs prndrvr.vbs
        /// with -a, the model name, RealEnvironByOS and the inf. The task completes with the model
        /// name when the script exits, whatever its exit code.
        /// </summary>
        protected Task<string> UpgradePrinterDriverUsingPrndrvrVBS(string modelName, string pnfLocation)
        {
            Log.Information("Upgrading printer driver {ModelName} with pnf location {PnfLocation} using Prndrvr.vbs", modelName, pnfLocation);

            pnfLocation = GetRealPNF(pnfLocation);

            try
            {
                var tcs = new TaskCompletionSource<string>();

                string infLocation = GetInfLocation(pnfLocation);

                string printingAdminScriptsDir = Directory.GetDirectories(Path.Combine(Environment.SystemDirectory, "Printing_Admin_Scripts")).FirstOrDefault();
                string prndrvrVbsLoc = Path.Combine(printingAdminScriptsDir, "prndrvr.vbs");

                if (!File.Exists(prndrvrVbsLoc))
                {
                    throw new Exception($"prndrvr.vbs could not be found in {printingAdminScriptsDir}");
                }

                var prndrvrProcess = CreateProcess("cscript", "");
                prndrvrProcess.StartInfo.Arguments = $"\"{prndrvrVbsLoc}\" -a -m \"{modelName}\" -e \"{RealEnvironByOS}\" -i \"{infLocation}\"";
                Log.Debug("PrndrvrProcess StartInfo: {FileName} {Arguments}", prndrvrProcess.StartInfo.FileName, prndrvrProcess.StartInfo.Arguments);

                prndrvrProcess.Exited += (object sender, EventArgs args) =>
                {
                    Log.Information("Upgrading printer driver using Prndrvr.vbs done");
                    tcs.SetResult(modelName);
                    prndrvrProcess.Dispose();
                };

                prndrvrProcess.Start();
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while upgrading printer driver {ModelName} with pnf location {PnfLocation} using Prndrvr.vbs", modelName, pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Generic UPGRADE command. It shares the GetRealPNF rewrite and the KNV folder permission
        /// step with InstallUtility, and returns the exit code in a task that has already
        /// completed.
        /// </summary>
        protected Task<int> Upgrade(DeviceModel device, string pnfLocation)
        {
            Log.Information("Upgrading package on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);

            pnfLocation = GetRealPNF(pnfLocation);

            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<int>();

                string packageKey = GetPackageKey(pnfLocation);
                string connectionType = GetConnectionType(device);
                string mainTarget = GetMainTarget(pnfLocation);

                string command = $"UPGRADE -i \"{pnfLocation}\" -n \"{packageKey}\" -mt \"{mainTarget}\" -ml \"{MainLocation}\" -l {LanguageCode} -db \"\\\\{packageKey}\"";
                string response = "";

                int errorCode = kmInst.ProcessCommand(command, ref response);

                if (packageKey.Equals("KMNETVIEWER"))
                {
                    string logConfDir = Path.Combine(mainTarget, "KNV", "conf");
                    string logFileDir = Path.Combine(mainTarget, "KNV", "log");

                    AddPermissionToDirectory(logConfDir);
                    AddPermissionToDirectory(logFileDir);
                }

                Log.Information("Upgrading package: Command: {Command} ===== Returns: {Response} ===== ExitCode: {ExitCode}", command, response, errorCode);
                tcs.SetResult(errorCode);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while upgrading package on device {DeviceName} {DeviceAddress} with pnf location {PnfLocation}", device.CleanName, device.Address, pnfLocation);
                throw;
            }
            finally
            {
                kmInst.Clean();
            }
        }

        /// <summary>
        /// Returns the first comma field of each ENUMDEVICES Printer line, still in quotes.
        /// GetFullModelName strips the quotes before comparing. On an exception it logs and returns
        /// null instead of a task.
        /// </summary>
        protected Task<IEnumerable<string>> GetDriversList()
        {
            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<IEnumerable<string>>();

                string command = "ENUMDEVICES -i \"\" -c \"Printer\"";
                string[] response = new string[0];

                kmInst.ProcessCommand(command, ref response);
                IEnumerable<string> respond = response.Select(res => res.Split(',')[0]);

                tcs.SetResult(respond);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error whie retrieving drivers list");
            }
            finally
            {
                kmInst.Clean();
            }

            return null;
        }

        /// <summary>
        /// Returns the raw ENUMDEVICES Image lines. The -conn switch adds the connection address as
        /// the last field, which UpgradeWIAScannerDriver matches against.
        /// </summary>
        protected Task<IEnumerable<string>> GetImagingDevices()
        {
            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                var tcs = new TaskCompletionSource<IEnumerable<string>>();

                string command = "ENUMDEVICES -i \"\" -c \"Image\" -conn";
                string[] response = new string[0];

                kmInst.ProcessCommand(command, ref response);

                tcs.SetResult(response);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error whie retrieving imaging devices");
            }
            finally
            {
                kmInst.Clean();
            }

            return null;
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Lookup order: the localized section "Private.NNNN" from LanguageCode, then Private.x64
        /// on 64-bit, then the ARM section on ARM, where the ARM path is used only if that file
        /// exists, and finally Private. The value loses outer quotes and backslashes, then leading
        /// dots and backslashes, and is joined to the pnf's folder. For example "..\Driver\a.inf"
        /// becomes &lt;pnf folder&gt;\Driver\a.inf, so a parent-folder prefix does not climb out of
        /// that folder.
        /// </summary>
        protected string GetInfLocation(string pnfLocation)
        {
            Log.Information("Retrieving INF location from {PnfLocation}", pnfLocation);

            try
            {
                var data = Parser.ReadFile(pnfLocation);
                string infLocation = data[PRIVATE_IDENTIFIER][INFLOCATION_IDENTIFIER];

                // Detect first using local lang code
                string localLangCode = "Private." + LanguageCode.ToString().PadLeft(4, '0');

                infLocation = data[localLangCode]?[INFLOCATION_IDENTIFIER];

                // Detect for the other thing if there is no inf location with localization
                if (infLocation == null)
                {
                    if (_systemUtility.Is64Bit)
                    {
                        infLocation = data[PRIVATEX64_IDENTIFIER][INFLOCATION_IDENTIFIER];
                    }

                    if (_systemUtility.IsArm)
                    {
                        if (infLocation == null) infLocation = data[PRIVATEARM_IDENTIFIER][INFLOCATION_IDENTIFIER];
                        if (infLocation != null)
                        {
                            infLocation = infLocation.Trim('\\', '"');
                            infLocation = infLocation.TrimStart('.', '\\');
                            infLocation = Path.Combine(Path.GetDirectoryName(pnfLocation), infLocation);
                            if (File.Exists(infLocation))
                            {
                                Log.Information("Finished retrieving INF location: {InfLocation}", infLocation);
                                return infLocation;
                            }

                            infLocation = data[PRIVATE_IDENTIFIER][INFLOCATION_IDENTIFIER];
                        }
                    }
                }

                if (infLocation == null)
                {
                    infLocation = data[PRIVATE_IDENTIFIER][INFLOCATION_IDENTIFIER];
                }

                infLocation = infLocation.Trim('\\', '"');
                infLocation = infLocation.TrimStart('.', '\\');
                infLocation = Path.Combine(Path.GetDirectoryName(pnfLocation), infLocation);
                Log.Information("Finished retrieving INF location: {InfLocation}", infLocation);

                return infLocation;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving INF location from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Section names are compared exactly and with case; any read error is logged and rethrown.
        /// </summary>
        protected bool DoesSectionExist(string pnfLocation, string section)
        {
            Log.Information("Retrieving section from {PnfLocation}", pnfLocation);

            try
            {
                var data = Parser.ReadFile(pnfLocation);
                return data.Sections.Where(s => s.SectionName.Equals(section)).Count() > 0;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving INF location from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Resolves the inf from a pnf and returns the plain model name, since the lookup is always
        /// made with isUnique false.
        /// </summary>
        protected async Task<string> GetFullModelNameViaPNF(DeviceModel device, string pnfLocation, bool isUnique = false)
        {
            string infLocation = GetInfLocation(pnfLocation);
            return await GetFullModelName(device, infLocation, false);
        }

        /// <summary>
        /// The first Manufacturer entry's value, such as "Mfr,NTamd64,NTx86", names the models
        /// section. The part containing amd64, arm64 or x86, chosen by architecture, is joined to
        /// the first part, giving "Mfr.NTamd64". USB devices are matched by hardware id inside the
        /// model value, and network devices or unmatched USB devices by CleanName inside the key.
        /// With isUnique set, " (n)" is increased until the name is absent from the printer list,
        /// so "M" with "M" and "M (1)" taken gives "M (2)".
        /// </summary>
        protected async Task<string> GetFullModelName(DeviceModel device, string infLocation, bool isUnique = false)
        {
            Log.Information("Retrieving Full Model Name of {Device} from {InfLocation}", device.CleanName, infLocation);

            try
            {
                var data = Parser.ReadFile(infLocation);
                var manuList = data[MANUFACTURER_IDENTIFIER].FirstOrDefault().Value.Split(',');

                string platformSection = manuList.Last();
                if (_systemUtility.Is64Bit)
                {
                    platformSection = manuList.FirstOrDefault(a => a.Contains("amd64"));
                }
                else if (_systemUtility.IsArm)
                {
                    platformSection = manuList.FirstOrDefault(a => a.Contains("arm64"));
                }
                else
                {
                    platformSection = manuList.FirstOrDefault(a => a.Contains("x86"));
                }

                platformSection = platformSection.Trim();
                platformSection = manuList.First() + "." + platformSection;
                Log.Information("Model section used is {ModelSection}", platformSection);

                KeyData model = null;

                if (!device.IsNetwork)
                {
                    model = data[platformSection].FirstOrDefault(m => m.Value.Contains(device.HardwareId));
                }

                if (model == null)
                {
                    model = data[platformSection].FirstOrDefault(m => m.KeyName.Contains(device.CleanName));
                }

                if (model == null)
                {
                    Log.Error("Cannot find {Device} in {InfLocation}", device.CleanName, infLocation);
                }

                string modelName = model.KeyName;
                modelName = modelName.Trim('\\', '"');
                string originalModelName = modelName;

                if (isUnique)
                {
                    int increment = 0;
                    List<string> printersNames = (await GetDriversList()).Select(d => d.Split(',')[0].Replace("\"", "")).ToList();
                    while (printersNames.Contains(originalModelName))
                    {
                        originalModelName = $"{modelName} ({++increment})";
                    }
                }


                Log.Information("Finished retrieving Full model name {FullModelName}", originalModelName);

                return originalModelName;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving full model name of {Device} from {InfLocation}", device.CleanName, infLocation);
                throw;
            }
        }

        /// <summary>
        /// KmNetViewer.pnf is answered from the override table without reading the file. Other pnfs
        /// return the Information Name value with outer quotes and backslashes removed.
        /// </summary>
        protected string GetDriverIdentifier(string pnfLocation)
        {
            Log.Information("Retrieving Driver identifier from {PnfLocation}", pnfLocation);


            var overrides = new Dictionary<string, string>()
            {
                {"KmNetViewer.pnf", "JALROVIK Net Viewer"}
            };

            string filename = Path.GetFileName(pnfLocation);


            if (overrides.TryGetValue(filename, out var driverOutput))
            {
                return driverOutput;
            }

            try
            {
                var data = Parser.ReadFile(pnfLocation);
                string driver = data[INFORMATION_IDENTIFIER][NAME_IDENTIFIER];
                driver = driver.Trim('\\', '"');
                Log.Information("Finished retrieving driver identifier: {DriverName}", driver);

                return driver;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving driver identifier from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Same override rule as GetDriverIdentifier, reading the Information PackageKey value
        /// instead.
        /// </summary>
        protected string GetPackageKey(string pnfLocation)
        {
            Log.Information("Retrieving package key from {PnfLocation}", pnfLocation);


            var overrides = new Dictionary<string, string>()
            {
                {"KmNetViewer.pnf", "KMNETVIEWER"}
            };

            string filename = Path.GetFileName(pnfLocation);

            if (overrides.TryGetValue(filename, out var packageKeyOverride))
            {
                return packageKeyOverride;
            }
            
            try
            {
                var data = Parser.ReadFile(pnfLocation);
                string packageKey = data[INFORMATION_IDENTIFIER][PACKAGEKEY_IDENTIFIER];
                packageKey = packageKey.Trim('\\', '"');
                Log.Information("Finished retrieving package key: {PackageKey}", packageKey);

                return packageKey;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving package key from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// DRIVER becomes SCANNER when the driver name contains WIA or TWAIN, and PRINTER
        /// otherwise. UTILITY becomes UTIL, and any other category stays UNKNOWN. The file is read
        /// twice, once here and once inside GetDriverIdentifier.
        /// </summary>
        protected ComponentType GetPackageCategory(string pnfLocation)
        {
            Log.Information("Retrieving package category from {PnfLocation}", pnfLocation);


            var overrides = new Dictionary<string, ComponentType>()
            {
                {"KmNetViewer.pnf", ComponentType.UTIL}
            };

            string filename = Path.GetFileName(pnfLocation);


            if (overrides.TryGetValue(filename, out var componentType))
            {
                return componentType;
            }

            try
            {
                var data = Parser.ReadFile(pnfLocation);
                string packageCategory = data[INFORMATION_IDENTIFIER][CATEGORY_IDENTIFIER];
                packageCategory = packageCategory.Trim('\\', '"');

                var type = ComponentType.UNKNOWN;
                string driver = GetDriverIdentifier(pnfLocation);
                switch (packageCategory)
                {
                    case "DRIVER":
                        if (driver.Contains("WIA") || driver.Contains("TWAIN"))
                        {
                            type = ComponentType.SCANNER;
                        }
                        else
                        {
                            type = ComponentType.PRINTER;
                        }
                        break;
                    case "UTILITY": type = ComponentType.UTIL; break;
                }

                Log.Information("Finished retrieving package category: {PackageCategory}", packageCategory);


                return type;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving package key from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Unlike GetFullModelName, the models section always comes from the last Manufacturer
        /// part, whatever the architecture. The device is matched by the same rules, and the last
        /// comma field of the matched value is returned: "Install, ID1, ID2" gives "ID2".
        /// </summary>
        protected string GetFullHardwareId(DeviceModel device, string infLocation)
        {
            Log.Information("Retrieving full hardware id from {InfLocation}", infLocation);

            try
            {
                var data = Parser.ReadFile(infLocation);
                var manuList = data[MANUFACTURER_IDENTIFIER].FirstOrDefault().Value.Split(',');

                string modelSection = manuList.Last();
                modelSection = modelSection.Trim();
                modelSection = manuList.First() + "." + modelSection;
                Log.Information("Model section used is {ModelSection}", modelSection);

                KeyData model = null;

                if (!device.IsNetwork)
                {
                    model = data[modelSection].FirstOrDefault(m => m.Value.Contains(device.HardwareId));
                }

                if (model == null)
                {
                    model = data[modelSection].FirstOrDefault(m => m.KeyName.Contains(device.CleanName));
                }

                if (model == null)
                {
                    Log.Error("Cannot find {Device} in {InfLocation}", device.CleanName, infLocation);
                }

                string hwId = model.Value.Split(',').Last();
                hwId = hwId.Trim();
                Log.Information("Finished retrieving full hardware id {FullHardwareId}", hwId);

                return hwId;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving full hardware id from {InfLocation}", infLocation);
                throw;
            }
        }

        /// <summary>
        /// True only when Default/EnableDuplex trims to exactly "1". A missing or blank value gives
        /// false.
        /// </summary>
        protected bool GetDuplexSupport(string pnfLocation)
        {
            Log.Information("Retrieving duplex support from {PnfLocation}", pnfLocation);

            try
            {
                var data = Parser.ReadFile(pnfLocation);

                string value = data["Default"]["EnableDuplex"];
                if (String.IsNullOrWhiteSpace(value)) return false;
                value = value.Trim();
                Log.Information("Finished retrieving duplex support: {Support}", value);
                return value.Equals("1");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving duplex support from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Trims the outer quotes, backslashes and spaces from the Required value and splits it on
        /// commas. Spaces inside are kept, so "PREREQ, SNMPCO" gives "PREREQ" and " SNMPCO".
        /// KmNetViewer.pnf always yields an empty list.
        /// </summary>
        protected IList<string> GetRequiredList(string pnfLocation)
        {
            Log.Information("Retrieving required list from {PnfLocation}", pnfLocation);


            var overrides = new Dictionary<string, IList<string>>()
            {
                {"KmNetViewer.pnf", new List<string>()}
            };

            string filename = Path.GetFileName(pnfLocation);


            if (overrides.TryGetValue(filename, out var requiredList))
            {
                return requiredList;
            }

            try
            {
                var data = Parser.ReadFile(pnfLocation);
                string required = data[INFORMATION_IDENTIFIER][REQUIRED_IDENTIFIER];
                required = required.Trim('\\', '"', ' ');
                string[] requiredTasks = required.Split(',');
                Log.Information("Finished required list: {Required}", required);

                return requiredTasks;

            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving package key from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Both Net Viewer pnf names, matched exactly with case, install under
        /// MainTarget\NetViewer; every other pnf uses MainTarget itself.
        /// </summary>
        protected string GetMainTarget(string pnfLocation)
        {
            var subFolderOverrides = new Dictionary<string, string>()
            {
                {"KmNetViewer.pnf", "NetViewer"},
                {"KMNV.pnf", "NetViewer"},
            };

            string filename = Path.GetFileName(pnfLocation);


            if (subFolderOverrides.TryGetValue(filename, out var subFolder))
            {
                return Path.Combine(MainTarget, subFolder);
            }

            return MainTarget;
        }

        /// <summary>
        /// UseShellExecute must be false for the redirects to work. EnableRaisingEvents is what
        /// lets the Exited handlers in ExtractPackage and UpgradePrinterDriverUsingPrndrvrVBS fire.
        /// Output is redirected here, but only ExtractPackage reads it.
        /// </summary>
        protected Process CreateProcess(string fileName = "", string arguments = "")
        {
            return new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true,
            };
        }

        protected string GetConnectionType(DeviceModel device)
        {
            return device.IsNetwork ? "NET" : "USB";
        }

        /// <summary>
        /// Walks the tree breadth-first with a queue, resetting each folder and its files, the
        /// files in parallel, so a later recursive Directory.Delete is not blocked by read-only
        /// entries.
        /// </summary>
        protected void SetAttributesNormal(string path)
        {
            var directories = new Queue<DirectoryInfo>();
            directories.Enqueue(new DirectoryInfo(path));

            while (directories.Count > 0)
            {
                var dir = directories.Dequeue();

                dir.Attributes = FileAttributes.Normal;

                Parallel.ForEach(dir.EnumerateFiles(), (e) => e.Attributes = FileAttributes.Normal);

                foreach (var subDir in dir.GetDirectories())
                {
                    directories.Enqueue(subDir);
                }
            }
        }

        protected void SetAttributesNormalFile(string path)
        {
            FileInfo fi = new FileInfo(path);
            fi.Attributes = FileAttributes.Normal;
        }

        /// <summary>
        /// Only the exact file name KmNetViewer.pnf is swapped, to KMNV.pnf in the same folder.
        /// Because the override tables elsewhere are keyed on the old name, calling this first
        /// means those overrides are bypassed and the real file is read.
        /// </summary>
        protected string GetRealPNF(string pnfLocation)
        {
            var filenameOverrides = new Dictionary<string, string>()
            {
                {"KmNetViewer.pnf", "KMNV.pnf"}
            };

            string filename = Path.GetFileName(pnfLocation);


            if (filenameOverrides.TryGetValue(filename, out var filenameNew))
            {
                pnfLocation = Path.Combine(Path.GetDirectoryName(pnfLocation), filenameNew);
            }

            return pnfLocation;
        }

        /// <summary>
        /// Reads ChinaRed from "Default.&lt;model&gt;.00c0". On x64 or ARM the architecture
        /// variant, such as "Default.M.x64.00c0", replaces it even when that section is absent.
        /// Quotes are removed and the value is split on commas, so "1","&lt;System32&gt;\d\p*.dll"
        /// gives two parts. It returns null when there is no value. Architecture comes from a new
        /// SystemUtility rather than the injected one.
        /// </summary>
        protected IList<string> GetChinaRedSupport(string deviceModel, string pnfLocation)
        {
            Log.Information("Retrieving China Red information from {PnfLocation}", pnfLocation);

            SystemUtility util = new SystemUtility();

            try
            {
                var data = Parser.ReadFile(pnfLocation);

                string support = data["Default." + deviceModel + ".00c0"]?["ChinaRed"];


                if (util.Is64Bit)
                {
                    support = data["Default." + deviceModel + ".x64.00c0"]?["ChinaRed"];
                }else if (util.IsArm)
                {
                    support = data["Default." + deviceModel + ".arm64.00c0"]?["ChinaRed"];
                }

                IList<string> parts = null;

                if (support != null)
                {
                    support = support.Trim('\\', '"', ' ');
                    support = support.Replace("\"", string.Empty);
                    parts = support.Split(',');
                }
                Log.Information("Finished China Red information: {ChinaRedSupport}", support);

                return parts;

            }
            catch (Exception e)
            {
                Log.Error(e, "Error while retrieving package key from {PnfLocation}", pnfLocation);
                throw;
            }
        }

        /// <summary>
        /// Cancellation is checked once before the command runs, and the command itself runs on the
        /// thread pool. Cancellation is rethrown, while other errors are logged and give null. A
        /// null result makes the Concat in GetInstalledList throw, and GetInstalledList turns that
        /// into an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> GetInstalledListFor(string name, CancellationToken ct)
        {
            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                string command = "ENUMDEVICES -i \"\" -c \"" + name + "\"";
                string[] response = new string[0];

                await Task.Run(() => kmInst.ProcessCommand(command, ref response));

                return response;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error whie retrieving installed list for {Name}", name);
            }
            finally
            {
                kmInst.Clean();
            }

            return null;
        }

        /// <summary>
        /// Holds a single entry, compared after ToLower, so the caller's casing does not matter.
        /// </summary>
        protected bool IsInPriorityList(string componentName)
        {
            var priorityList = new List<string>() { "jalrovik twain driver gx" };
            return priorityList.Contains(componentName.ToLower());
        }

        /// <summary>
        /// Adds an allow rule for the world SID with the listed read, write and delete rights,
        /// inherited by subfolders and files. The rule is added to the existing ACL and then
        /// written back.
        /// </summary>
        protected void AddPermissionToDirectory(string path)
        {
            var sec = Directory.GetAccessControl(path);
            var account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            sec.AddAccessRule(new FileSystemAccessRule(account,
                FileSystemRights.Read |
                FileSystemRights.Write |
                FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ExecuteFile |
                FileSystemRights.ReadAttributes |
                FileSystemRights.WriteAttributes |
                FileSystemRights.Delete |
                FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            Directory.SetAccessControl(path, sec);
        }

        protected void ClearIconCache()
        {
            // Sysnative exists only for a 32-bit process on 64-bit Windows and reaches the 64-bit
            // System32. Elsewhere the plain System32 copy is used.
            string ie4uinitLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative", "ie4uinit.exe");

            if (!File.Exists(ie4uinitLocation))
            {
                ie4uinitLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "ie4uinit.exe");
            }

            // The process is started and not awaited. Disposing releases this handle only and does
            // not stop the process.
            Process ie4uinitProcess = CreateProcess(ie4uinitLocation, "-show");
            ie4uinitProcess.Start();
            ie4uinitProcess.Dispose();
        }

        /// <summary>
        /// Returns a table key: the two-letter name when listed, "zh-Hans" or "zh-Hant" when a zh
        /// culture's EnglishName contains Simplified or Traditional, and "en" for unlisted
        /// languages. Portugal's culture yields "pt", since "pt-PT" is never a two-letter name. A
        /// zh culture whose name has neither word yields an empty key, and the callers then fall
        /// back to "en".
        /// </summary>
        protected string GetRealTwoCodeID()
        {

            CultureInfo culture = CultureInfo.CurrentCulture;
            string languageIsoCode = "";

            //to check the ISO code belongs to given culture info
            if (TwoCodeLanguage.ContainsKey(culture.TwoLetterISOLanguageName))
            {
                languageIsoCode = culture.TwoLetterISOLanguageName;
            }
            else if (culture.TwoLetterISOLanguageName == "zh")
            {
                if (culture.EnglishName.Contains("Simplified"))
                {
                    languageIsoCode = "zh-Hans";
                }
                else if (culture.EnglishName.Contains("Traditional"))
                {
                    languageIsoCode = "zh-Hant";
                }
            }
            else
            {
                languageIsoCode = "en";
            }

            return languageIsoCode;
        }

        /// <summary>
        /// Looks up the key from GetRealTwoCodeID, so "de" gives 7. Any key not in the table gives
        /// the value stored for "en".
        /// </summary>
        protected int GetLocaleID()
        {
            string isoLanguageCode = GetRealTwoCodeID();
            Dictionary<string, int> dict = new Dictionary<string, int>
        {
            {"ar",1},
            {"ca",3},
            {"zh-Hans",192},
            {"zh-Hant",193},
            {"cs",5},
            {"da",6},
            {"nl",19},
            {"en",9},
            {"fi",11},
            {"fr",12},
            {"de",7},
            {"el",8},
            {"hu",14},
            {"ja",17},
            {"it",16},
            {"ko",18},
            {"nb",20},
            {"pl",21},
            {"pt",1046},
            {"pt-PT",22},
            {"ro",24},
            {"ru",25},
            {"es",10},
            {"sv",29},
            {"tr",31}
        };
            if (dict.TryGetValue(isoLanguageCode, out int result))
            {
                return result;
            }
            else
            {
                return dict["en"];
            }
        }
        /// <summary>
        /// Same lookup and "en" fallback as GetLocaleID, returning a language name instead of a
        /// number.
        /// </summary>
        protected string GetLocaleString()
        {
            string isoLanguageCode = GetRealTwoCodeID();
            Dictionary<string, string> dict = new Dictionary<string, string>
        {
            {"ar","Arabic"},
            {"ca","Catalan"},
            {"zh-Hans","ChineseSimp"},
            {"zh-Hant","ChineseTrad"},
            {"cs","Czech"},
            {"da","Danish"},
            {"nl","Dutch"},
            {"en","English"},
            {"fi","Finnish"},
            {"fr","French"},
            {"de","German"},
            {"el","Greek"},
            {"hu","Hungarian"},
            {"ja","Japanese"},
            {"it","Italian"},
            {"ko","Korean"},
            {"nb","Norwegian"},
            {"pl","Polish"},
            {"pt","Portugal"},
            {"pt-PT","Portuguese"},
            {"ro","Romanian"},
            {"ru","Russian"},
            {"es","Spanish"},
            {"sv","Swedish"},
            {"tr","Turkish"}
        };
            if (dict.TryGetValue(isoLanguageCode, out string result))
            {
                return result;
            }
            else
            {
                return dict["en"];
            }
        }
        #endregion
        #region Components Methods
        /// <summary>
        /// Runs ENUMDRIVERS for a device class on the thread pool and returns the raw lines, or
        /// null after logging an error.
        /// </summary>
        public async Task<IEnumerable<string>> EnumDrivers(string name)
        {
            KmInstFunctions kmInst = new KmInstFunctions(InstallerLocation, "KmInst");

            try
            {
                string command = "ENUMDRIVERS -i \"\" -c \"" + name + "\"";
                string[] response = new string[0];
                await Task.Run(() => kmInst.ProcessCommand(command, ref response));
                return response;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error whie retrieving drivers");
            }
            finally
            {
                kmInst.Clean();
            }

            return null;
        }

        /// <summary>
        /// Merges four ENUMDEVICES classes with the spooler queues and the printer drivers. The
        /// cancellation check comes after all that work and is skipped when the token is None. Rows
        /// are kept when field 3, the publisher, equals the manufacturer constant or one of four
        /// alternates, ignoring case. Each kept row becomes a holder and then a Component. Apps are
        /// appended unless excludeApps is set. Any error, including cancellation, gives an empty
        /// list.
        /// </summary>
        public async Task<IEnumerable<Component>> GetInstalledList(CancellationToken ct, bool excludeApps = false)
		{
			try
			{
				var printerInstalledList = await GetInstalledListFor("Printer", ct);
				var imageInstalledList = await GetInstalledListFor("Image", ct);
				var usbInstalledList = await GetInstalledListFor("USB", ct);
				var wsdInstalledList = await GetInstalledListFor("WSDPrintDevice", ct);
				var allInstalled = printerInstalledList.Concat(imageInstalledList).Concat(usbInstalledList).Concat(wsdInstalledList);
				var allPrinters = EnumPrinters(PrinterEnumFlags.PRINTER_ENUM_LOCAL | PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS);
				var allDrivers = await EnumDrivers("Printer");

				if (ct != CancellationToken.None)
				{
					if (ct.IsCancellationRequested)
					{
						ct.ThrowIfCancellationRequested();
					}
				}

				var mcHolder = allInstalled.Where(installed =>
				{
					string publisher = installed.Split(',')[3].Replace("\"", "");
					return publisher.Equals(MANUFACTURERVALUE_IDENTIFIER, StringComparison.OrdinalIgnoreCase)
						|| publisher.Equals("TA/CALSANIA", StringComparison.OrdinalIgnoreCase)
						|| publisher.Equals("TA_CALSANIA", StringComparison.OrdinalIgnoreCase)
						|| publisher.Equals("CALSANIA/TA", StringComparison.OrdinalIgnoreCase)
						|| publisher.Equals("CALSANIA_TA", StringComparison.OrdinalIgnoreCase);
				}).Select(installed =>
				{
					// Fields are comma-split with quotes removed: 0 is the name, 2 the hardware id
					// and 7 a value that the matching driver row may replace.
					string name = installed.Split(',')[0].Replace("\"", "");
					string hwId = installed.Split(',')[2].Replace("\"", "");
					string infLocation = installed.Split(',')[7].Replace("\"", "");
					string driverName = allDrivers.Where(driver => driver.Split(',')[0].Replace("\"", "").Equals(name)).FirstOrDefault();

					if (driverName != null)
					{
						infLocation = driverName.Split(',').LastOrDefault().Replace("\"", "");

						if (name.Contains("KX") || name.Contains("GX") || name.Contains("NW-FAX"))
						{
							var versions = infLocation.Split('.');
							infLocation = versions[0] + "." + versions[1] + "." + versions[2] + versions[3];
						}
					}

					if (name.Contains("WIA Driver"))
					{
						string port = installed.Split(',')[10].Replace("\"", "");
						if (String.IsNullOrEmpty(port))
						{
							string deviceId = installed.Split(',')[9].Replace("\"", "");
							port = "USB" + deviceId.Substring(deviceId.LastIndexOf("&") + 2);
						}
						infLocation = infLocation.Substring(0, infLocation.LastIndexOf(".0"));
						return new MiniComponentHolder(name, name, port, hwId, infLocation);
					}

					// PRINTER_INFO_2 is a struct, so a row without a spooler queue of the same
					// name gets the default value, whose string fields are all null.
					var printer = allPrinters.Where(p => p.pPrinterName == name).FirstOrDefault();

					return new MiniComponentHolder(printer.pPrinterName, printer.pDriverName, printer.pPortName, hwId, infLocation);
				}).ToList();

				var installedList = new List<Component>();

				foreach (var h in mcHolder)
				{
					if (h.DriverName != null)
					{
						// Suffixes are removed in order, so the longer forms must come first. " KX
						// (XPS)" precedes " KX", and "M WIA Driver (Network)" loses " WIA Driver"
						// first and then " (Network)", ending as "M".
						string deviceName = h.DriverName.Replace("Jalrovik ", "")
								.Replace(" NW-FAX", "")
								.Replace(" (KPDL)", "")
								.Replace(" KX (XPS)", "")
								.Replace(" KX", "")
								.Replace(" GX (XPS)", "")
								.Replace(" GX", "")
								.Replace(" FAX", "")
								.Replace(" WIA Driver", "")
								.Replace(" WIA Driver (Network)", "")
								.Replace(" WIA Driver (USB)", "")
								.Replace(" (Network)", "")
								.Trim();

						if (h.DriverName.Contains("WIA Driver"))
						{
							// WIA rows instead keep the printer name minus a trailing " #n", so "M
							// WIA Driver #2" becomes "M WIA Driver".
							deviceName = Regex.Replace(h.PrinterName, @"\s#\d+$", "");
						}

						installedList.Add(new Component
						{
							Name = h.PrinterName,
							FullDriverName = h.DriverName,
							Version = h.Version,
							DeviceModel = new DeviceModel(deviceName, h.Port, h.HardwareId, "", false)
						});
					}
				}

				IEnumerable<Component> installedApps = new List<Component>();

				if (!excludeApps)
				{
					installedApps = GetInstalledApps();
				}

				return installedList.Concat(installedApps);

			}
			catch (OperationCanceledException)
			{
				Log.Information("Cancelled retrieval of uninstall items");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error while searching for components");
			}
			return new List<Component>();
		}

        /// <summary>
        /// Reads HKLM Uninstall in both the 32-bit and the 64-bit registry view. It keeps entries
        /// whose Publisher starts with the uppercase manufacturer prefix, a case-sensitive test,
        /// and skips Product Library entries. The uninstall string is split at the first .exe, .bat
        /// or .com. For "C:\P\setup.exe -runfromtemp" the tail is "-runfromtemp", so RemoveCmd
        /// becomes only the mapped arguments and UninstallString "C:\P\setup.exe". Other tails are
        /// kept and followed by a space and the mapped arguments. A string without an extension
        /// stays whole.
        /// </summary>
        public IEnumerable<Component> GetInstalledApps()
        {
            IList<Component> installedList = new List<Component>();

            string uninstallGenericLoc = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            var views = new List<RegistryView>() { RegistryView.Registry32, RegistryView.Registry64 };

            foreach (var view in views)
            {
                using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstallKey = localMachine.OpenSubKey(uninstallGenericLoc))
                {
                    foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (var subKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                string displayName = subKey.GetValue("DisplayName") as string;
                                string publisher = subKey.GetValue("Publisher") as string;
                                string version = subKey.GetValue("DisplayVersion") as string;
                                string uninstallString = subKey.GetValue("UninstallString", "") as string;

                                if (displayName == null || publisher == null || !publisher.StartsWith("JALROVIK"))
                                {
                                    continue;
                                }

                                if (displayName.Contains("Product Library"))
                                {
                                    continue;
                                }

                                if (displayName.Contains("Net Direct Print"))
                                {
                                    version = GetDirectPrintVersion();
                                }

                                // The capture group puts the matched extension into the result,
                                // which is why parts 0 and 1 are joined back with a dot.
                                string[] removeParts = Regex.Split(uninstallString, "\\.(exe|bat|com)");
                                string removeCmd = removeParts.LastOrDefault().Trim();
                                removeCmd += " " + GetUninstallString(displayName);

                                if (removeCmd.StartsWith("-runfromtemp"))
                                {
                                    removeCmd = GetUninstallString(displayName);

                                    if (removeParts.Length > 1) uninstallString = removeParts[0] + "." + removeParts[1];
                                }
                                else
                                {
                                    if (removeParts.Length > 1) uninstallString = removeParts[0] + "." + removeParts[1];
                                }

                                // Across the two views, a duplicate name replaces an earlier entry
                                // that lacks an uninstall string and is otherwise skipped.
                                Component existing = installedList.FirstOrDefault(i => i.Name.Equals(displayName));

                                if (existing != null)
                                {
                                    if (String.IsNullOrEmpty(existing.UninstallString)) installedList.Remove(existing);
                                    else continue;
                                }

                                installedList.Add(new Component()
                                {
                                    Name = displayName,
                                    Version = version,
                                    UninstallString = uninstallString,
                                    RemoveCmd = removeCmd,
                                    RegKeyName = subKeyName,
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Error when processing {Key}", subKeyName);
                        }
                    }
                }
            }

            // When the font file is present, a synthetic FONTS component is added whose removal
            // runs KmInstCm.exe with DELFONTS from the manufacturer folder.
            if (GetFontsStatus() == InstallationStatus.INSTALLED)
            {
                string fontLocation = "";
                if (_systemUtility.Is64Bit)
                {
                    fontLocation = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), MANUFACTURERVALUE_IDENTIFIER);
                }else if (_systemUtility.IsArm)
                {
                    fontLocation = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), MANUFACTURERVALUE_IDENTIFIER);
                }
                else
                {
                    fontLocation = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), MANUFACTURERVALUE_IDENTIFIER);
                }

                installedList.Add(new Component()
                {
                    Name = "FONTS",
                    Version = "0.0.0000",
                    UninstallString = fontLocation + "\\Utility\\KmInstCm.exe",
                    RemoveCmd = "DELFONTS",
                });
            }

            return installedList;
        }

		/// <summary>
		/// Installed state is only the presence of one named file in the system Fonts folder.
		/// </summary>
		public InstallationStatus GetFontsStatus()
		{
            return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "11547.TTF"))
                ? InstallationStatus.INSTALLED
                : InstallationStatus.NOTINSTALLED;
		}

		#endregion

        #region Win32 Methods
        /// <summary>
        /// Mirrors the native PRINTER_INFO_2 field by field. PtrToStructure maps by position, so
        /// the order, including the two private IntPtr fields kept only for layout, must not
        /// change. CharSet.Auto marshals these strings as Unicode on NT, which matches the Unicode
        /// import below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pShareName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pComment;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pLocation;
            
#pragma warning disable 0649
            IntPtr pDevMode;
#pragma warning restore 0649

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pSepFile;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pParameters;

#pragma warning disable 0649
            IntPtr pSecurityDescriptor;
#pragma warning restore 0649

            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Only LOCAL and CONNECTIONS are used here. FAVORITE shares its value with CONNECTIONS.
        /// </summary>
        [Flags]
        public enum PrinterEnumFlags
        {
            PRINTER_ENUM_DEFAULT = 0x00000001,
            PRINTER_ENUM_LOCAL = 0x00000002,
            PRINTER_ENUM_CONNECTIONS = 0x00000004,
            PRINTER_ENUM_FAVORITE = 0x00000004,
            PRINTER_ENUM_NAME = 0x00000008,
            PRINTER_ENUM_REMOTE = 0x00000010,
            PRINTER_ENUM_SHARED = 0x00000020,
            PRINTER_ENUM_NETWORK = 0x00000040,

            PRINTER_ENUM_EXPAND = 0x00004000,
            PRINTER_ENUM_CONTAINER = 0x00008000,

            PRINTER_ENUM_ICONMASK = 0x00ff0000,
            PRINTER_ENUM_ICON1 = 0x00010000,
            PRINTER_ENUM_ICON2 = 0x00020000,
            PRINTER_ENUM_ICON3 = 0x00040000,
            PRINTER_ENUM_ICON4 = 0x00080000,
            PRINTER_ENUM_ICON5 = 0x00100000,
            PRINTER_ENUM_ICON6 = 0x00200000,
            PRINTER_ENUM_ICON7 = 0x00400000,
            PRINTER_ENUM_ICON8 = 0x00800000,

            PRINTER_ENUM_HIDE = 0x01000000,  /* Server-side only, pre-NT4 */

            PRINTER_ENUM_CATEGORY_ALL = 0x02000000,
            PRINTER_ENUM_CATEGORY_3D = 0x04000000    // 3D printers category
        }

        /// <summary>
        /// With CharSet.Unicode the runtime binds the wide-character export. Level 2 selects the
        /// PRINTER_INFO_2 layout.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(PrinterEnumFlags Flags, string Name, uint Level,
            IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        // Same method as above, but returns array of PRINTER_INFO_2 structures
        public PRINTER_INFO_2[] EnumPrinters(PrinterEnumFlags Flags)
        {
            uint cbNeeded = 0;
            uint cReturned = 0;
            if (EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                // Nothing needs a buffer: there are no printers.
                return new PRINTER_INFO_2[0];
            }

            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);    

                lastWin32Error = Marshal.GetLastWin32Error();

                if (EnumPrinters(Flags, null, 2, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
                {
                    PRINTER_INFO_2[] printerInfo2 = new PRINTER_INFO_2[cReturned];

                    long offset = pAddr.ToInt64();
                    Type type = typeof(PRINTER_INFO_2);
                    int structSize = Marshal.SizeOf(type);
                    for (int i = 0; i < cReturned; i++)
                    {
                        printerInfo2[i] = (PRINTER_INFO_2)Marshal.PtrToStructure(new System.IntPtr(offset), type);
                        offset += structSize;
                    }

                    Marshal.FreeHGlobal(pAddr);
                    return printerInfo2;
                }
                lastWin32Error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pAddr);
            }

            throw new System.ComponentModel.Win32Exception(lastWin32Error);
        }

        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// With a null device id this locates the root of the device tree, which
        /// ScanHardwareChanges then re-enumerates.
        /// </summary>
        [DllImport("CfgMgr32.dll", SetLastError = true)]
        static extern int CM_Locate_DevNodeA(ref int pdnDevInst, string pDeviceID, int ulFlags);
        const int CM_LOCATE_DEVNODE_NORMAL = 0;

        [DllImport("CfgMgr32.dll", SetLastError = true)]
        static extern int CM_Reenumerate_DevNode(int dnDevInst, int ulFlags);
        const int CM_REENUMERATE_NORMAL = 0x00000000;
        const int CR_SUCCESS = (0x00000000);

        /// <summary>
        /// Asks the configuration manager to rescan from the root device node. Either step
        /// returning anything but CR_SUCCESS throws.
        /// </summary>
        public void ScanHardwareChanges()
        {
            int devInst = 0;

            int result = CM_Locate_DevNodeA(ref devInst, null, CM_LOCATE_DEVNODE_NORMAL);

            if (result != CR_SUCCESS) throw new Exception("Failed scanning hardware changes");

            int rescanResult = CM_Reenumerate_DevNode(devInst, CM_REENUMERATE_NORMAL);

            if (rescanResult != CR_SUCCESS) throw new Exception("Failed scanning hardware changes");
        }
        #endregion

        #region Logical Helpers
        /// <summary>
        /// Reads the Version value from [Version] in DirectPrinting.pnf under the manufacturer
        /// folder and returns its last comma part. Only Is64Bit picks %ProgramW6432%, so ARM reads
        /// from %ProgramFiles%. Errors are logged and give null, which then becomes the component's
        /// version.
        /// </summary>
        private string GetDirectPrintVersion()
        {
            try
            {
                string dpPnfLoc = Path.Combine(Environment.ExpandEnvironmentVariables(_systemUtility.Is64Bit ? "%ProgramW6432%" : "%ProgramFiles%"), MANUFACTURERVALUE_IDENTIFIER, "DirectPrinting.pnf");
                var data = Parser.ReadFile(dpPnfLoc);
                var versions = data[VERSION_IDENTIFIER][VERSION_IDENTIFIER].Split(',');
                return versions.LastOrDefault();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when retrieving version of Direct Print");
            }

            return null;
        }

        /// <summary>
        /// Extra arguments appended to an app's removal command, looked up by exact display name.
        /// TryGetValue sets retVal to null for an unknown name, and GetInstalledApps then appends a
        /// trailing space.
        /// </summary>
        private string GetUninstallString(string componentName)
        {
            string retVal = "";

            new Dictionary<string, string>()
            {
                {"KM-NET VIEWER", "/x -runfromtemp"},
                {"KM-NET for Direct Printing", "/x -runfromtemp"},
                {"Jalrovik TWAIN Driver", "/s /f1./Resources/UninstallScript/twain_uninstall.iss"},
                {"KM-NET for Clients", "/x -runfromtemp"},
                {"TASKalfa620/820TWAIN", "/x -runfromtemp"},
                {"Fennedor620/820TWAIN", "/x -runfromtemp"},
                {"Jalrovik Scanner File Utility", "/x -runfromtemp"},
                {"Jalrovik Address Book", "/x -runfromtemp"},
                {"Jalrovik Address Editor", "/x -runfromtemp"},
                {"Jalrovik DB Assistant", "/x -runfromtemp"},
                {"Jalrovik Address Book for Network FAX", "/x -runfromtemp"},
                {"Jalrovik アドレス帳 for Network FAX", "/x -runfromtemp"},
                {"Jalrovik Address Editor for FAX", "/x -runfromtemp"},
                {"KMnet Viewer", "-norestart -u"}, 
                {"File Management Utility", "-norestart -u -s"},
                {"Jalrovik FS-C1020MFP Twain", ""},
                {"KMprint", ""},
                {"KPrint", ""},
                {"FAX Address Book Utility", ""},
                {"JALROVIK Net Viewer", "-norestart -u -s"},
                {"JALROVIK Net Direct Print", "/s /f1./Resources/UninstallScript/ndp_uninstall.iss"},
                {"JALROVIK Client Tool", ""},
                {"JALROVIK Status Monitor 5", "-norestart -s"},
                {"JALROVIK Status Monitor 4", "-norestart -s"},
                {"Jalrovik Printer Extension", "-norestart"},
                {"Jalrovik Tandem Port", "-norestart"},
                {"Jalrovik TWAIN Driver GX", "" },
                {"Cluster Printing Port", "-norestart" }
            }.TryGetValue(componentName, out retVal);

            return retVal;
        }

        /// <summary>
        /// Builds the installed name suffix that CheckStatus matches against: "FAX Driver" for M
        /// gives "M NW-FAX", and the WIA component gives "M WIA Driver (Network)" for network
        /// devices. Unlisted package names are returned unchanged, so apps match by their own
        /// display name.
        /// </summary>
        private string GetProbableInstallName(DeviceModel model, string packageName)
        {
            switch (packageName)
            {
                case "FAX Driver":
                    return model.CleanName + " NW-FAX";
                case "KPDL mini-driver":
                    return model.CleanName + " (KPDL)";
                case "KX DRIVER":
                    return model.CleanName + " KX";
                case "GX DRIVER":
                    return model.CleanName + " GX";
                case "PCL mini-driver":
                    return model.CleanName;
                case "Jalrovik WIA Driver":
                    if (model.IsNetwork)
                        return model.CleanName + " WIA Driver (Network)";
                    else
                        return model.CleanName + " WIA Driver";
                default: return packageName;
            }
        }
        #endregion
    }
}
