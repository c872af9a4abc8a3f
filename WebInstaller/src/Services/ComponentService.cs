/*
 * Builds the list of installable components for a chosen device model, yielding each one as soon
 * as it passes the support checks. GetComponents fetches the model's components from the API
 * service and filters them by device type, connection, Japanese or international variant, and
 * ARM64 support. It then fills in install status, description, prerequisites and default selection
 * before yielding each component. Install status is matched against _installedList, which
 * RefreshInstalledList fills from the installation service. That call has to finish before any
 * component other than FONTS reaches GetStatus; otherwise GetStatus fails, the failure is logged
 * and enumeration stops.
 */
using IniParser;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using Serilog;
using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public class ComponentService : IComponentService
    {
        #region Variables 
        protected readonly IApiService _apiService;
        protected readonly IInstallationService _installationService;
        #endregion

        #region Constants
        protected const string INFORMATION_IDENTIFIER = "Information";
        protected const string DESCRIPTION_IDENTIFIER = "Description";
        protected const string CONNECTION_IDENTIFIER = "Connection";
        protected FileIniDataParser Parser { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Snapshot of installed components read by GetStatus. It stays null until
        /// RefreshInstalledList completes, and each refresh replaces it wholesale.
        /// </summary>
        private IEnumerable<Component> _installedList;
        #endregion

        #region Constructor

        public ComponentService(IApiService apiService, IInstallationService installationService)
        {
            _apiService = apiService;
            _installationService = installationService;
            Parser = new FileIniDataParser(new IniDataParser(new IniParserConfiguration() { SkipInvalidLines = true, AllowDuplicateKeys = true, AllowDuplicateSections = true }));
        }

        #endregion

        #region Methods
        public virtual IAsyncEnumerable<Component> GetComponents(DeviceModel model, CancellationToken ct)
        {
            return new AsyncEnumerable<Component>(async yield =>
            {
                try
                {
                    // Get component list from the remote API
                    var components = await _apiService.GetDeviceComponents(model.Series.Name, model.Name);
                    // Iterate through the component list
                    foreach (var component in components)
                    {
                        // Cancellation is checked once per component, before its filters run; the
                        // API call above is not given the token. The OperationCanceledException
                        // thrown here ends enumeration through the catch below, which only writes
                        // an information log.
                        if(ct.IsCancellationRequested)
                        {
                            ct.ThrowIfCancellationRequested();
                        }
                        // All five checks must pass, and the && chain stops at the first failure,
                        // so later checks are skipped for a rejected component.
                        // IsLocationSupported receives the full unfiltered list because it looks
                        // for a Japanese component with the same name.
                        if (IsDeviceTypeSupported(model, component)
                                && IsConnectionSupported(model, component)
                                && IsLocationSupported(model, component, components)
                                && IsARMSupported(component) 
                                && IsARMUSBSupported(model, component))
                        {
                            var status = GetStatus(model, component);
                            // For printer and scanner drivers, only an UPGRADEABLE status is kept.
                            // INSTALLED and HIGHERVERSIONINSTALLED are reported as NOTINSTALLED,
                            // so these drivers are never shown as already installed.
                            if(component.Type == ComponentType.PRINTER || component.Type == ComponentType.SCANNER)
                            {
                                if (status != InstallationStatus.UPGRADEABLE)
                                {
                                    status = InstallationStatus.NOTINSTALLED;
                                }
                            }
                            // DeviceModel must be set before GetDescription runs, because the
                            // client tool entry there reads component.DeviceModel.IsNetwork.
                            component.DeviceModel = model;
                            var description = GetDescription(component);
                            var prerequisites = GetPrerequisiteComponents(component);
                            component.PrerequisiteComponents = prerequisites;
                            // Recommended components start out selected.
                            component.SetIsSelectedWithoutToggle(component.IsRecommended);
                            component.Status = status;
                            component.Description = description;
                            await yield.ReturnAsync(component).ConfigureAwait(false);
                        }
                    }
                    return;
                }
                catch(OperationCanceledException)
                {
                    Log.Information("Cancelled components retrieval");
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occured while retrieving components");
                    // Any other failure, including one from the API call or from GetStatus, is
                    // logged and ends the sequence without passing the exception to the consumer.
                    // Components already yielded remain delivered.
                    yield.Break();
                }
            });
        }

        public async Task RefreshInstalledList(CancellationToken ct)
        {
            _installedList = await _installationService.GetInstalledList(ct, false);
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Only printer and scanner components are filtered by connection. A per-model entry in
        /// ConnectionMap, keyed by the model's CleanName, overrides the component's default
        /// ConnectionType. An empty result accepts the component. Otherwise the text must contain
        /// "NET" for a network model or "USB" for a local one, so a value such as "USB NET" passes
        /// for both.
        /// </summary>
        bool IsConnectionSupported(DeviceModel model, Component component)
        {
            if (component.Type != ComponentType.PRINTER && component.Type != ComponentType.SCANNER)
            {
                return true;
            }

            var connectionType = component.ConnectionType;
            try
            {
                connectionType = component.ConnectionMap[model.CleanName];
            }
            catch (KeyNotFoundException)
            {
                connectionType = component.ConnectionType;
            }

            if (string.IsNullOrEmpty(connectionType))
            {
                return true;
            }

            if (model.IsNetwork)
            {
                return connectionType.Contains("NET");
            }
            else
            {
                return connectionType.Contains("USB");
            }
        }

        /// <summary>
        /// Unknown device types accept every component, and names containing "FAX" are kept only
        /// for FOURINONE models. Names that end in a TWAIN or WIA pattern, such as "TWAIN Driver GX
        /// (2)" or "WIA Driver (USB) #1", need a THREEINONE or FOURINONE model. Quick Scan is
        /// dropped for plain PRINTER models. Both patterns are anchored only at the end, so any
        /// text before "TWAIN Driver" or "WIA Driver" still matches.
        /// </summary>
        bool IsDeviceTypeSupported(DeviceModel model, Component component)
        {
            if (model.Type == DeviceType.UNKNOWN)
            {
                return true;
            }

            if (component.Name.Contains("FAX") && model.Type == DeviceType.FOURINONE)
            {
                return true;
            }
            else if (component.Name.Contains("FAX"))
            {
                return false;
            }

            var isWIA = Regex.IsMatch(component.Name, @"(WIA Driver|WIA Driver \(USB\)|WIA Driver \(Network\))(\s#\d+)?$");
            if ((Regex.IsMatch(component.Name, @"(TWAIN Driver( GX)?)(\s\(\d+\))?$") || isWIA)
                && (model.Type != DeviceType.THREEINONE && model.Type != DeviceType.FOURINONE))
            {
                return false;
            }
            else if (component.Name.Contains("Quick Scan") && model.Type == DeviceType.PRINTER)
            {
                return false;
            }

            return true;
        }

        bool IsLocationSupported(DeviceModel model, Component component, IEnumerable<Component> components)
        {
            // A model counts as Japanese when its CleanName ends with "(J)". Japanese components
            // are dropped for all other models. For a Japanese model, an international component
            // is dropped when the list also holds a Japanese component with the same name, so only
            // one variant remains.
            var isJapaneseModel = model.CleanName.EndsWith("(J)");

            if (!isJapaneseModel && component.IsJapanese)
            {
                return false;
            }
            else if (isJapaneseModel && component.IsJapanese)
            {
                return true;
            }

            // Prefer Japanese component over international
            if (isJapaneseModel && components.FirstOrDefault(c => c.Name.Equals(component.Name) && c.IsJapanese) != null)
            {
                return false;
            }

            return true;
        }

        bool IsARMSupported(Component component)
        {
            // Reads the machine-level PROCESSOR_ARCHITECTURE variable on each call. On ARM64 only
            // components flagged IsArmSupported pass; on any other architecture every component
            // passes.
            var isArm64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine)
                .Equals("ARM64", StringComparison.InvariantCultureIgnoreCase);
            return isArm64 ? component.IsArmSupported : true;
        }

        bool IsARMUSBSupported(DeviceModel model, Component component)
        {
            var isArm64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine)
                .Equals("ARM64", StringComparison.InvariantCultureIgnoreCase);
            if(!isArm64)
            {
                return true;
            }
            // The "arm64" entry shares ConnectionMap with the per-model entries that
            // IsConnectionSupported uses. Without that entry the component passes, and an empty
            // value falls back to IsArmSupported. Otherwise the value must contain "NET" or "USB"
            // to match the model's connection, and IsArmSupported must also hold.
            var connectionTypeMap = component.ConnectionMap;
            if (connectionTypeMap.Count <= 0)
            {
                return true;
            }
            if (!connectionTypeMap.ContainsKey("arm64"))
            {
                return true;
            }
            if (string.IsNullOrEmpty(connectionTypeMap["arm64"]))
            {
                return component.IsArmSupported;
            }
            var isArmUsbSupported = true;
            if(model.IsNetwork)
            {
                isArmUsbSupported = connectionTypeMap["arm64"].Contains("NET");
            }
            else
            {
                isArmUsbSupported = connectionTypeMap["arm64"].Contains("USB");
            }
            return isArmUsbSupported && component.IsArmSupported;
        }

        InstallationStatus GetStatus(DeviceModel model, Component componentToBeChecked)
        {
            // FONTS is judged by whether a font file exists, not by the installed list, so this
            // path does not need _installedList.
            if (componentToBeChecked.Name.Equals("FONTS"))
            {
                return GetFontsStatus();
            }

            // An installed entry matches when its name ends with the probable install name. For a
            // model whose CleanName is "M100", "KX DRIVER" becomes "M100 KX", which matches an
            // installed name such as "Printer M100 KX". The WIA driver also matches that name
            // followed by " (USB)". The first match wins.
            var probableInstallName = GetProbableInstallName(model, componentToBeChecked.Name);
            var installedComponent = _installedList.FirstOrDefault(i => !componentToBeChecked.Name.Equals("Jalrovik WIA Driver") ? i.Name.EndsWith(probableInstallName) : i.Name.EndsWith(probableInstallName) || i.Name.EndsWith(probableInstallName + " (USB)"));

            if (installedComponent == null)
            {
                return InstallationStatus.NOTINSTALLED;
            }
            // An installed entry without a version cannot be compared, so it is treated as
            // current.
            if (string.IsNullOrEmpty(installedComponent.Version))
            {
                return InstallationStatus.INSTALLED;
            }

            // The sign of CompareVersion, called on the installed entry with the available
            // component, picks the status: zero gives INSTALLED, positive gives UPGRADEABLE and
            // negative gives HIGHERVERSIONINSTALLED.
            var result = installedComponent.CompareVersion(componentToBeChecked);

            if (result == 0)
            {
                return InstallationStatus.INSTALLED;
            }
            else if (result > 0)
            {
                return InstallationStatus.UPGRADEABLE;
            }
            else if (result < 0)
            {
                return InstallationStatus.HIGHERVERSIONINSTALLED;
            }

            return InstallationStatus.INSTALLED;
        }

        InstallationStatus GetFontsStatus()
        {
            var fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "11547.TTF");
            if (!File.Exists(fontPath))
            {
                return InstallationStatus.NOTINSTALLED;
            }
            return InstallationStatus.INSTALLED;
        }

        /// <summary>
        /// Maps a package name to the name it is expected to be installed under, usually the
        /// model's CleanName plus a suffix. The WIA driver suffix depends on whether the model is
        /// networked, and unlisted packages keep their own name.
        /// </summary>
        string GetProbableInstallName(DeviceModel model, string packageName)
        {
            switch(packageName)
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
                    {
                        return model.CleanName + " WIA Driver (Network)";
                    }
                    else
                    {
                        return model.CleanName + " WIA Driver";
                    }
                default:
                    return packageName;
            }
        }

        string GetDescription(Component component)
        {
            switch (component.Name)
            {
                case "FAX Driver":
                    return LocalizationResources.Resource.COMPONENT_FAXDRIVER_DESC;
                case "KPDL mini-driver":
                    return LocalizationResources.Resource.COMPONENT_KPDLDRIVER_DESC;
                case "KX DRIVER":
                case "GX DRIVER":
                    return LocalizationResources.Resource.COMPONENT_KXDRIVER_DESC;
                case "PCL mini-driver":
                    return LocalizationResources.Resource.COMPONENT_PCLDRIVER_DESC;
                case "Jalrovik WIA Driver":
                    return LocalizationResources.Resource.COMPONENT_WIADRIVER_DESC;
                case "Jalrovik TWAIN Driver":
                case "Jalrovik TWAIN Driver GX":
                    return LocalizationResources.Resource.COMPONENT_TWAINDRIVER_DESC;
                case "File Management Utility":
                    return LocalizationResources.Resource.COMPONENT_FILEMANAGEMENTUTILITY_DESC;
                case "JALROVIK Net Direct Print":
                    return LocalizationResources.Resource.COMPONENT_NETDIRECTPRINT_DESC;
                case "JALROVIK Net Viewer":
                    return LocalizationResources.Resource.COMPONENT_NETVIEWER_DESC;
                case "Remote Work Assistant":
                    return LocalizationResources.Resource.COMPONENT_REMOTEWORKASSISTANT_DESC;
                case "JALROVIK Quick Scan":
                    return LocalizationResources.Resource.COMPONENT_QUICKSCAN_DESC;
                case "JALROVIK Client Tool":
                    if (component.DeviceModel.IsNetwork)
                    {
                        return LocalizationResources.Resource.UTILITY_JALROVIKCLIENTTOOL_NOWIRELESS_DESC;
                    }
                    else
                    {
                        return LocalizationResources.Resource.UTILITY_JALROVIKCLIENTTOOL_DESC;
                    }
                case "Status Monitor 5":
                    return LocalizationResources.Resource.COMPONENT_STATUSMONITOR5_DESC;
                case "FONTS":
                    return LocalizationResources.Resource.COMPONENT_FONTS_DESC;
                case "Wi-Fi Setup Tool":
                    return LocalizationResources.Resource.UTILITY_WIFISETUPTOOL_DESC;
                // Unlisted names use the component name itself as the description.
                default:
                    return component.Name;
            }
        }

        /// <summary>
        /// The dictionary is rebuilt on each call, so each component gets its own list and changing
        /// one component's prerequisites does not affect another's. Names without an entry get a
        /// new empty list, never null.
        /// </summary>
        IList<string> GetPrerequisiteComponents(Component component)
        {
            var mapping = new Dictionary<string, List<string>>();
            mapping.Add("JALROVIK Quick Scan", new List<string>
            {
                "Jalrovik TWAIN Driver"
            });
            mapping.Add("KX DRIVER", new List<string>
            {
                "Wi-Fi Setup Tool"
            });
            mapping.Add("GX DRIVER", new List<string>
            {
                "Wi-Fi Setup Tool"
            });
            if (mapping.TryGetValue(component.Name, out List<string> prerequisites))
            {
                return prerequisites;
            }
            else
            {
                return new List<string>();
            }
        }
        #endregion
    }
}
