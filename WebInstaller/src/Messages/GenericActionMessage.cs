/*
 * Two enums: GenericActionMessage names requests to start, toggle or retrieve parts of the
 * installer's work, and Page names its screens.
 */
namespace WebInstaller.Messages
{
    /// <summary>
    /// Values are implicit and count up from zero, so inserting or reordering members changes the
    /// numbers of every member after it.
    /// </summary>
    public enum GenericActionMessage
    {
        STARTDISCOVERDEVICES,
        STARTRETRIEVECOMPONENTS,
        STARTRETRIEVEUTILITIES,

        TOGGLEINSTALLATIONSTATUS,
        TOGGLEUNINSTALLATIONSTATUS,
        TOGGLEUTILITYPREPARATIONSTATUS,
        TOGGLEPACKAGINGSTATUS,
        TOGGLEDEVICESELECTION,
        TOGGLECOMPONENTSELECTION,
        TOGGLEUTILITYSELECTION,
        TOGGLECOMPONENTCHECKABLE,

        RETRIEVEUNINSTALLITEMS,
        RETRIEVEPORTS,
        RETRIEVECUSTOMDEVICES,
    }

    public enum Page
    {
        MENU,
        DEVICESELECTION,
        COMPONENTSELECTION,
        UTILITIESSELECTION,
        INSTALLATIONPROGRESS,
        DEVICECONFIGURATION,
        PACKAGINGPROGRESS,
        UTILITYPREPERATIONPROGRESS,
        COMPONENTUNINSTALLATION,
        UNINSTALLATIONPROGRESS,
        CONNECTDEVICE
    }
}
