using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;

namespace WebInstaller.Utilities
{
    /// <summary>
    /// Messages sent from more than one place.
    /// </summary>
    public static class CommonMessages
    {
        /// <summary>
        /// Asks the device page to search for devices.
        /// </summary>
        public static void SendStartDiscoverDevicesMessage()
        {
            Messenger.Default.Send(GenericActionMessage.STARTDISCOVERDEVICES);
        }
    }
}
