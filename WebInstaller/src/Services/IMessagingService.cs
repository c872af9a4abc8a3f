/*
 * Declares one method that shows a message string.
 */
namespace WebInstaller.Services
{
    public interface IMessagingService
    {
        void ShowMessage(string message);
    }
}
