/*
 * Finds the maintenance utilities for a device model and readies each one to launch by downloading
 * its archive, unpacking it with a bundled 7-Zip and resolving its executable path. GetUtilities
 * streams the list from the API. It drops utilities that don't run on an ARM64 host and swaps in
 * localized names and descriptions. Prepare moves one UtilityPreparationItem through DOWNLOADING,
 * EXTRACTING and then READY or FAILED, updating its status so observers can follow. A static
 * semaphore lets only one download and extraction run at a time across all instances.
 */
using Downloader;
using GalaSoft.MvvmLight.Messaging;
using LocalizationResources;
using Serilog;
using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebInstaller.Model;
using WebInstaller.Messages;

namespace WebInstaller.Services
{
    public class UtilityService : IUtilityService
    {

        protected readonly IApiService _apiService;

        protected readonly IInstallationService _installationService;

        protected readonly SystemUtility _systemUtility;

        private static SemaphoreSlim UtilityPreperationLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Static, so one download-and-extract pair runs at a time across all instances; Prepare
        /// holds it from the start of the download until extraction ends.
        /// </summary>
        private static SemaphoreSlim DownloadLock = new SemaphoreSlim(1, 1);

        public string ExtractorLocation { get; set; }

        public UtilityService(IApiService apiService, IInstallationService installationService, SystemUtility systemUtility)
        {
            _apiService = apiService;
            _installationService = installationService;
            _systemUtility = systemUtility;

            // The relative path selects the 7-Zip build that matches the bitness SystemUtility
            // reports.
            if (_systemUtility.Is64Bit)
            {
                ExtractorLocation = "Utils\\7z\\64bit\\7z.exe";
            }
            else
            {
                ExtractorLocation = "Utils\\7z\\32bit\\7z.exe";
            }
        }

