// Stand-in for KmInstWrapper, the vendor's own wrapper of its Windows installer helper (kminst*.exe,
// postinstcore*.exe). It runs the helper at the given path with the command line in a working folder
// of its own; the helper itself is not rebuilt.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace KmInstWrapper
{
    public class KmInstFunctions
    {
        private readonly string helperPath;
        private readonly string workingFolder;

        public KmInstFunctions(string helperPath, string sharedName)
        {
            this.helperPath = helperPath;
            this.workingFolder = Path.Combine(Path.GetTempPath(), sharedName);
        }

        /// <summary>
        /// Runs the helper and returns its exit code, with its whole standard output.
        /// </summary>
        public int ProcessCommand(string command, ref string response)
        {
            Directory.CreateDirectory(this.workingFolder);
            var info = new ProcessStartInfo(this.helperPath, command)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = this.workingFolder
            };
            using (var process = Process.Start(info))
            {
                response = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs the helper and returns its exit code, with the non-empty lines of its output.
        /// </summary>
        public int ProcessCommand(string command, ref string[] response)
        {
            string output = "";
            int exitCode = this.ProcessCommand(command, ref output);
            response = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.Trim().Length > 0).ToArray();
            return exitCode;
        }

        /// <summary>
        /// Removes the working folder.
        /// </summary>
        public void Clean()
        {
            if (Directory.Exists(this.workingFolder))
            {
                Directory.Delete(this.workingFolder, true);
            }
        }
    }
}
