/*
 * Declares the component and device kinds and the status sets for installing, packaging,
 * uninstalling and preparing utilities. Status members carry LocalizedDescription attributes that
 * name a key in LocalizationResources.Resource, so each status can be shown as a translated label.
 */
namespace WebInstaller.Model
{
    /// <summary>
    /// UNKNOWN is the zero value, so an unset ComponentType reads as UNKNOWN.
    /// </summary>
    public enum ComponentType
    {
        UNKNOWN,
        PRINTER,
        SCANNER,
        APP,
        UTIL
    }

    public enum DeviceType
    {
        UNKNOWN,
        PRINTER,
        THREEINONE,
        FOURINONE
    }

    public enum InstallationStatus
    {
        [LocalizedDescription("NOT_INSTALLED", typeof(LocalizationResources.Resource))]
        NOTINSTALLED,
        [LocalizedDescription("INSTALLED", typeof(LocalizationResources.Resource))]
        INSTALLED,
        [LocalizedDescription("UPGRADEABLE", typeof(LocalizationResources.Resource))]
        UPGRADEABLE,
        [LocalizedDescription("HIGHER_VERSION_INSTALLED", typeof(LocalizationResources.Resource))]
        HIGHERVERSIONINSTALLED,
        [LocalizedDescription("PENDING", typeof(LocalizationResources.Resource))]
        PENDING,
        [LocalizedDescription("DOWNLOADING_PACKAGE", typeof(LocalizationResources.Resource))]
        DOWNLOADING,
        [LocalizedDescription("INSTALLING", typeof(LocalizationResources.Resource))]
        INSTALLING,
        /// <summary>
        /// FINISHED shares the INSTALLED key, so a completed install shows the same label as a
        /// component that was already installed.
        /// </summary>
        [LocalizedDescription("INSTALLED", typeof(LocalizationResources.Resource))]
        FINISHED,
        [LocalizedDescription("FAILED", typeof(LocalizationResources.Resource))]
        FAILED,
        /// <summary>
        /// NONE is the one InstallationStatus member without a description attribute.
        /// </summary>
        NONE
    };

    public enum PackagingStatus
    {
        /// <summary>
        /// UNKNOWN uses the PENDING key, so an unset packaging status displays as pending.
        /// </summary>
        [LocalizedDescription("PENDING", typeof(LocalizationResources.Resource))]
        UNKNOWN,
        [LocalizedDescription("PENDING", typeof(LocalizationResources.Resource))]
        PENDING,
        [LocalizedDescription("DOWNLOADING_PACKAGE", typeof(LocalizationResources.Resource))]
        DOWNLOADING,
        [LocalizedDescription("PACKAGING", typeof(LocalizationResources.Resource))]
        PACKAGING,
        [LocalizedDescription("PACKAGED", typeof(LocalizationResources.Resource))]
        PACKAGED,
        [LocalizedDescription("FAILED", typeof(LocalizationResources.Resource))]
        FAILED
    }

    public enum UninstallationStatus
    {
        /// <summary>
        /// UNINSTALLED is the zero value, so default(UninstallationStatus) reads as uninstalled
        /// before any work has run.
        /// </summary>
        [LocalizedDescription("UNINSTALLED", typeof(LocalizationResources.Resource))]
        UNINSTALLED,
        [LocalizedDescription("PENDING", typeof(LocalizationResources.Resource))]
        PENDING,
        [LocalizedDescription("UNINSTALLING", typeof(LocalizationResources.Resource))]
        UNINSTALLING,
        [LocalizedDescription("FAILED", typeof(LocalizationResources.Resource))]
        FAILED
    }

    public enum UtilityPreparationStatus
    {
        [LocalizedDescription("UNKNOWN", typeof(LocalizationResources.Resource))]
        UNKNOWN,
        [LocalizedDescription("PENDING", typeof(LocalizationResources.Resource))]
        PENDING,
        [LocalizedDescription("DOWNLOADING_PACKAGE", typeof(LocalizationResources.Resource))]
        DOWNLOADING,
        [LocalizedDescription("EXTRACTING_PACKAGE", typeof(LocalizationResources.Resource))]
        EXTRACTING,
        [LocalizedDescription("READY_TO_RUN", typeof(LocalizationResources.Resource))]
        READY,
        [LocalizedDescription("FAILED", typeof(LocalizationResources.Resource))]
        FAILED
    }
}
