/*
 * Serves a private copy of the test output's dam folder over HTTP on a loopback port. The
 * constructor copies every file under dam into a new temporary folder with the same relative
 * layout, picks a free port, starts python3's http.server over that folder and waits until the
 * port accepts connections. Url and Root then point tests at it. Dispose stops the server and
 * deletes the folder, so files a test adds vanish with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WebInstaller.Tests
{
    /// <summary>
    /// The sample catalogue of stubs/dam, with the package files a test adds, served on loopback
    /// by python3's http.server.
    /// </summary>
    public sealed class CatalogueServer : IDisposable
    {
        private readonly Process process;

        public CatalogueServer()
        {
            Root = Path.Combine(Path.GetTempPath(), "WebInstallerDam-" + Guid.NewGuid());
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dam"), "*", SearchOption.AllDirectories))
            {
                // Cutting off the source folder's path leaves a tail that starts with a separator,
                // so appending it to Root keeps the file's place: .../dam/content/a.json becomes
                // Root/content/a.json.
                string copy = Root + file.Substring(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dam").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            // Port 0 lets the system choose a free port; the listener is stopped at once so
            // python3 can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Root}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Reading both redirected streams keeps their pipes drained, so the server cannot
            // stall on a full pipe.
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Up to 50 tries 100 ms apart, about five seconds; if none connects, the constructor
            // returns anyway.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The server's address, for the DAMUrl setting.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// The folder served, laid out as the catalogue server's paths.
        /// </summary>
        public string Root { get; }

        public string Catalogue => Path.Combine(Root, "content", "dam", "gdam_api", "web_installer");

        public void Dispose()
        {
            // The server is stopped and awaited before the folder it serves is deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
