/*
 * Fetches the list of supported devices, installable components and utilities from a content
 * server as JSON, and downloads packages, PNF archives and images into the temp folder. Every
 * request gets its WebClient from GetClient, which applies stored or prompted proxy credentials
 * after a 407 proxy response has been seen. Each listing method downloads an ".infinity.json"
 * document, strips the dam:Comments entries and re-decodes the text as UTF-8 before parsing. On a
 * 407 it calls RetryForProxy and then calls itself again. The fields _askForProxy,
 * _isFirstAskingProxy and _isProxyPromptCancelled carry that proxy state from one request to the
 * next, and every caller of this instance shares them.
 */
using GalaSoft.MvvmLight.Ioc;
using LocalizationResources;
using Meziantou.Framework.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
	public class DAMApiService : IApiService
	{
		private readonly IMessagingService _messagingService;

		/// <summary>
		/// Set by RetryForProxy after a 407. The next GetClient call reads or prompts for
		/// credentials and then clears it, so credentials are looked up once per 407.
		/// </summary>
		private bool _askForProxy;

		/// <summary>
		/// Becomes false after the first RetryForProxy. From then on, each retry deletes the stored
		/// credential first, so a second 407 leads to a fresh prompt instead of reusing the same
		/// stored credential.
		/// </summary>
		private bool _isFirstAskingProxy = true;

		/// <summary>
		/// Set when the user cancels the proxy prompt, so the request that asked gives up on its
		/// 407 instead of asking again.
		/// </summary>
		private bool _isProxyPromptCancelled;
		/// <summary>
		/// Key under which proxy credentials are written to, read from and deleted from the Windows
		/// credential store.
		/// </summary>
		private readonly string _applicationName = "WebInstaller";

		public DAMApiService(IMessagingService messagingService)
		{
			_messagingService = messagingService;
		}

		/// <summary>
		/// The catalogue server, from the DAMUrl application setting.
		/// </summary>
		public string DAMUrl
		{
			get { return Properties.Settings.Default.DAMUrl; }
		}

		public string BaseUrl
		{
			get
			{
				// Every catalogue path hangs off this root. For example, the device listing is
				// BaseUrl + "/images" + ".infinity.json".
				return DAMUrl + "/content/dam/gdam_api/web_installer";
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
		/// Returns a new WebClient on each call. _isProxyPromptCancelled is reset here so each
		/// request may retry. It becomes true only when this call had to prompt and the user gave
		/// nothing back.
		/// </summary>
		public WebClient GetClient()
		{
			WebClient webClient = new WebClient();

			_isProxyPromptCancelled = false;
			if (_askForProxy)
			{
				// A stored credential is used first, and the dialog appears only when none is
				// saved.
				var credential = CredentialManager.ReadCredential(_applicationName);
				if (credential == null)
				{
					credential = AskForProxyCredentials();
					_isProxyPromptCancelled = credential == null;
				}
				if (credential != null)
				{
					webClient.Proxy.Credentials = new NetworkCredential(credential.UserName, credential.Password);
					// Also kept in Globals.GlobalProxy, so the authenticated proxy is reachable
					// beyond this WebClient.
					Globals.GlobalProxy = webClient.Proxy;
				}
				// Cleared whether or not credentials were obtained, so the dialog is not shown
				// again until another 407 sets the flag.
				_askForProxy = false;
			}

			// Bump concurrent connections from its default of 2!
			System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
			return webClient;
		}

		/// <summary>
		/// Shows the Windows credential dialog over the process's main window, with a localized
		/// message in Globals.OriginalUICulture. Returns null when the user supplies nothing or the
		/// dialog throws; the exception is only logged.
		/// </summary>
		Credential AskForProxyCredentials()
		{
			Log.Information("Asking for proxy credentials");
			try
			{
				ResourceManager rm = new ResourceManager("LocalizationResources.Resource", typeof(Resource).Assembly);
				var result = CredentialManager.PromptForCredentials(
					Process.GetCurrentProcess().MainWindowHandle,
					captionText: null,
					messageText: rm.GetString("ENTER_PROXY_CREDENTIALS", Globals.OriginalUICulture),
					userName: null,
					saveCredential: CredentialSaveOption.Selected);
				if (result == null)
				{
					Log.Information("Failed to set proxy credentials: no credentials supplied");
				}
				else
				{
					// The credential is saved for the machine only when the user ticked the save
					// option. Otherwise it serves this client alone, and the next 407 prompts
					// again.
					if (result.CredentialSaved == CredentialSaveOption.Selected)
					{
						CredentialManager.WriteCredential(
							applicationName: _applicationName,
							userName: result.UserName,
							password: result.Password,
							persistence: CredentialPersistence.LocalMachine);
					}

					Log.Information("Proxy credentials set successfully");
					// Credentials occur when the proxy returns 407-Proxy Authentication Required					
					return new Credential(CredentialType.Generic, _applicationName, result.UserName, result.Password, "");
				}
			}
			catch (Exception ex)
			{
				Log.Information(ex, "Failed to set proxy credentials");
			}
			return null;
		}

		/// <summary>
		/// Arms the next GetClient call to authenticate. On the first 407 any stored credential is
		/// kept and tried. On later ones it is deleted first, and a failed delete (nothing stored)
		/// is only logged at debug level. The one-second delay comes before the caller's recursive
		/// retry.
		/// </summary>
		private async Task RetryForProxy()
		{
			if (!_isFirstAskingProxy)
			{
				try
				{
					CredentialManager.DeleteCredential(_applicationName);
				}
				catch
				{
					Log.Debug("No saved credentials for " + _applicationName);
				}
			}
			_isFirstAskingProxy = false;
			_askForProxy = true;
			await Task.Delay(1000);
		}

		/// <summary>
		/// Builds the device list from the images listing. Top-level keys are series folders, and
		/// inside each folder the keys ending in .png are devices whose jcr:content/metadata holds
		/// their fields. Returns an empty list when offline, or after a connection failure that is
		/// not a retriable 407.
		/// </summary>
		public async Task<IEnumerable<DeviceModel>> GetSupportedDevices()
		{
			List<DeviceModel> supportedDevices = new List<DeviceModel>();

			Uri modelsUri = new Uri(this.BaseImageUrl + ".infinity.json");
			string result = string.Empty;

			// The check comes before any request, so offline mode makes no network call.
			if (!Globals.IsUsingInternet)
			{
				Log.Information("Stop retrieving devices");
				return supportedDevices;
			}

			try
			{
				result = await GetClient().DownloadStringTaskAsync(modelsUri);
				// The comment entries must be stripped before JObject.Parse below.
				result = CleanDAMResult(result);
				result = ConvertToUTF8(result);
			}
			catch (WebException ex)
			{
				// A 407 is detected from the message text; each retry recurses and prompts again
				// until the user cancels the prompt.
				if (ex.Message.Contains("(407)") && !_isProxyPromptCancelled)
				{
					await RetryForProxy();
					return await GetSupportedDevices();
				}
				_messagingService.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
				Log.Error(ex, "Cannot connect to the internet");
				return supportedDevices;
			}

			// A parse error here is not caught and reaches the caller.
			JObject parsed = JObject.Parse(result);

			foreach (var folder in parsed)
			{
				// Entries with no child tokens are skipped, and that includes scalar top-level
				// properties, since a JValue has no values.
				if (folder.Value.HasValues)
				{
					JObject devices = JObject.Parse(folder.Value.ToString());
					foreach (var device in devices)
					{
						string deviceImageName = device.Key;
						if (deviceImageName.EndsWith(".png", StringComparison.CurrentCultureIgnoreCase))
						{
							try
							{
								// If jcr:content or metadata is missing, the second SelectToken is
								// called on null and throws. The catch below turns that into a
								// skipped device with a warning.
								JToken metadata = device.Value.SelectToken("jcr:content").SelectToken("metadata");
								// Only ".png" and ".PNG" are removed. For example, "X.Png" passes
								// the case-insensitive EndsWith check but keeps its extension in
								// Name.
								string deviceName = deviceImageName.Replace(".png", "").Replace(".PNG", "");

								bool isWebby = metadata.Value<bool>("webby");
								string deviceId = metadata.Value<string>("deviceId");
								string hardwareId = metadata.Value<string>("hardwareId");
								DeviceType type = DeviceType.UNKNOWN;
								// On failure, TryParse sets type to default(DeviceType),
								// overwriting the value assigned just above.
								Enum.TryParse(metadata.Value<string>("type"), out type);
								bool isWifiAutoSetupCapable = metadata.Value<bool>("isWifiAutoSetupCapable");

								// Metadata is read before this check, so a malformed field logs a
								// warning even for a device that would be dropped anyway.
								if (!isWebby)
									continue;

								// Only builds a URL, with no download. For example, series "S" and
								// "A B.png" give BaseImageUrl + "/S/A%20B.png".
								string imageUrl = await GetDeviceImage(folder.Key, deviceImageName);

								var model = new DeviceModel()
								{
									DeviceId = deviceId,
									Address = "",
									Name = deviceName,
									HardwareId = hardwareId,
									Image = imageUrl,
									Type = type,
									IsWifiAutoSetupCapable = isWifiAutoSetupCapable
								};
								model.Series = new DeviceSeries()
								{
									Name = folder.Key
								};

								supportedDevices.Add(model);
							}
							catch (Exception ex)
							{
								Log.Warning(ex, "Model " + device.Key + " is skipped due to some error");
								continue;
							}
						}
					}
				}

			}
			// The final order comes from each model's CleanName, not from folder or listing order.
			return supportedDevices.OrderBy(k => k.CleanName).ToList();
		}

		/// <summary>
		/// Completes at once with the URL. Only the model name is escaped, and the series segment
		/// is inserted as given.
		/// </summary>
		public Task<string> GetDeviceImage(string series, string modelName)
		{
			TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
			string url = BaseImageUrl + "/" + series + "/" + Uri.EscapeDataString(modelName);
			tcs.SetResult(url);

			return tcs.Task;
		}

		/// <summary>
		/// Downloads the whole device list again on every call. It compares Name with the argument
		/// minus its extension, case-sensitively, and returns null when nothing matches.
		/// </summary>
		public async Task<string> GetSeries(string modelName)
		{
			var device = (await GetSupportedDevices()).FirstOrDefault(d => d.Name.Equals(Path.GetFileNameWithoutExtension(modelName)));

			if (device == null) {
				return null;
			}
			return device.Series.Name;
		}

		/// <summary>
		/// Downloads the components listing once and takes entries from both the seriesName folder
		/// and the Common folder. Every component gets Series set to seriesName, and modelName is
		/// not used. The result is ordered by Type, then Name.
		/// </summary>
		public async Task<IEnumerable<Component>> GetDeviceComponents(string seriesName, string modelName)
		{
			List<Component> supportedComponents = new List<Component>();

			WebClient webClient = this.GetClient();
			Uri componentsUri = new Uri(this.BasePackageUrl + ".infinity.json");
			string result = string.Empty;
			try
			{
				result = await webClient.DownloadStringTaskAsync(componentsUri);
				result = CleanDAMResult(result);
				result = ConvertToUTF8(result);
			}
			catch (WebException ex)
			{
				// Same 407 handling as GetSupportedDevices; the recursive call gets a new client
				// from GetClient.
				if (ex.Message.Contains("(407)") && !_isProxyPromptCancelled)
				{
					await RetryForProxy();
					return await GetDeviceComponents(seriesName, modelName);
				}
				_messagingService.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
				Log.Error(ex, "Cannot connect to the internet");
				return supportedComponents;
			}

			JObject parsed = JObject.Parse(result);
			// call with the per-device series name and with Common for the common package
			supportedComponents.AddRange(ParseComponents(parsed, seriesName, false));
			supportedComponents.AddRange(ParseComponents(parsed, seriesName, true));
			supportedComponents = supportedComponents.OrderBy(c => c.Type).ThenBy(c => c.Name).ToList();
			return supportedComponents;
		}

		/// <summary>
		/// Reads one folder of the listing: Common when isWebPackage is true, otherwise seriesName.
		/// Only .exe and .zip entries become components. A bad entry is skipped on its own. A
		/// missing folder or a folder-level failure returns whatever was collected so far, possibly
		/// nothing.
		/// </summary>
		private IEnumerable<Component> ParseComponents(JObject parsed, string seriesName, bool isWebPackage)
		{
			List<Component> components = new List<Component>();

			try
			{
				string seriesPath = isWebPackage ? "Common" : seriesName;
				JObject series = JObject.Parse(parsed.SelectToken(seriesPath).ToString());
				
				foreach (var component in series)
				{
					string componentName = component.Key;

					if (componentName.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase)
						|| componentName.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
					{
						try
						{
							JToken metadata = component.Value.SelectToken("jcr:content").SelectToken("metadata");
							string name = metadata.Value<string>("name");
							string version = metadata.Value<string>("version");
							// Enum.Parse throws on a missing or unknown type, and the catch then
							// skips this component.
							ComponentType type = (ComponentType)Enum.Parse(typeof(ComponentType), metadata.Value<string>("type"));
							bool isRecommended = metadata.Value<bool>("isSelected");
							bool isArmSupported = metadata.Value<bool>("isArmSupported");
							string excludedModels = metadata.Value<string>("excludedModels");
							string entryPoint = metadata.Value<string>("entryPoint");
							string connectionType = metadata.Value<string>("connectionType");
							string connectionJson = metadata.Value<string>("connectionMap");
							bool hasDataCollection = metadata.Value<bool>("hasDataCollection");

							// URLs use the folder actually read, so Common components point into
							// the Common path even though their Series is seriesName.
							string packageUrl = GetPackageUrl(seriesPath, componentName);
							// The PNF is the .zip of the same base name. For example, "Tool.exe"
							// maps to pnfs/<folder>/Tool.zip, while a .zip entry keeps its own
							// name.
							string pnfUrl = GetPNFUrl(seriesPath, componentName.Replace(".exe", ".zip"));

							// Decided by a case-sensitive match on the file name, not by metadata.
							bool isJapanese = componentName.Contains("_Japanese");
							// Exclusion is always tested against seriesName, also for Common
							// entries, so a shared component can be hidden for particular series.
							if (!string.IsNullOrEmpty(excludedModels))
							{
								string[] excludedSeries = excludedModels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
								bool excluded = false;
								foreach (string excludedEntry in excludedSeries)
								{
									// Prefix match, so an excluded entry "AB" also removes series
									// "ABC".
									if (seriesName.StartsWith(excludedEntry))
									{
										excluded = true;
									}
								}
								if (excluded)
								{
									continue;
								}
							}

							Dictionary<string, string> connectionMap = new Dictionary<string, string>();
							// Without a connectionMap value the component gets an empty map, not
							// null. Malformed JSON here throws and skips the component.
							if (connectionJson != null)
							{
								connectionMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(connectionJson);
							}

							components.Add(new Component()
							{
								Name = name,
								Version = version,
								Type = type,
								PackageUrl = packageUrl,
								PnfUrl = pnfUrl,
								EntryPoint = entryPoint,
								IsRecommended = isRecommended,
								IsArmSupported = isArmSupported,
								ConnectionType = connectionType,
								ConnectionMap = connectionMap,
								HasDataCollection = hasDataCollection,
								IsJapanese = isJapanese,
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
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Failed to retrieve components for series " + seriesName);
			}
			return components;
		}

		/// <summary>
		/// Only the series segment is escaped, and the file name is appended as given. For example,
		/// series "My S" and "a.exe" give components/My%20S/a.exe.
		/// </summary>
		public string GetPackageUrl(string seriesName, string modelName) {
			return BasePackageUrl + "/" + Uri.EscapeDataString(seriesName) + "/" + modelName;
		}

		public string GetPNFUrl(string seriesName, string modelName) {
			return BasePNFUrl + "/" + Uri.EscapeDataString(seriesName) + "/" + modelName;
		}

		public string GetUtilityUrl(string seriesName, string modelName) {
			return BaseUtilityUrl + "/" + Uri.EscapeDataString(seriesName) + "/" + modelName;
		}

		/// <summary>
		/// Same flow as GetDeviceComponents, run on the utilities listing. The result is not
		/// sorted: utilities from the seriesName folder come first, then those from Common.
		/// </summary>
		public async Task<IEnumerable<Utility>> GetDeviceUtilities(string seriesName, string modelName)
		{
			List<Utility> supportedUtilities = new List<Utility>();

			WebClient webClient = this.GetClient();
			Uri componentsUri = new Uri(this.BaseUtilityUrl + ".infinity.json");
			string result = string.Empty;
			try
			{
				result = await webClient.DownloadStringTaskAsync(componentsUri);
				result = CleanDAMResult(result);
				result = ConvertToUTF8(result);
			}
			catch (WebException ex)
			{
				if (ex.Message.Contains("(407)") && !_isProxyPromptCancelled)
				{
					await RetryForProxy();
					return await GetDeviceUtilities(seriesName, modelName);
				}
				_messagingService.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
				Log.Error(ex, "Cannot connect to the internet");
				return supportedUtilities;
			}

			JObject parsed = JObject.Parse(result);
			supportedUtilities.AddRange(ParseUtilities(parsed, seriesName, false));
			supportedUtilities.AddRange(ParseUtilities(parsed, seriesName, true));
			return supportedUtilities;
		}

		/// <summary>
		/// Like ParseComponents, but only .exe entries qualify. The URL uses the folder read, while
		/// exclusion and Series use seriesName.
		/// </summary>
		private IEnumerable<Utility> ParseUtilities(JObject parsed, string seriesName, bool isWebPackage)
		{
			List<Utility> utilities = new List<Utility>();

			try
			{
				string seriesPath = isWebPackage ? "Common" : seriesName;
				JObject series = JObject.Parse(parsed.SelectToken(seriesPath).ToString());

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

							string packageUrl = GetUtilityUrl(seriesPath, utilityName);
							bool isArmSupported = metadata.Value<bool>("isArmSupported");

							if (!string.IsNullOrEmpty(excludedModels))
							{
								string[] excludedSeries = excludedModels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
								bool excluded = false;
								foreach (string excludedEntry in excludedSeries)
								{
									if (seriesName.StartsWith(excludedEntry))
									{
										excluded = true;
									}
								}
								if (excluded)
								{
									continue;
								}
							}

							utilities.Add(new Utility()
							{
								Name = name,
								Version = version,
								PackageUrl = packageUrl,
								ExecutablePath = executablePath,
								IsArmSupported = isArmSupported,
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
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Failed to retrieve utilities for series " + seriesName);
			}
			return utilities;
		}

		// saves package to local temp folder and returns the saved location
		public async Task<string> SaveComponentPNF(string url)
		{
			// Each call writes to a new GUID-named .zip under the temp InstallerPackages folder,
			// so downloads never share a file. There is no 407 retry here, so download errors
			// reach the caller.
			var client = GetClient();
			string location = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", $"{Guid.NewGuid()}.zip");
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(location));
			await client.DownloadFileTaskAsync(new Uri(url), location);
			return location;
		}

		// saves package to local temp folder and returns the saved location
		public async Task<string> SaveDeviceImage(string url)
		{
			var client = GetClient();
			string location = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", $"{Guid.NewGuid()}.png");
			Directory.CreateDirectory(Path.GetDirectoryName(location));
			try
			{
				await client.DownloadFileTaskAsync(new Uri(url), location);
			}
			catch (WebException ex)
			{
				// A 407 retries with a new GUID path. Other WebExceptions are not rethrown, and
				// the path is returned either way.
				if (ex.Message.Contains("(407)") && !_isProxyPromptCancelled)
				{
					await RetryForProxy();
					return await SaveDeviceImage(url);
				}
			}
			return location;
		}

		/// <summary>
		/// The file name is the part after the last "=" in the URL, reduced to its final path
		/// segment. For example, "...?file=a/b.zip" gives "b.zip". The file lands in a folder named
		/// after the unescaped model name and replaces an earlier file with the same name.
		/// </summary>
		public async Task<string> GetComponentPNF(string pnfUrl, string modelName)
		{
			WebClient webClient = GetClient();
			string pnfFileName = Path.GetFileName(pnfUrl.Split('=').LastOrDefault());
			string directory = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", Uri.UnescapeDataString(modelName));
			Directory.CreateDirectory(directory);
			Uri pnfUri = new Uri(pnfUrl);
			string pnfLocation = Path.Combine(directory, pnfFileName);
			await webClient.DownloadFileTaskAsync(pnfUri, pnfLocation);
			return pnfLocation;
		}

		// Need to embed json as it's not valid normally
		private string CleanDAMResult(string original)
		{
			// Non-greedy match from "dam:Comments" to the next "dam", with at most one line break
			// allowed in between. The replacement puts "dam" back so the following property
			// survives. For example, "dam:Comments":[..],"dam:x" becomes "dam:x".
			return Regex.Replace(original, "\"dam:Comments\".*?(\n.*)?\"dam", "\"dam");
		}

		// need utf8 encoding for non-ascii characters
		// source: https://stackoverflow.com/a/45630678
		private string ConvertToUTF8(string original)
		{
			// Turns the string into bytes with Encoding.Default and reads those bytes as UTF-8.
			// This undoes text whose UTF-8 bytes had been decoded with Encoding.Default.
			var bytes = Encoding.Default.GetBytes(original);
			return Encoding.UTF8.GetString(bytes);
		}
	}
}
