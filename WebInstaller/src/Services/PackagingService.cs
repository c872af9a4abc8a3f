/*
 * Builds a standalone installer executable from a set of selected components. Package runs a fixed
 * sequence. It downloads each component zip one at a time and copies the executing assembly's
 * folder, the downloaded zips and the device images into a fresh package folder. It then writes
 * models.json and components.json describing them. Finally it runs external tools to set an icon,
 * pack a NuGet package and releasify it into a Setup.exe. Each step rewrites paths on the shared
 * PackagingItem objects to package-relative ones, so later steps and the JSON output depend on the
 * earlier steps having run. Item status goes from DOWNLOADING to PACKAGING to PACKAGED, or to
 * FAILED when any step throws.
 */
using IniParser;
using IniParser.Model.Configuration;
using IniParser.Parser;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using WebInstaller.Model;
using WebInstaller.Properties;
using Downloader;
using System.IO.Compression;

namespace WebInstaller.Services
{
    public class PackagingService : IPackagingService
    {
        /// <summary>
        /// Supplies local copies of device images and PNF archives; its calls return a file path
        /// that is then moved into the package folder.
        /// </summary>
        private readonly IApiService _apiService;

        #region Properties

        public string InstallerLocation { get; set; }
        public string MainTarget { get; set; }
        public string MainLocation { get; set; }
        public FileIniDataParser Parser { get; set; }

        #endregion

        #region Constructor

