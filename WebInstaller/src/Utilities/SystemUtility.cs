using System;
using System.Diagnostics;
using System.IO;

namespace WebInstaller
{
    /// <summary>
    /// Facts about the machine and starting processes on it.
    /// </summary>
    public class SystemUtility
    {
        /// <summary>
        /// True on 64-bit Windows, ARM64 included.
        /// </summary>
        public bool Is64Bit => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// True when the machine's processor is ARM64.
        /// </summary>
        public bool IsArm => string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine),
            "ARM64", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Starts a program with the rights of a basic user rather than the installer's elevated
        /// ones. An empty working directory means the program's own folder.
        /// </summary>
        public void ExecuteProcessUnElevated(string file, string arguments, string workingDirectory)
        {
            var info = new ProcessStartInfo("runas.exe", $"/trustlevel:0x20000 \"\\\"{file}\\\" {arguments.Replace("\"", "\\\"")}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetDirectoryName(file) : workingDirectory
            };
            Process.Start(info)?.Dispose();
        }
    }
}
