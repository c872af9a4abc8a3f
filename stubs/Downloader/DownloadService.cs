// Stand-in for the Downloader package, which no registry here serves. Only the members that
// WebInstaller calls: it downloads an address to a file over HTTP and reports the progress.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Downloader
{
    /// <summary>
    /// Options of a download; the stand-in has none of its own.
    /// </summary>
    public class DownloadConfiguration
    {
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public DownloadProgressChangedEventArgs(double progressPercentage)
        {
            this.ProgressPercentage = progressPercentage;
        }

        public double ProgressPercentage { get; }
    }

    public class DownloadService
    {
        private readonly DownloadConfiguration configuration;

        public DownloadService(DownloadConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Writes the body of the address to the file; a failed request throws.
        /// </summary>
        public async Task DownloadFileTaskAsync(string address, string fileName)
        {
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = File.Create(fileName))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        received += read;
                        double percentage = length > 0 ? received * 100.0 / length.Value : 0;
                        this.DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(percentage));
                    }
                }
            }
        }
    }
}