        public PackagingService(
            IApiService apiService)
        {
            _apiService = apiService;
            // The INI parser is configured to be lenient: malformed lines are skipped, and
            // repeated keys or sections are accepted instead of raising a parse error.
            Parser = new FileIniDataParser(new IniDataParser(new IniParserConfiguration
            {
                SkipInvalidLines = true,
                AllowDuplicateKeys = true,
                AllowDuplicateSections = true
            }));
            // Program Files resolves by process bitness, so a 32-bit process on a 64-bit system
            // gets the x86 Program Files folder.
            MainTarget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), MANUFACTURERVALUE_IDENTIFIER);
            // Points at the current user's Startup folder, under the same manufacturer subfolder
            // name used for the package and temp locations.
            MainLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), MANUFACTURERVALUE_IDENTIFIER);
        }

        #endregion Constructor



        #region Constants

        private const string PRIVATE_IDENTIFIER = "Private";
        private const string PRIVATEX64_IDENTIFIER = "Private.x64";
        private const string INFLOCATION_IDENTIFIER = "Inf";
        private const string MANUFACTURER_IDENTIFIER = "Manufacturer";
        private const string MANUFACTURERVALUE_IDENTIFIER = "Jalrovik";
        private const string INFORMATION_IDENTIFIER = "Information";
        private const string PACKAGEKEY_IDENTIFIER = "PackageKey";
        private const string NAME_IDENTIFIER = "Name";
        /// <summary>
        /// LCID of the neutral parent of the OS install UI culture, computed once when the type is
        /// initialised; for example, en-US has the parent en, which is LCID 9.
        /// </summary>
        public static int LanguageCode = CultureInfo.InstalledUICulture.Parent.LCID;

        #endregion

        #region Public Methods

        /// <summary>
        /// Static with a count of one, so downloads are serialised across every PackagingService
        /// instance and every concurrent Package call, not only within one call.
        /// </summary>
        private static SemaphoreSlim DownloadLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Returns the full path of the finished installer, which is the package folder path with
        /// ".exe" appended, for example ...\Packages\WebInstallerPackage00001.exe.
        /// </summary>
        public async Task<string> Package(IEnumerable<PackagingItem> items)
        {
            Log.Information("Wrapping all items to be packaged {Packages}", items);
            try
            {
                // Items are downloaded strictly one after another; each waits for the shared lock
                // and releases it in finally, so a failed download does not leave the lock held.
                foreach (var item in items)
                {
                    await DownloadLock.WaitAsync();
                    try
                    {
                        item.Status = PackagingStatus.DOWNLOADING;
                        // After this line PackageUrl holds a local zip path rather than a URL, and
                        // MoveNeededFiles relies on that when it copies the file into the package.
                        string downloadedPackage = await DownloadPackage(item).ConfigureAwait(false);
                        //Update the component with the downloaded package so the correct location can be captured.
                        item.Component.PackageUrl = downloadedPackage;
                    }
                    finally
                    {
                        DownloadLock.Release();
                    }
                    
                }

                // Status changes to PACKAGING only after every download succeeds; any download
                // failure jumps straight to the catch, which sets FAILED.
                SetStatus(items, PackagingStatus.PACKAGING);
                // Creates the uniquely named package folder, fills it with the application files
                // and component zips, and rewrites each PackageUrl to a package-relative path.
                string packagePath = MoveNeededFiles(items);

                // Must run before WriteToModelListFile, because it rewrites DeviceModel.Image to
                // the relative Images\Devices path that models.json then records.
                await SaveDeviceImages(items, packagePath);

                WriteToModelListFile(items, packagePath);
                // components.json is written after the path rewrites, so it carries the relative
                // package and image paths rather than the download URLs.
                WriteToDownloadedListFile(items, packagePath);

                // Returns the extraction folder that provides nuget.exe and squirrel.exe for the
                // next two steps.
                string toolsPathDir = UnpackTools();

                // The icon is stamped on the WebInstaller.exe copy inside the package folder
                // before packing, so the packaged executable carries it.
                if (!await UpdateExeIcon(packagePath))
                {
                    throw new Exception("Failed changing the exe icon");
                }
                                
                // The pack step writes the .nupkg into packagePath, which is where CreateSetupFile
                // expects to find it.
                if (!await CreateNugetPackage(toolsPathDir, packagePath).ConfigureAwait(false))
                {
                    throw new Exception("Nuget creation failed.");
                }
                
                // CreateSetupFile's result reflects the tool's exit code; the Releases folder it
                // fills is then read on the next line.
                if (!await CreateSetupFile(toolsPathDir, packagePath).ConfigureAwait(false))
                {
                    throw new Exception("Setup creation failed.");
                }
                // The setup is moved out to a sibling of the package folder, so the folder cleanup
                // on the next line does not delete it. MoveNeededFiles checks for this .exe name
                // when picking the next free folder name.
                File.Move(Path.Combine(packagePath, "Releases", "Setup.exe"), packagePath + ".exe");
                
                // Deletes the whole package folder, including the copied application files and the
                // nupkg, leaving only the .exe produced above.
                CleanTempFolder(packagePath);

                SetStatus(items, PackagingStatus.PACKAGED);
                Log.Information("Finished wrapping all the packages");
                return packagePath + ".exe";
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while wrapping all the packages");
                // Any step's exception marks every item FAILED before rethrowing, so callers see
                // both the status and the error.
                SetStatus(items, PackagingStatus.FAILED);

                throw e;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Copies files with overwrite and, when copySubDirs is true, recurses into subfolders. It
        /// throws if the source is missing.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // A folder named DAMSamples is skipped at any depth, including the top folder; the
            // return comes before the destination is created, so no empty folder appears for it.
            if (dir.Name.Equals("DAMSamples"))
            {
                return;
            }

            // Subfolders are listed before the destination is created and before files are copied.
            // The recursion therefore walks only the folders that existed at this moment.
            var dirs = dir.GetDirectories();
            
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            var files = dir.GetFiles();
            foreach (var file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                
                // Existing files are overwritten, so a copy retried after an IO error can pass over
                // the files it already copied.
                file.CopyTo(temppath, true);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Writes Predefined\components.json inside the package folder and returns its path.
        /// </summary>
        private string WriteToDownloadedListFile(IEnumerable<PackagingItem> items, string packagePath)
        {
            Log.Information("Writing items {PackagedItems} to be packaged to the list file on {PackagePath}", items, packagePath);
            try
            {
                var predefinedLocation = "Predefined";
                string path = Path.Combine(packagePath, predefinedLocation);
                Directory.CreateDirectory(path);
                string itemsListFilePath = Path.Combine(packagePath, predefinedLocation, "components.json");

                // Distinct uses the component type's equality, which is reference equality unless
                // the model overrides it. The GroupBy below does the real deduplication.
                var components = items.Select(item => item.Component).Distinct();

                // Components that agree on name, series clean name, version and IsJapanese
                // collapse to the first one seen. For example, two items holding separate but
                // identical driver entries produce one JSON entry. A null Series throws here when
                // the sequence is enumerated.
                components = components.GroupBy(m => new { m.Name, m.Series.CleanName, m.Version, m.IsJapanese }).Select(g => g.First());

                if (File.Exists(itemsListFilePath))
                {
                    File.Delete(itemsListFilePath);
                }
                using (StreamWriter file = File.CreateText(itemsListFilePath))
                {
                    // Ignoring reference loops drops back-references in the component graph
                    // instead of letting the serialiser throw on a cycle.
                    JsonSerializer serializer = new JsonSerializer
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    };
                    serializer.Serialize(file, components);
                }
                Log.Information("Finished writing items to be packaged to {ComponentsFile}", itemsListFilePath);
                return itemsListFilePath;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while writing items to be packaged to the list file");
                throw;
            }
        }

        /// <summary>
        /// Writes Predefined\models.json with one entry per device model name and returns its path.
        /// </summary>
        private string WriteToModelListFile(IEnumerable<PackagingItem> items, string packagePath)
        {
            Log.Information("Writing models with packages to the list file on {PackagePath}", packagePath);
            try
            {
                var predefinedLocation = "Predefined";
                string path = Path.Combine(packagePath, predefinedLocation);
                Directory.CreateDirectory(path);
                string modelListFilePath = Path.Combine(packagePath, predefinedLocation, "models.json");

                // Image here is already the package-relative path, because Package calls
                // SaveDeviceImages before this method.
                var models = items.Select(itemDevice => new ApiModelDevice
                {
                    Name = itemDevice.Component.DeviceModel.Name,
                    ImageUrl = itemDevice.Component.DeviceModel.Image,
                    Series = itemDevice.Component.Series,
                    DeviceId = itemDevice.Component.DeviceModel.DeviceId,
                    Type = itemDevice.Component.DeviceModel.Type,
                    HardwareId = itemDevice.Component.DeviceModel.HardwareId,
                    IsWifiAutoSetupCapable = itemDevice.Component.DeviceModel.IsWifiAutoSetupCapable
                });

                // Deduplicates by model name only, so when several items share a name, the first
                // item's series, type and image win.
                models = models.GroupBy(m => new { m.Name }).Select(g => g.First());

                if (File.Exists(modelListFilePath))
                {
                    File.Delete(modelListFilePath);
                }
                using (StreamWriter file = File.CreateText(modelListFilePath))
                {
                    JsonSerializer serializer = new JsonSerializer
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    };
                    serializer.Serialize(file, models);
                }
                Log.Information("Finished writing models {Models} with packages to {ModelsFile}", models, modelListFilePath);
                return modelListFilePath;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while writing models to the list file");
                throw;
            }
        }

        /// <summary>
        /// Places one PNG per item under Images\Devices, named by the model's CleanName. Items
        /// sharing a model overwrite the same file, and the last one wins.
        /// </summary>
        private async Task SaveDeviceImages(IEnumerable<PackagingItem> items, string packagePath)
        {
            Log.Information("Saving device images on {PackagePath}", packagePath);
            try
            {
                foreach (var item in items)
                {
                    string url = item.Component.DeviceModel.Image;

                    // The API service returns the path of a locally saved image file, which is
                    // then moved rather than copied.
                    string deviceImage = await _apiService.SaveDeviceImage(url);

                    string filename = Path.Combine(packagePath, "Images", "Devices", item.Component.DeviceModel.CleanName + ".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(filename));
                    // File.Move fails when the target exists, so any earlier image with the same
                    // name is deleted first.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    File.Move(deviceImage, filename);                    
                }
                // Image paths are rewritten in a second pass, after every download. If items share
                // a DeviceModel instance, rewriting inside the first loop would pass the relative
                // path as the URL for a later item. A failure part-way also leaves every Image
                // unchanged.
                foreach (var item in items)
                {
                    item.Component.DeviceModel.Image = Path.Combine("Images", "Devices", item.Component.DeviceModel.CleanName + ".png");
                }
                Log.Information("Finished saving device images of models to {PackagePath}", packagePath);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while saving devices images");
                throw;
            }
        }

        /// <summary>
        /// Places each component's PNF archive at PNF\&lt;model CleanName&gt;\&lt;component
        /// name&gt;.zip and points PnfUrl at that relative path.
        /// </summary>
        private async Task SaveComponentPNFs(IEnumerable<PackagingItem> items, string packagePath)
        {
            Log.Information("Saving component PNFs on {PackagePath}", packagePath);
            try
            {
                foreach (var item in items)
                {
                    string url = item.Component.PnfUrl;

                    string componentPnf = await _apiService.SaveComponentPNF(url);

                    // Two components with the same name under the same model land on the same
                    // file, and the existing file is deleted before the move.
                    string filename = Path.Combine(packagePath, "PNF", item.Component.DeviceModel.CleanName, item.Component.Name + ".zip");
                    Directory.CreateDirectory(Path.GetDirectoryName(filename));
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    File.Move(componentPnf, filename);
                    item.Component.PnfUrl = Path.Combine("PNF", item.Component.DeviceModel.CleanName, item.Component.Name + ".zip");
                }
                Log.Information("Finished saving component PNFs to {PackagePath}", packagePath);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while saving component PNFs");
                throw;
            }
        }

        /// <summary>
        /// Creates the package folder and returns its full path. It fills the folder with the
        /// application files and each component zip, filed under its series name.
        /// </summary>
        private string MoveNeededFiles(IEnumerable<PackagingItem> items)
        {
            Log.Information("Moving the components of {Items} and the setup files", items);
            try
            {
                // An empty or missing configured location falls back to
                // %TEMP%\<manufacturer>\Packages; the fallback is only assigned to the in-memory
                // setting here.
                if (string.IsNullOrEmpty(Properties.Settings.Default.PackageLocation) || !Directory.Exists(Properties.Settings.Default.PackageLocation))
                {
                    Properties.Settings.Default.PackageLocation = Path.Combine(Path.GetTempPath(), MANUFACTURERVALUE_IDENTIFIER, "Packages");
                }
                string path = Properties.Settings.Default.PackageLocation;
                int nameIncrement = 1;

                // Picks the first free name. For example, if WebInstallerPackage00001 exists as a
                // folder or as an .exe from an earlier run, it tries ...00002, and so on. PadLeft
                // only pads, so 123456 stays six digits.
                do
                {
                    string filename = "WebInstallerPackage" + nameIncrement.ToString().PadLeft(5, '0');
                    path = Path.Combine(Properties.Settings.Default.PackageLocation, filename);
                    nameIncrement++;
                } while (File.Exists(path + ".exe") || Directory.Exists(path));

                Directory.CreateDirectory(path);

                string toCopy = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Copies the folder holding the running assembly, with all subfolders except
                // DAMSamples, so the package contains a runnable copy of the application.
                DirectoryCopy(toCopy, path, true);

                // Must run after the copy, since it edits the copied config file in the package
                // folder, not the running one.
                UpdateSettingsToUsePredefined(path);

                string componentsPath = Path.Combine(path, "Packages");
                Directory.CreateDirectory(componentsPath);

                foreach (var item in items)
                {
                    // Uses the series Name (not CleanName) as the folder and keeps the downloaded
                    // zip's file name, for example Packages\<series>\driver.zip.
                    string componentName = Path.Combine(componentsPath, item.Component.DeviceModel.Series.Name, Path.GetFileName(item.Component.PackageUrl));

                    Directory.CreateDirectory(Path.GetDirectoryName(componentName));
                    if (File.Exists(componentName))
                    {
                        File.Delete(componentName);
                    }
                    // PackageUrl still holds the local download path at this point, set by Package
                    // after DownloadPackage.
                    File.Copy(item.Component.PackageUrl, componentName);
                    // The rewrite happens after the copy because the copy needs the absolute
                    // source path. Later JSON output uses this relative form.
                    item.Component.PackageUrl = Path.Combine("Packages", item.Component.DeviceModel.Series.Name, Path.GetFileName(item.Component.PackageUrl));
                }
                Log.Information("Finished moving components to {PackagePath}", path);
                return path;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error moving components and setup files");
                throw;
            }
        }

        /// <summary>
        /// Extracts Utils\squirrel.zip beside the running assembly into Utils\squirrel and returns
        /// that folder.
        /// </summary>
        private string UnpackTools()
        {
            Log.Information("Unpacking tools used for creating standalone installer");
            try
            {
                string toCopy = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string zipPath = Path.Combine(toCopy, "Utils", "squirrel.zip");
                string extractPath = Path.Combine(toCopy, "Utils", "squirrel");

                // ZipFile.ExtractToDirectory throws if a target file already exists, so any
                // earlier extraction is removed first.
                if (Directory.Exists(extractPath))
                {
                    Directory.Delete(extractPath, true);
                }

                Directory.CreateDirectory(extractPath);

                ZipFile.ExtractToDirectory(zipPath, extractPath);
                              
                Log.Information("Finished unpacking tools used for creating standalone installer");

                return extractPath;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error unpacking tools used for creating standalone installer");
                throw;
            }
        }

        /// <summary>
        /// Switches the packaged copy of the application to use its Predefined data by setting
        /// UsePredefined to True in that copy's config file.
        /// </summary>
        private string UpdateSettingsToUsePredefined(string packagePath)
        {
            Log.Information("Updating settings to USEPREDEFINED on {PackagePath}", packagePath);
            try
            {
                // Takes the running config file's name and strips "vshost.", so
                // WebInstaller.vshost.exe.config becomes WebInstaller.exe.config, which names the
                // file copied into the package.
                string executableName = Path.GetFileName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath.Replace("vshost.", ""));

                string filename = Path.Combine(packagePath, executableName);

                XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                // If the config has no UsePredefined setting value node, SelectSingleNode returns
                // null and this line throws, which the catch logs and rethrows.
                doc.SelectSingleNode("//setting[@name=\"UsePredefined\"]/value").InnerText = "True";

                doc.Save(filename);

                Log.Information("Finished updating settings to use USEPREDEFINED on {PackagePath}", packagePath);
                return filename;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while updating settings to USEPREDEFINED on {PackagePath}", packagePath);
                throw;
            }
        }

        /// <summary>
        /// Runs the icon tool from Utils against the packaged WebInstaller.exe. The task completes
        /// with true only when the tool exits with code 0.
        /// </summary>
        private Task<bool> UpdateExeIcon(string packagePath)
        {
            Log.Information("Updating the exe icon {PackagePath}", packagePath);
            try
            {
                // The method is not async: the returned task is completed from the Exited handler.
                // Only exceptions raised while starting the process reach the catch below.
                var tcs = new TaskCompletionSource<bool>();
                string toCopy = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string filename = Path.Combine(packagePath, "WebInstaller.exe");
                string pathToIcon = Path.Combine(toCopy, "Images", "icon_package.ico");

                Process process = new Process();

                process.StartInfo.FileName = Path.Combine(toCopy, "Utils", "rcedit.exe");
                process.StartInfo.Arguments = "\"" + filename + "\" --set-icon \"" + pathToIcon + "\"";

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                // Without this, Exited would never fire and the returned task would never
                // complete.
                process.EnableRaisingEvents = true;
                Log.Debug("UpdateExeIcon StartInfo: {FileName} {Arguments}", process.StartInfo.FileName, process.StartInfo.Arguments);
                // The exit code is read before Dispose, since it cannot be read after the process
                // object is disposed.
                process.Exited += (sender, args) =>
                {
                    Log.Information("Finished updating the exe icon {PackagePath} with exit code {ExitCode}", packagePath, process.ExitCode);
                    tcs.SetResult(process.ExitCode == 0);
                    process.Dispose();
                };
                process.Start();
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while updating the exe icon {PackagePath}", packagePath);
                throw;
            }
        }

        /// <summary>
        /// Runs nuget pack with the package folder as base and output path; the task result is true
        /// only for exit code 0.
        /// </summary>
        private Task<bool> CreateNugetPackage(string toolsPathDir, string packagePath)
        {
            Log.Information("Creating nuget package using {ToolsPathDir} on {PackagePath}", toolsPathDir, packagePath);
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                string toCopy = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // The nuspec is kept as a .txt and copied to a real .nuspec name on each run,
                // overwriting the previous copy.
                string realNuspec = Path.Combine(toCopy, "Utils", "WebInstaller.nuspec");

                //Copy the nuspec file into an actual file
                File.Copy(Path.Combine(toCopy, "Utils", "WebInstaller.nuspec.txt"), realNuspec, true);

                var entryVersion = Assembly.GetEntryAssembly().GetName().Version;
                var configuration = "Release - ProductionMarket";

                Process process = new Process();

                process.StartInfo.FileName = Path.Combine(toolsPathDir, "nuget.exe");
                // BasePath makes the nuspec's file entries resolve against the package folder, so
                // its contents are the files gathered by the earlier steps.
                process.StartInfo.Arguments = $"pack \"{realNuspec}\" -Version {entryVersion} -Properties Configuration=\"{configuration}\" -OutputDirectory \"{packagePath}\" -BasePath \"{packagePath}\"";

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.EnableRaisingEvents = true;
                Log.Debug("CreateNugetPackage StartInfo: {FileName} {Arguments}", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Exited += (sender, args) =>
                {
                    Log.Information("Finished creating nuget package using {ToolsPathDir} on {PackagePath} with exit code {ExitCode}", toolsPathDir, packagePath, process.ExitCode);
                    tcs.SetResult(process.ExitCode == 0);
                    process.Dispose();
                };
                process.Start();
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while creating nuget package using {ToolsPathDir} on {PackagePath}", toolsPathDir, packagePath);
                throw;
            }
        }

        /// <summary>
        /// Useful for creating the installer file, the retryWithQuotes should rarely be done.
        /// On retry, the parameters are encased between quotes.
        /// 
        /// The setup and nupkg files are created in a temp folder on the system drive's root to increase
        /// the likelihood of having permissions to create the files.
        /// </summary>
        private Task<bool> CreateSetupFile(string toolsPathDir, string packagePath, bool retryWithQuotes = false)
        {
            Log.Information("Creating setup file using {ToolsPathDir} on {PackagePath}", toolsPathDir, packagePath);
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                string toCopy = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var entryVersion = Assembly.GetEntryAssembly().GetName().Version;
                // ToString(3) keeps major.minor.build, for example WebInstaller.1.2.3.nupkg, and
                // must match the file written by CreateNugetPackage.
                string nupkgPath = Path.Combine(packagePath, "WebInstaller." + entryVersion.ToString(3) + ".nupkg");
                string setupPath = Path.Combine(packagePath, "Releases");

                // These paths are relative and resolve against the working directory set below,
                // which is the running application's folder.
                string pathToIcon = Path.Combine("Images", "icon_package.ico");
                string pathToSplash = Path.Combine("Images", "splash.png");
                string pathToSplashRtl = Path.Combine("Images", "splashrtl.png");
                string squirrel = Path.Combine(toolsPathDir, "squirrel.exe");
                
                //Temporary output path for the setup and Nupkg files, as other apps in icon/eula/splash mailfunction and not having the 
                //permissions to create the setup in some directories, this will be our safe temporary storage for the packaging
                var tempSetupPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "temp", "Releases");
                // Both temp folders sit at the system drive root, for example C:\temp\Releases and
                // C:\temp\Nupkg. They are emptied on every call, including the retry, so each run
                // starts clean.
                var tempNupkgPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "temp", "Nupkg");
                // The old Releases folder is removed so the Setup.exe moved later by Package comes
                // from this run.
                if (Directory.Exists(setupPath))
                {
                    Directory.Delete(setupPath, true);
                }

                if (Directory.Exists(tempSetupPath))
                {
                    Directory.Delete(tempSetupPath, true);
                }

                if (Directory.Exists(tempNupkgPath))
                {
                    Directory.Delete(tempNupkgPath, true);
                }

                Directory.CreateDirectory(tempSetupPath);
                Directory.CreateDirectory(tempNupkgPath);

                var tempNupkgFile = Path.Combine(tempNupkgPath, "WebInstaller." + entryVersion.ToString(3) + ".nupkg");
                //Copy the .nupkg to our Nuget temp Path, so that the squirrel can use it for the local .nupkg later on
                File.Copy(nupkgPath, tempNupkgFile, true);

                Process process = new Process();

                // Squirrel is run through cmd /C; the quoted executable path guards against spaces
                // in the tool folder.
                process.StartInfo.FileName = "cmd";
                // Sets the folder against which the relative icon and splash paths above are
                // resolved.
                process.StartInfo.WorkingDirectory = toCopy;
                // The retry form quotes every path argument, so paths containing spaces reach the
                // tool as single arguments.
                if (retryWithQuotes)
                {
                    process.StartInfo.Arguments = $"/C \"{squirrel}\"" +
                        $" --releasify \"{tempNupkgFile}\"" +
                        $" --releaseDir \"{tempSetupPath}\"" +
                        $" --no-msi" +
                        $" --setupIcon \"{pathToIcon}\"" +
                        $" --loadingGif \"{pathToSplash}\"" +
                        $" --loadingGifRTL \"{pathToSplashRtl}\"";
                }
                else
                {
                    // The first attempt passes paths unquoted; a non-zero exit from it triggers
                    // the quoted retry in the Exited handler.
                    process.StartInfo.Arguments = $"/C \"{squirrel}\"" +
                        $" --releasify {tempNupkgFile}" +
                        $" --releaseDir {tempSetupPath}" +
                        $" --no-msi" +
                        $" --setupIcon {pathToIcon}" +
                        $" --loadingGif {pathToSplash}" +
                        $" --loadingGifRTL {pathToSplashRtl}";
                }
                

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.EnableRaisingEvents = true;
                Log.Debug("CreateSetupFile StartInfo: {FileName} {Arguments}", process.StartInfo.FileName, process.StartInfo.Arguments);
                // The handler runs when the tool exits. It either starts the quoted retry or
                // copies the output back, then completes the task in finally, so the caller is
                // always released.
                process.Exited += async (sender, args) =>
                {
                    // Only the first attempt retries, because the retry call passes true, which
                    // bounds the process to two runs at most.
                    if (process.ExitCode != 0 && !retryWithQuotes)
                    {
                        bool retrySucceeded = false;
                        try
                        {
                            // The retry is a full recursive call. It re-creates the temp folders,
                            // runs the tool again and copies its own output, and its result
                            // becomes this task's result.
                            retrySucceeded = await CreateSetupFile(toolsPathDir, packagePath, true);
                            if (process.ExitCode == 0)
                            {
                                DirectoryCopy(tempSetupPath, setupPath, true);
                                CleanTempFolder(tempNupkgPath);
                                CleanTempFolder(tempSetupPath);
                            }
                        }
                        catch (IOException e)
                        {
                            if (process.ExitCode == 0)
                            {
                                DirectoryCopy(tempSetupPath, setupPath, true);
                                CleanTempFolder(tempNupkgPath);
                                CleanTempFolder(tempSetupPath);
                            }
                        }
                        catch
                        {
                            Log.Warning("Unhandle exception while cleaning up temporary folder.");
                        }
                        finally
                        {
                            Log.Information("Finished creating setup file (with retry) using {ToolsPathDir} on {PackagePath} with exit code {ExitCode}", toolsPathDir, packagePath, process.ExitCode);
                            tcs.SetResult(retrySucceeded);
                        }
                    }
                    else
                    {
                        try
                        {
                            // On success the setup output is copied from the temp Releases folder
                            // into the package's Releases folder, and both temp folders are then
                            // removed.
                            if (process.ExitCode == 0)
                            {
                                DirectoryCopy(tempSetupPath, setupPath, true);
                                CleanTempFolder(tempNupkgPath);
                                CleanTempFolder(tempSetupPath);
                            }
                        }
                        catch (IOException e)
                        {
                            // An IOException during the copy leads to one more attempt.
                            // DirectoryCopy overwrites, so files copied before the error are
                            // simply written again.
                            if (process.ExitCode == 0)
                            {
                                DirectoryCopy(tempSetupPath, setupPath, true);
                                CleanTempFolder(tempNupkgPath);
                                CleanTempFolder(tempSetupPath);
                            }
                        }
                        catch
                        {
                            Log.Warning("Unhandle exception while cleaning up temporary folder.");
                        }
                        finally
                        {
                            Log.Information("Finished creating setup file using {ToolsPathDir} on {PackagePath} with exit code {ExitCode}", toolsPathDir, packagePath, process.ExitCode);
                            // The result follows the tool's exit code even if copying the output
                            // failed, in which case the Setup.exe move in Package is where the
                            // failure appears.
                            tcs.SetResult(process.ExitCode == 0);
                        }
                    }
                    // Disposed only after every use of ExitCode in the handler, including the log
                    // line in finally.
                    process.Dispose();
                };
                process.Start();
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while creating setup file using {ToolsPathDir} on {PackagePath}", toolsPathDir, packagePath);
                throw;
            }
        }

        /// <summary>
        /// Deletes a folder recursively and retries on any exception, waiting five seconds between
        /// attempts. Failures are only logged, never thrown.
        /// </summary>
        private async void CleanTempFolder(string path)
        {
            // Allows up to five attempts. Each failure waits and decrements the count, so after
            // the fifth failure the count reaches 0 and the loop ends with the folder still in
            // place.
            var cleaningRetries = 5;
            bool isCleaned = false;
            do
            {
                try
                {
                    Directory.Delete(path, true);
                    isCleaned = true;
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Failed to clean the folder");
                    if(cleaningRetries > 0)
                    {
                        Log.Information($"Retrying to clean in 5 seconds, {cleaningRetries} retries left");
                        await Task.Delay(5000);
                        cleaningRetries--;
                    }
                }
            } while (cleaningRetries > 0 && !isCleaned);
        }

        /// <summary>
        /// Sets the same status on every item; PackagingItem objects are shared with the caller, so
        /// the change is visible there.
        /// </summary>
        private void SetStatus(IEnumerable<PackagingItem> items, PackagingStatus status)
        {
            foreach (var item in items)
            {
                item.Status = status;
            }
        }

        /// <summary>
        /// Downloads one component zip into
        /// %TEMP%\&lt;manufacturer&gt;\InstallerPackages\&lt;series&gt; and returns the local file
        /// path.
        /// </summary>
        private async Task<string> DownloadPackage(PackagingItem item)
        {
            Log.Information("Starting download of component {Component}", item.Component.Name);
            try
            {
                string filename = Path.GetFileNameWithoutExtension(item.Component.PackageUrl).Replace("download?name=", "");
                // The series clean name is URL-unescaped before it is used as a folder name, so
                // %20 in it becomes a space.
                string temppath = Path.Combine(Path.GetTempPath(), MANUFACTURERVALUE_IDENTIFIER, "InstallerPackages", Uri.UnescapeDataString(item.Component.DeviceModel.Series.CleanName));
                Directory.CreateDirectory(temppath);
                // The .zip extension is always added, because the extension was stripped from the
                // name above.
                string fullPath = Path.Combine(temppath, filename + ".zip");

                var downloader = new DownloadService(Globals.DownloadConfiguration);
                // Progress events also reset the status to DOWNLOADING and store the rounded
                // percentage, for example 42.6 becomes 43. Math.Round's default midpoint rounding
                // turns 42.5 into 42.
                downloader.DownloadProgressChanged += (sender, e) =>
                {
                    item.Status = PackagingStatus.DOWNLOADING;
                    item.DownloadPercentage = (float)Math.Round(e.ProgressPercentage);
                };

                Stopwatch stopWatch = new Stopwatch();

                stopWatch.Start();
                // An existing file at fullPath is handed to the downloader as the target; the
                // result is the same path whatever happens to the file name on the server.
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

        #endregion
    }

    /// <summary>
    /// Plain settable data holder; it has no behaviour of its own.
    /// </summary>
    public class DownloadLocation
    {
        public string ComponentName { get; set; }
        public string Series { get; set; }
        public bool IsJapanese { get; set; }
        public string PackageLocation { get; set; }
        public string ExtractedPackage { get; set; }
    }
}