        public IAsyncEnumerable<Model.Utility> GetUtilities(DeviceModel model, CancellationToken ct)
        {
            // Nothing runs until the sequence is enumerated: the API is called on the first pull,
            // then utilities are yielded one by one as they pass the ARM check.
            return new AsyncEnumerable<Model.Utility>(async y =>
            {
                try
                {
                    IEnumerable<Model.Utility> utilities = await _apiService.GetDeviceUtilities(model.Series.Name, model.Name);

                    foreach (Model.Utility utility in utilities)
                    {
                        // Cancellation is checked only between items; the exception is caught
                        // below, logged, and simply ends the sequence.
                        if (ct.IsCancellationRequested)
                        {
                            ct.ThrowIfCancellationRequested();
                        }


                        if (IsARMSupported(utility))
                        {
                           // The original name is kept because it keys both lookups; reading
                           // utility.Name after the next assignment would give the localized text.
                           string name = utility.Name;
                           utility.Name = GetName(name);
                           utility.Description = GetDescription(name);
                           utility.DeviceModel = model;
                           await y.ReturnAsync(utility).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Information("Cancelled utilities retrieval");
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occured while retrieving maintenance components");
                    // Any other failure, including from the API call, is logged and stops the
                    // sequence, so the consumer just receives fewer items.
                    y.Break();
                }
            });
        }

        /// <summary>
        /// Returns the final status instead of throwing, so every failure in download, extraction
        /// or path resolution shows up as FAILED on the item.
        /// </summary>
        public async Task<UtilityPreparationStatus> Prepare(UtilityPreparationItem item)
        {
            Log.Information("Preperating utility {Utility}", item.Utility.Name);

            try
            {
                string packageLocation = item.Utility.PackageUrl;
                string extractedPackage = "";

                // With UsePredefined set, nothing is downloaded or extracted and the executable
                // path is resolved against an empty folder.
                if (!Properties.Settings.Default.UsePredefined)
                {
                    // Extraction stays inside the lock, so two archives are never unpacked at
                    // once; the finally releases it even when a step throws.
                    await DownloadLock.WaitAsync();
                    try
                    {
                        item.Status = UtilityPreparationStatus.DOWNLOADING;

                        packageLocation = await DownloadPackage(item).ConfigureAwait(false);

                        item.Status = UtilityPreparationStatus.EXTRACTING;

                        extractedPackage = await ExtractPackage(packageLocation).ConfigureAwait(false);
                    }
                    finally
                    {
                        DownloadLock.Release();
                    }
                }

                if (!Properties.Settings.Default.UsePredefined)
                {
                    await DeletePackage(packageLocation).ConfigureAwait(false);
                }

                item.Status = UtilityPreparationStatus.READY;
                // Turns the relative executable path into an absolute local one inside the
                // extracted folder, e.g. ...\Tool plus bin\run.exe gives ...\Tool\bin\run.exe,
                // overwriting the value on the Utility itself.
                item.Utility.ExecutablePath = new Uri(Path.Combine(extractedPackage, item.Utility.ExecutablePath)).LocalPath;

                return item.Status;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when preparing utility {Utility}", item.Utility.Name);
                item.Status = UtilityPreparationStatus.FAILED;
                return item.Status;
            }
        }

        /// <summary>
        /// On an ARM64 machine, judged by the machine-level PROCESSOR_ARCHITECTURE variable, only
        /// utilities flagged as ARM-capable pass; on any other architecture every utility passes.
        /// </summary>
        private bool IsARMSupported(Utility utility)
        {
            if(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine).Equals("ARM64", StringComparison.InvariantCultureIgnoreCase))
            {
                return utility.IsArmSupported;
            }
            return true;
        }

        /// <summary>
        /// Uses a fixed culture so casing doesn't depend on the user's locale: "Disk Tool" becomes
        /// key "UTILITY_DISKTOOL_NAME". A missing resource falls back to the unchanged name.
        /// </summary>
        private string GetName(string name)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo("en-GB");  // "en-GB" is english
            string resourceKey = name.ToUpper(ci);
            resourceKey = resourceKey.Replace(" ", string.Empty);
            resourceKey = "UTILITY_" + resourceKey + "_NAME";
            return Resource.ResourceManager.GetString(resourceKey) ?? name;
        }

        /// <summary>
        /// Same key scheme with a _DESC suffix; without a matching resource the raw name becomes
        /// the description.
        /// </summary>
        private string GetDescription(string desc)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo("en-GB");  // "en-GB" is english
            string resourceKey = desc.ToUpper(ci);
            resourceKey = resourceKey.Replace(" ", string.Empty);
            resourceKey = "UTILITY_" + resourceKey + "_DESC";
            return Resource.ResourceManager.GetString(resourceKey) ?? desc;
        }

