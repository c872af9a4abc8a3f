/*
 * Shows a popup by sending a PopupMessage carrying the text through the default MvvmLight
 * messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;

namespace WebInstaller.Services
{
    public class MessagingService : IMessagingService
    {
        public void ShowMessage(string message)
        {
            Messenger.Default.Send(new PopupMessage(message));
        }
    }
}
