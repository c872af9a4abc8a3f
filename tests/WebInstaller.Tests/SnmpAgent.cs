using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WebInstaller.Tests
{
    /// <summary>
    /// Debian's snmpd standing in for a printer on 127.0.0.2: it answers the model name, the
    /// printer MIB and the Wi-Fi OIDs to the community "public" and to two SNMPv3 users.
    /// </summary>
    public sealed class SnmpAgent : IDisposable
    {
        public const string Address = "127.0.0.2";
        public const string ModelName = "ECOSYS P3145";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "WebInstallerSnmpd-" + Guid.NewGuid());
        private readonly Process process;

        public SnmpAgent()
        {
            Directory.CreateDirectory(folder);
            string config = Path.Combine(folder, "snmpd.conf");
            File.WriteAllText(config, string.Join("\n",
                "agentaddress udp:" + Address + ":161",
                "rocommunity public 127.0.0.0/8",
                "createUser auth224 SHA-224 authpass224",
                "createUser priv256 SHA-256 authpass256 AES privpass256",
                "rouser auth224 auth",
                "rouser priv256 priv",
                "override .1.3.6.1.4.1.1347.43.5.1.1.1.1 octet_str \"" + ModelName + "\"",
                "override .1.3.6.1.2.1.43.5.1.1.3.1 integer 1",
                "override .1.3.6.1.4.1.1347.40.43.1.1.1.1 integer 1",
                ""));
            // The -f option keeps snmpd in the foreground, and exec makes it the started process
            // itself, so Kill reaches the agent. The -C option limits snmpd to the file given with
            // -c.
            var start = new ProcessStartInfo("/bin/sh", $"-c \"exec /usr/sbin/snmpd -f -C -c '{config}' -Lf /dev/null >/dev/null 2>&1\"")
            {
                UseShellExecute = false
            };
            // Persistent state, such as the created users, goes into the temporary folder and is
            // deleted with it.
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Path.Combine(folder, "persist");
            process = Process.Start(start);
            Thread.Sleep(1500);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
