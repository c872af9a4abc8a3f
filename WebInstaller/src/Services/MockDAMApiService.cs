/*
 * Answers the same IApiService calls from sample JSON files under Resources/DAMSamples, read
 * through WebClient using file paths. Each listing method waits one second, reads the listing and
 * parses it directly. There is no comment stripping, no UTF-8 re-decoding and no proxy handling.
 * Devices come from a flat listing whose entries name their series in metadata, and components and
 * utilities come from the seriesName folder only. Device images are cached in a temp folder, and
 * the package and PNF downloads use the same temp layout as DAMApiService.
 */
using GalaSoft.MvvmLight.Ioc;
using LocalizationResources;
using Meziantou.Framework.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
	public class MockDAMApiService : IApiService
	{
		private readonly IMessagingService _messagingService;

		public MockDAMApiService(IMessagingService messagingService)
		{
			_messagingService = messagingService;
		}

		public string BaseUrl
		{
			get
			{
				// GetFullPath resolves against the current working directory, so the samples are
				// found only when the process runs from the folder that holds Resources.
				return Path.GetFullPath("Resources/DAMSamples");
			}
		}

		public string BaseImageUrl
		{
			get
			{
				return BaseUrl + "/images";
			}
		}

		public string BasePackageUrl
		{
			get
			{
				return BaseUrl + "/components";
			}
		}

		public string BasePNFUrl
		{
			get
			{
				return BaseUrl + "/pnfs";
			}
		}

		public string BaseUtilityUrl
		{
			get
			{
				return BaseUrl + "/utilities";
			}
		}

		/// <summary>
		/// No credential lookup and no change to the connection limit.
		/// </summary>
		public WebClient GetClient()
		{
			return new WebClient();
		}

		public async Task<IEnumerable<DeviceModel>> GetSupportedDevices()
		{
			await Task.Delay(1000);
			List<DeviceModel> supportedDevices = new List<DeviceModel>();

			WebClient webClient = GetClient();
			Uri modelsUri = new Uri(this.BaseImageUrl + ".infinity.json");
			string result = string.Empty;
			try
			{
				result = await webClient.DownloadStringTaskAsync(modelsUri);
			}
			catch (WebException ex)
			{
				_messagingService.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
				Log.Error(ex, "Cannot connect to the internet");
				return supportedDevices;
			}

			JObject parsed = JObject.Parse(result);

			// Unlike the live listing, devices are top-level keys here rather than being grouped
			// in series folders.
			foreach (var device in parsed)
			{
				string deviceImageName = device.Key;
				if (deviceImageName.EndsWith(".png", StringComparison.CurrentCultureIgnoreCase))
				{

					try
					{
						JToken metadata = device.Value.SelectToken("jcr:content").SelectToken("metadata");
						string deviceName = deviceImageName.Replace(".png", "").Replace(".PNG", "");

						bool isWebby = metadata.Value<bool>("webby");
						// The metadata's seriesName is used only to call GetDeviceImage, and the
						// model's Series property is never set.
						string seriesName = metadata.Value<string>("seriesName");
						string deviceId = metadata.Value<string>("deviceId");
						string hardwareId = metadata.Value<string>("hardwareId");
						DeviceType type = DeviceType.UNKNOWN;
						Enum.TryParse(metadata.Value<string>("type"), out type);
						bool isWifiAutoSetupCapable = metadata.Value<bool>("isWifiAutoSetupCapable");

						if (!isWebby)
							continue;

						// May wait for a file transfer, because GetDeviceImage downloads the image
						// when no cached copy exists.
						string imageUrl = await GetDeviceImage(seriesName, deviceImageName);
						supportedDevices.Add(new DeviceModel()
						{
							DeviceId = deviceId,
							Address = "",
							Name = deviceName,
							HardwareId = hardwareId,
							Image = imageUrl,
							Type = type,
							IsWifiAutoSetupCapable = isWifiAutoSetupCapable
						});
					}
					catch (Exception ex)
					{
						Log.Warning(ex, "Model " + device.Key + " is skipped due to some error");
						continue;
					}
				}
			}
			return supportedDevices;
		}

		/// <summary>
		/// Ignores series. Returns the path of a non-empty cached copy in the temp Models folder,
		/// named by the escaped model name. Otherwise it starts a download and completes the task
		/// when that finishes. An IOException while preparing gives an empty string.
		/// </summary>
		public Task<string> GetDeviceImage(string series, string modelName)
		{
			TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
			string url = BaseImageUrl + "/" + Uri.EscapeDataString(modelName);

			try
			{
				string directory = Path.Combine(Path.GetTempPath(), "Jalrovik", "Models");
				Directory.CreateDirectory(directory);

				string imagePath = Path.Combine(directory, Uri.EscapeDataString(modelName));

				// Zero-length files count as missing, so an empty file left behind is downloaded
				// again.
				if (File.Exists(imagePath) && new FileInfo(imagePath).Length > 0)
				{
					tcs.SetResult(imagePath);
				}
				else
				{
					using (WebClient client = this.GetClient())
					{
						// Completes with the path whenever the completed event fires; args is not
						// checked, so a failed download yields the same result.
						client.DownloadFileCompleted += (sender, args) => { tcs.SetResult(imagePath); };
						client.DownloadFileAsync(new Uri(url), imagePath);
					}
				}
			}
			catch (IOException)
			{
				tcs.SetResult("");
			}

			return tcs.Task;
		}

		public async Task<string> GetSeries(string modelName)
		{
			// Same lookup as DAMApiService.GetSeries, run over the sample device list.
			var device = (await GetSupportedDevices()).FirstOrDefault(d => d.Name.Equals(Path.GetFileNameWithoutExtension(modelName)));

			if (device == null)
			{
				return null;
			}
			return device.Series.Name;
		}

		/// <summary>
		/// Reads only the seriesName folder, with no Common folder, and only .exe entries; the
		/// result is not sorted. If the series folder is missing, the exception from
		/// SelectToken(...).ToString() is not caught here.
		/// </summary>
		public async Task<IEnumerable<Component>> GetDeviceComponents(string seriesName, string modelName)
		{
			await Task.Delay(1000);
			List<Component> supportedComponents = new List<Component>();

			WebClient webClient = this.GetClient();
			Uri componentsUri = new Uri(this.BasePackageUrl + ".infinity.json");
			string result = string.Empty;
			try
			{
				result = await webClient.DownloadStringTaskAsync(componentsUri);
			}
			catch (WebException ex)
			{
				_messagingService.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
				Log.Error(ex, "Cannot connect to the internet");
				return supportedComponents;
			}

			JObject parsed = JObject.Parse(result);
			JObject series = JObject.Parse(parsed.SelectToken(seriesName).ToString());

			foreach (var component in series)
			{
				string componentName = component.Key;

				if (componentName.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase))
				{
					try
					{
						JToken metadata = component.Value.SelectToken("jcr:content").SelectToken("metadata");
						string name = metadata.Value<string>("name");
						string version = metadata.Value<string>("version");
						ComponentType type = (ComponentType)Enum.Parse(typeof(ComponentType), metadata.Value<string>("type"));
						// Fills IsSelected from isSelected, while DAMApiService fills
						// IsRecommended. Connection fields, ARM support and the Japanese flag are
						// not read.
						bool isSelected = metadata.Value<bool>("isSelected");
						string excludedModels = metadata.Value<string>("excludedModels");
						string entryPoint = metadata.Value<string>("entryPoint");
						bool hasDataCollection = metadata.Value<bool>("hasDataCollection");

						// As in DAMApiService, an entry excludes every series whose name starts with it.
						if (!string.IsNullOrEmpty(excludedModels) && excludedModels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(seriesName.StartsWith))
						{
							continue;
						}

						string packageUrl = GetPackageUrl(seriesName, componentName);
						// "Tool.exe" becomes pnfs/<seriesName>/Tool.zip under the samples root.
						string pnfUrl = GetPNFUrl(seriesName, componentName.Replace(".exe", ".zip"));
						supportedComponents.Add(new Component()
						{
							Name = name,
							Version = version,
							Type = type,
							PackageUrl = packageUrl,
							PnfUrl = pnfUrl,
							EntryPoint = entryPoint,
							IsSelected = isSelected,
							HasDataCollection = hasDataCollection,
							Series = new DeviceSeries()
							{
								Name = seriesName
							},
						});
					}
					catch (Exception ex)
					{
						Log.Warning(ex, "Component " + componentName + " is skipped due to some error");
						continue;
					}
				}
			}
			return supportedComponents;
		}

		public string GetPackageUrl(string seriesName, string modelName)
		{
			return this.BasePackageUrl + "/" + Uri.EscapeDataString(seriesName) + "/" + modelName;
		}

		public string GetPNFUrl(string seriesName, string modelName)
		{
			return this.BasePNFUrl + "/" + Uri.EscapeDataString(seriesName) + "/" + modelName;
		}

		public string GetUtilityUrl(string seriesName, string modelName) {
			return this.BaseUtilityUrl + "/" + Uri.EscapeDataString(seriesName) + "/" + modelName;
		}

		/// <summary>
		/// Reads utilities.infinity.json from the samples root, the same path BaseUtilityUrl +
		/// ".infinity.json" would give. Only the seriesName folder is used, and IsArmSupported is
		/// left unset.
		/// </summary>
		public async Task<IEnumerable<Utility>> GetDeviceUtilities(string seriesName, string modelName)
		{
			await Task.Delay(1000);
			List<Utility> supportedUtilities = new List<Utility>();

			WebClient webClient = this.GetClient();
			Uri componentsUri = new Uri(this.BaseUrl + "/utilities.infinity.json");
			string result = string.Empty;
			try
			{
				result = await webClient.DownloadStringTaskAsync(componentsUri);
			}
			catch (WebException ex)
			{
				_messagingService.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
				Log.Error(ex, "Cannot connect to the internet");
				return supportedUtilities;
			}

			JObject parsed = JObject.Parse(result);
			JObject series = JObject.Parse(parsed.SelectToken(seriesName).ToString());

			foreach (var utility in series)
			{
				string utilityName = utility.Key;

				if (utilityName.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase))
				{
					try
					{
						JToken metadata = utility.Value.SelectToken("jcr:content").SelectToken("metadata");
						string name = metadata.Value<string>("name");
						string version = metadata.Value<string>("version");
						string excludedModels = metadata.Value<string>("excludedModels");
						string executablePath = metadata.Value<string>("executablePath");

						if (!string.IsNullOrEmpty(excludedModels) && excludedModels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(seriesName.StartsWith))
						{
							continue;
						}

						string packageUrl = GetUtilityUrl(seriesName, utilityName);

						supportedUtilities.Add(new Utility()
						{
							Name = name,
							Version = version,
							PackageUrl = packageUrl,
							ExecutablePath = executablePath,
							Series = new DeviceSeries()
							{
								Name = seriesName
							}
						});
					}
					catch (Exception ex)
					{
						Log.Warning(ex, "Utility " + utilityName + " is skipped due to some error");
						continue;
					}
				}
			}
			return supportedUtilities;
		}

		// saves package to local temp folder and returns the saved location
		public async Task<string> SaveComponentPNF(string url)
		{
			// Same GUID-named temp layout as DAMApiService. It works with the sample file URLs as
			// well as http URLs.
			var client = GetClient();
			string location = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", $"{Guid.NewGuid()}.zip");
			Directory.CreateDirectory(Path.GetDirectoryName(location));
			await client.DownloadFileTaskAsync(new Uri(url), location);
			return location;
		}

		// saves package to local temp folder and returns the saved location
		public async Task<string> SaveDeviceImage(string url)
		{
			// No 407 handling: any download error reaches the caller.
			var client = GetClient();
			string location = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", $"{Guid.NewGuid()}.png");
			Directory.CreateDirectory(Path.GetDirectoryName(location));
			await client.DownloadFileTaskAsync(new Uri(url), location);
			return location;
		}

		public async Task<string> GetComponentPNF(string pnfUrl, string modelName)
		{
			WebClient webClient = GetClient();
			// Same name rule as DAMApiService.GetComponentPNF: the text after the last "=",
			// reduced to its final path segment.
			string pnfFileName = Path.GetFileName(pnfUrl.Split('=').LastOrDefault());
			string directory = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", Uri.UnescapeDataString(modelName));
			Directory.CreateDirectory(directory);
			Uri pnfUri = new Uri(pnfUrl);
			string pnfLocation = Path.Combine(directory, pnfFileName);
			await webClient.DownloadFileTaskAsync(pnfUri, pnfLocation);
			return pnfLocation;
		}
	}
}
