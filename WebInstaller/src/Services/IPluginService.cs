/*
 * Declares enabling a plugin for a named device from a location, returning a bool.
 */
namespace WebInstaller.Services
{
    public interface IPluginService
    {
        bool Enable(string deviceName, string pluginLocation);
    }
}
