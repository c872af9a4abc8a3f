/*
 * Fetches device models, components and utilities as JSON from the HTTP API whose base URL is the
 * application-scoped ApiUrl setting, and downloads package and image files into a shared folder
 * under the user's temp directory. Every request goes through GetClient, which creates a fresh
 * WebClient with JSON headers, so no client state is carried between calls. Only
 * GetSupportedDevices handles connection failures: it shows a message through the injected
 * messaging service and returns an empty list. Every other method lets WebException and
 * deserialization errors reach its caller.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WebInstaller.Model;
using WebInstaller.Properties;

namespace WebInstaller.Services
{
    public class ApiService : IApiService
    {
        #region Data members

        /// <summary>
        /// Used only by GetSupportedDevices, to tell the user that the API cannot be reached.
        /// </summary>
        private readonly IMessagingService _messagingService;

        #endregion

        #region Constructor

        public ApiService(IMessagingService messagingService)
        {
            _messagingService = messagingService;
        }

        #endregion

        #region IApiService implementation

        public string BaseUrl
        {
            get { return Settings.Default.ApiUrl; }
        }

        public WebClient GetClient()
        {
            var client = new WebClient();
            client.Headers.Add("Content-Type:application/json");
            client.Headers.Add("Accept:application/json");
            // This sets the process-wide ServicePointManager limit on every call, so it also
            // applies to other WebClient and HttpWebRequest connections opened later in the
            // process.
            System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
            return client;
        }

        public async Task<IEnumerable<DeviceModel>> GetSupportedDevices()
        {
            var supportedDevices = new List<DeviceModel>();
            var uri = new Uri(BaseUrl + "/api/models");
            var response = "";
            try
            {
                response = await GetClient().DownloadStringTaskAsync(uri);
            }
            catch(WebException e)
            {
                _messagingService.ShowMessage(LocalizationResources.Resource.CANNOT_CONNECT_INTERNET);
                Log.Error(e, "Cannot connect to the internet");
                // Returning the empty list instead of rethrowing means an unreachable API reaches
                // the caller as a device list with no entries.
                return supportedDevices;
            }
            var apiDevices = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ApiModelDevice>>(response);
            foreach(var apiDevice in apiDevices)
            {   
                // Names are percent-encoded here, so "A B" becomes "A%20B". GetComponentPNF
                // applies UnescapeDataString to the model name it receives before using it as a
                // folder name.
                supportedDevices.Add(new DeviceModel
                {
                    DeviceId = apiDevice.DeviceId,
                    Name = Uri.EscapeDataString(apiDevice.Name),
                    HardwareId = apiDevice.HardwareId,
                    Image = apiDevice.ImageUrl,
                    IsWifiAutoSetupCapable = apiDevice.IsWifiAutoSetupCapable
                });
            }
            return supportedDevices;
        }

        public Task<string> GetDeviceImage(string series, string modelName)
        {
            // This only builds the image URL from its parts. No request is sent, and Task.Run just
            // wraps the string in a task.
            return Task.Run(() => BaseUrl + "/api/models/" + series + "/" + modelName + "/image");  
        }

        public Task<string> GetSeries(string modelName)
        {
            return Task.Run(() => BaseUrl + "/api/models/" + modelName + "/image");
        }

        public async Task<IEnumerable<Component>> GetDeviceComponents()
        {
            var uri = new Uri(BaseUrl + "/api/components");
            var response = await GetClient().DownloadStringTaskAsync(uri);
            return JsonConvert.DeserializeObject<List<Component>>(response);
        }

        public async Task<IEnumerable<Component>> GetDeviceComponents(string seriesName, string modelName)
        {
            var uri = new Uri(BaseUrl + "/api/models/name/" + modelName);
            var response = await GetClient().DownloadStringTaskAsync(uri);
            var device = JsonConvert.DeserializeObject<ApiModelDevice>(response);
            // Each component gets a back-reference to the series object from the same response, so
            // code holding a component can reach its series without another request.
            foreach (var component in device.Series.Components)
            {
                component.Series = device.Series;
            }
            return device.Series.Components;
        }

        public async Task<IEnumerable<Utility>> GetDeviceUtilities()
        {
            var uri = new Uri(BaseUrl + "/api/utilities");
            var response = await GetClient().DownloadStringTaskAsync(uri);
            return JsonConvert.DeserializeObject<List<Utility>>(response);
        }

        public async Task<IEnumerable<Utility>> GetDeviceUtilities(string seriesName, string modelName)
        {
            var uri = new Uri(BaseUrl + "/api/models/name/" + modelName);
            var response = await GetClient().DownloadStringTaskAsync(uri);
            var device = JsonConvert.DeserializeObject<ApiModelDevice>(response);
            foreach (var utility in device.Series.Utilities)
            {
                utility.Series = device.Series;
            }
            return device.Series.Utilities;
        }

        public async Task<string> GetComponentPNF(string pnfUrl, string modelName)
        {
            // The file name is the text after the last '=', cut down to its final path segment.
            // For a URL ending in ?file=pkgs/drv.zip, Split gives "pkgs/drv.zip" and GetFileName
            // gives "drv.zip". If the URL has no '=', the whole URL is used and its last path
            // segment becomes the name.
            var pnf = Path.GetFileName(pnfUrl.Split('=').LastOrDefault());
            // Create directory to save the file
            var folderPath = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", Uri.UnescapeDataString(modelName));
            // CreateDirectory does nothing when the folder already exists, so repeated downloads
            // for the same model reuse one folder.
            Directory.CreateDirectory(folderPath);
            var uri = new Uri(pnfUrl);
            var pnfLocation = Path.Combine(folderPath, pnf);
            await GetClient().DownloadFileTaskAsync(uri, pnfLocation);

            return pnfLocation;
        }

        public async Task<string> SaveDeviceImage(string url)
        {
            // A new GUID name on each call keeps repeated downloads from colliding. The file is
            // named .png whatever content the server returns.
            var location = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", string.Format("{0}.png", Guid.NewGuid()));
            Directory.CreateDirectory(Path.GetDirectoryName(location));
            await GetClient().DownloadFileTaskAsync(new Uri(url), location);
            return location;
        }

        public async Task<string> SaveComponentPNF(string url)
        {
            var location = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", string.Format("{0}.zip", Guid.NewGuid()));
            Directory.CreateDirectory(Path.GetDirectoryName(location));
            await GetClient().DownloadFileTaskAsync(new Uri(url), location);
            return location;
        }
        #endregion
    }
}