        private async Task<string> DownloadPackage(UtilityPreparationItem item)
        {
            Log.Information("Starting download of utility {Utility}", item.Utility.Name);

            try
            {

                // The file name comes from the text after the last '=', so a query value
                // dir/Tool.7z yields Tool.7z; with no '=' it is the URL's last path segment.
                string[] packages = item.Utility.PackageUrl.Split('=');
                string package = packages.LastOrDefault();
                string fileName = Path.GetFileName(package);

                // Archives are kept per device series in a fixed folder under the temp directory;
                // CreateDirectory does nothing if it already exists.
                string directoryPath = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", Uri.UnescapeDataString(item.Utility.DeviceModel.Series.CleanName));

                Directory.CreateDirectory(directoryPath);

                string fullPath = Path.Combine(directoryPath, fileName);

                DownloadService downloadService = new DownloadService(Globals.DownloadConfiguration);

                downloadService.DownloadProgressChanged += (sender, e) =>
                {

                    item.Status = UtilityPreparationStatus.DOWNLOADING;
                    // Progress is rounded to a whole percent, e.g. 42.6 becomes 43.
                    item.DownloadPercentage = (float)Math.Round(e.ProgressPercentage);
                };

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                await downloadService.DownloadFileTaskAsync(item.Utility.PackageUrl, fullPath).ConfigureAwait(false);

                stopWatch.Stop();
                Log.Information("Finished downloading utility {Utility} :::: Used time => {Time}", item.Utility.Name, stopWatch.Elapsed);

                return fullPath;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error downloading utility {Utility}", item.Utility.Name);
                throw e;
            }
        }
        /// <summary>
        /// The returned task completes only when the 7-Zip process exits: with the output folder on
        /// exit code 0, faulted otherwise. The catch sees only synchronous setup errors.
        /// </summary>
        private Task<string> ExtractPackage(string packageLocation)
        {
            Log.Information("Starting extraction of package {Package}", packageLocation);

            try
            {
                TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
                // The output folder is the archive path without its extension, e.g.
                // ...\Series\Tool.7z unpacks into ...\Series\Tool.
                string basePath = Path.Combine(Path.GetDirectoryName(packageLocation), Path.GetFileNameWithoutExtension(packageLocation));

                if (Directory.Exists(basePath))
                {
                    // Attributes are cleared first because a recursive delete fails on read-only
                    // entries; each extraction then starts in an empty folder.
                    SetAttributesNormal(basePath);
                    Directory.Delete(basePath, recursive: true);
                }

                Directory.CreateDirectory(basePath);

                Process extractionProcess = CreateProcess(ExtractorLocation);
                // x extracts while keeping the folder structure, -o names the output folder, and
                // -aoa overwrites existing files without prompting.
                extractionProcess.StartInfo.Arguments = $"x \"{packageLocation}\" -o\"{basePath}\" -aoa";

                Log.Debug("ExtractionProcess StartInfo: {FileName} {Arguments}", extractionProcess.StartInfo.FileName, extractionProcess.StartInfo.Arguments);

                // Exited fires only because CreateProcess sets EnableRaisingEvents; the handler
                // settles the task and then disposes the process.
                extractionProcess.Exited += (sender, args) =>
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

        private async Task DeletePackage(string packageLocation)
        {

            // Runs on the thread pool; a null path is skipped, and any error is logged and
            // swallowed, so cleanup never fails the preparation.
            await Task.Run(() =>
            {

                try
                {
                    if (packageLocation != null)
                    {
                        SetAttributesNormalFile(packageLocation);
                        File.Delete(packageLocation);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while deleting package {Package}}", packageLocation);
                }

            }).ConfigureAwait(false);

        }

        /// <summary>
        /// Redirects standard output and hides the window with no shell, so callers must drain the
        /// output; EnableRaisingEvents is what lets Exited fire.
        /// </summary>
        protected Process CreateProcess(string fileName = "", string arguments = "")
        {
            return new Process()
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
                EnableRaisingEvents = true
            };
        }

        /// <summary>
        /// Walks the tree breadth-first with a queue, resetting each directory and, in parallel,
        /// its files, so a later recursive delete isn't blocked by read-only or hidden entries.
        /// </summary>
        protected void SetAttributesNormal(string path)
        {
            Queue<DirectoryInfo> directoriesToClean = new Queue<DirectoryInfo>();
            directoriesToClean.Enqueue(new DirectoryInfo(path));

            while (directoriesToClean.Count > 0)
            {
                var currentDir = directoriesToClean.Dequeue();
                currentDir.Attributes = FileAttributes.Normal;
                Parallel.ForEach(currentDir.EnumerateFiles(), (f) => f.Attributes = FileAttributes.Normal);

                foreach (var childDir in currentDir.GetDirectories())
                {
                    directoriesToClean.Enqueue(childDir);
                }
            }
        }

        /// <summary>
        /// Clears the file's attributes so File.Delete also works on a read-only archive.
        /// </summary>
        protected void SetAttributesNormalFile(string path)
        {
            FileInfo file = new FileInfo(path);
            file.Attributes = FileAttributes.Normal;
        }
    }
}
