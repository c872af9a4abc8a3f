/*
 * Serves device, component and utility catalogs from JSON files in a Predefined folder, resolved
 * against the current working directory and parsed anew on every call. The filtered overloads
 * first find the model through GetSupportedDevices. They then keep the catalog entries whose
 * series name matches that device's series. The client and download methods throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using WebInstaller.Model;
using WebInstaller.Properties;
using DeviceModel = WebInstaller.Model.DeviceModel;

namespace WebInstaller.Services
{
    public class LocalApiService : IApiService
    {
        public Task<IEnumerable<Model.Component>> GetDeviceComponents()
        {
            // A relative path, so the result depends on the working directory; a missing file
            // makes File.ReadAllText throw.
            string filePath = "Predefined\\" + "components.json";
            string jsonString = File.ReadAllText(filePath);
            // Windows line breaks are removed from the whole text before Json.NET parses it.
            jsonString = jsonString.Replace("\r\n", "");
            var components = JsonConvert.DeserializeObject<List<Component>>(jsonString);
            return Task.FromResult(components.AsEnumerable());
        }

        public async Task<IEnumerable<Model.Component>> GetDeviceComponents(string seriesName, string modelName)
        {
            var devices = await GetSupportedDevices();
            // GetSupportedDevices returns URI-escaped names, so modelName must be escaped too: a
            // stored "A B" matches only "A%20B", compared case-insensitively.
            var device = devices.FirstOrDefault(d => d.Name.Equals(modelName, StringComparison.CurrentCultureIgnoreCase));

            if (device == null)
            {
                // An unknown model yields null, not an empty sequence.
                return null;
            }

            var components = await GetDeviceComponents();
            // The Where is deferred, so the series comparison runs only when the caller
            // enumerates.
            var supportedComponents = components
                .Where(c => c.Series.Name.Equals(device.Series.Name, StringComparison.CurrentCultureIgnoreCase));

            return supportedComponents;
        }

        public Task<IEnumerable<Model.Utility>> GetDeviceUtilities()
        {
            string filePath = "Predefined\\" + "utilities.json";
            string jsonString = File.ReadAllText(filePath);
            jsonString = jsonString.Replace("\r\n", "");
            var utilities = JsonConvert.DeserializeObject<List<Utility>>(jsonString);
            return Task.FromResult(utilities.AsEnumerable());
        }

        public async Task<IEnumerable<Model.Utility>> GetDeviceUtilities(string seriesName, string modelName)
        {
            var devices = await GetSupportedDevices();
            // The lookup and the null result follow the component overload, including the
            // escaped-name rule.
            var device = devices.FirstOrDefault(d => d.Name.Equals(modelName, StringComparison.CurrentCultureIgnoreCase));

            if (device == null)
            {
                return null;
            }

            var utilities = await GetDeviceUtilities();
            var supportedUtilities = utilities
                .Where(c => c.Series.Name.Equals(device.Series.Name, StringComparison.CurrentCultureIgnoreCase));

            return supportedUtilities;
        }

        public Task<string> GetDeviceImage(string series, string modelName)
        {
            return Task.Run(() =>
            {
                // This compares against the raw, unescaped names in models.json, unlike
                // GetSupportedDevices.
                var model = JsonConvert.DeserializeObject<List<ApiModelDevice>>(File.ReadAllText("Predefined\\" + "models.json")).FirstOrDefault(m => m.Name.Equals(modelName, StringComparison.CurrentCultureIgnoreCase));
                if (model == null)
                {
                    // Both the fallback and a found model give a path under the current directory.
                    return Path.Combine(Directory.GetCurrentDirectory(), "Images\\printer.png");
                }
                // An absolute ImageUrl is returned unchanged by Path.Combine.
                return Path.Combine(Directory.GetCurrentDirectory(), model.ImageUrl);
            });
        }

        public Task<string> GetSeries(string modelName)
        {
            return Task.Run(() =>
            {
                var model = JsonConvert.DeserializeObject<List<ApiModelDevice>>(File.ReadAllText("Predefined\\"+ "models.json")).FirstOrDefault(m => m.Name.Equals(modelName, StringComparison.CurrentCultureIgnoreCase));
                if (model == null)
                {
                    // An unknown model gives an empty string rather than null.
                    return "";
                }

                return model.Series.Name;
            });
        }

        public Task<string> GetComponentPNF(string pnfUrl, string modelName)
        {
            // A relative pnfUrl is resolved under the current directory, and modelName plays no
            // part.
            return Task.FromResult(Path.Combine(Directory.GetCurrentDirectory(), pnfUrl));
        }

        public Task<IEnumerable<Model.DeviceModel>> GetSupportedDevices()
        {
            var result = new List<DeviceModel>();
            var models = JsonConvert.DeserializeObject<List<ApiModelDevice>>(File.ReadAllText("Predefined\\" + "models.json"));
            foreach (var device in models)
            {
                    // "A B" becomes "A%20B", and a relative image path such as "Images\\p.png"
                    // becomes absolute under the working directory.
                    result.Add(new DeviceModel
                    {
                        Name = Uri.EscapeDataString(device.Name),
                        DeviceId = device.DeviceId,
                        HardwareId = device.HardwareId,
                        IsWifiAutoSetupCapable = device.IsWifiAutoSetupCapable,
                        Image = Path.GetFullPath(device.ImageUrl),
                        Type = device.Type,
                        Series = device.Series
                    });
            }
            return Task.FromResult(result.AsEnumerable());
        }

        public WebClient GetClient()
        {
            // Callers of this method and of the two save methods get NotSupportedException.
            throw new NotSupportedException();
        }

        public Task<string> SaveDeviceImage(string url)
        {
            throw new NotSupportedException();
        }

        public Task<string> SaveComponentPNF(string url)
        {
            throw new NotSupportedException();
        }
    }
}
