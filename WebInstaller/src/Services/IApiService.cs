/*
 * Declares the calls to the remote API: fetching a device image, a series name, a component PNF,
 * component and utility lists and the supported devices, and saving images and PNF files from a
 * URL. Every method except GetClient returns a task for callers to await.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IApiService
    {
        WebClient GetClient();
        Task<string> GetDeviceImage(string seriesName, string modelName);
        Task<string> GetSeries(string modelName);
        Task<string> GetComponentPNF(string pnfUrl, string modelName);
        Task<IEnumerable<Component>> GetDeviceComponents(string seriesName, string modelName);
        Task<IEnumerable<Utility>> GetDeviceUtilities(string seriesName, string modelName);
        Task<IEnumerable<DeviceModel>> GetSupportedDevices();
        Task<string> SaveDeviceImage(string url);
        Task<string> SaveComponentPNF(string url);
    }
}
