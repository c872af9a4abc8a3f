/*
 * Manages Windows printer ports through the print spooler API and WMI. AddLocalPort opens the
 * Local Port monitor and sends it an "AddPort" request with a null-terminated UTF-16 name. It
 * returns a Win32 status code instead of throwing. AddNetworkPort creates a Win32_TCPIPPrinterPort
 * on a background task, taking its SNMP flag from shared global settings. GetInstalledPorts calls
 * EnumPorts twice, first for the buffer size and then to fill the buffer, and returns the entries
 * as PortInfo objects sorted by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public class PortManagerService : IPortManagerService
    {
        /// <summary>
        /// The bool result only says whether the call itself went through; the monitor's own
        /// outcome for the request comes back in pwdStatus.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true)]
        private static extern bool XcvData(IntPtr hXcv, [MarshalAs(UnmanagedType.LPWStr)] String pszDataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pwdStatus);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true)]
        private static extern int OpenPrinter(string pPrinterName, ref IntPtr phPrinter, PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern int ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Declared as a class so the marshaller passes a pointer to the structure, matching the
        /// native parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class PRINTER_DEFAULTS
        {
            public String pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        [Flags]
        public enum PortType
        {
            Write = 0x1,
            Read = 0x2,
            Redirected = 0x4,
            NetAttached = 0x8
        }
        /// <summary>
        /// The field order and types must match a level-2 port entry as EnumPorts writes it.
        /// CharSet.Auto agrees with the EnumPorts import, so strings are read in the same encoding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PORT_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDescription;
            public PortType fPortType;
            internal UInt32 Reserved;
        }

        public int AddLocalPort(string portName)
        {
            const int SERVER_ACCESS_ADMINISTER = 0x1;

            //Open the printer, the pDefaults structure takes the DataType, pDevMode and DesiredAccess, the only value that should be changed is DesiredAccess
            PRINTER_DEFAULTS pDefaults = new PRINTER_DEFAULTS();
            pDefaults.pDatatype = null;
            pDefaults.pDevMode = IntPtr.Zero;
            pDefaults.DesiredAccess = SERVER_ACCESS_ADMINISTER;

            IntPtr hPrinter = IntPtr.Zero;
            //Open the port monitor not the printer
            if (OpenPrinter(",XcvMonitor Local Port", ref hPrinter, pDefaults) == 0)
            {
                // Failing here returns before any unmanaged memory is allocated, so nothing needs
                // releasing.
                return Marshal.GetLastWin32Error();
            }

            // The terminator is added at most once, so the byte count includes it. For example,
            // "COM9:" becomes 6 characters, which is 12 bytes.
            if (!portName.EndsWith("\0"))
                portName += "\0";
            uint portBytes = (uint)portName.Length * 2;
            //C++ UNICODE == 2 BYTES 1 PCHAR == 1 BYTE so in c# the AddPort takes the string length * 2

            //Convert the portName to an unmanaged memory pointer
            IntPtr pBytes = Marshal.AllocHGlobal((int)portBytes);
            // Copying a char array writes one 2-byte UTF-16 unit per character, which fills
            // exactly portBytes.
            Marshal.Copy(portName.ToCharArray(), 0, pBytes, portName.Length);

            uint pcbNeeded, pdwStatus;
            //Call AddPort in the printer with Parameter = portName
            if (!XcvData(hPrinter, "AddPort", pBytes, portBytes, IntPtr.Zero, 0, out pcbNeeded, out pdwStatus))
            {
                // The call itself failed and the monitor set no status, so its error is returned.
                pdwStatus = (uint)Marshal.GetLastWin32Error();
            }

            //Close printer and unmanaged memory pointer
            ClosePrinter(hPrinter);
            Marshal.FreeHGlobal(pBytes);
            // The result is the status reported by the port monitor (0 on success), or the error of
            // a failed XcvData call.
            return (int)pdwStatus;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool EnumPorts(String pName, uint level, IntPtr lpbPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        /// <summary>
        /// Task.Run keeps the WMI calls off the caller's thread. An exception from Get or Put
        /// faults the returned task, and otherwise the result is 0.
        /// </summary>
        public Task<int> AddNetworkPort(string ipAddress, string portName = "")
        {
            return Task.Run(() =>
            {
                using (var pm = new System.Management.ManagementClass("Win32_TCPIPPrinterPort"))
                {
                    pm.Get();
                    var port = pm.CreateInstance();
                    // A port without a given name is named after its address.
                    port.SetPropertyValue("Name", string.IsNullOrEmpty(portName) ? ipAddress : portName);
                    // Protocol 1 selects raw printing, and 9100 is the usual TCP port for raw
                    // print jobs.
                    port.SetPropertyValue("Protocol", 1);
                    port.SetPropertyValue("HostAddress", ipAddress);
                    port.SetPropertyValue("PortNumber", 9100);
                    port.SetPropertyValue("SNMPEnabled", Globals.SNMPSettingsVM.IsV1V2);
                    // Put commits the new instance, so the port exists only after this call.
                    port.Put();
                }

                return 0;
            });
        }

        public IList<PortInfo> GetInstalledPorts()
        {
            uint bytesNeeded = 0;
            uint portsReturned = 0;
            // A null buffer of size zero makes EnumPorts report the required size in bytesNeeded,
            // so success here is treated as unexpected.
            if (EnumPorts(null, 2, IntPtr.Zero, 0, ref bytesNeeded, ref portsReturned))
            {
                throw new Exception("EnumPorts should fail!");
            }

            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error != 122) //ERROR_INSUFFICIENT_BUFFER
            {
                // Any error other than the buffer-size one is raised as a Win32Exception.
                throw new Win32Exception(lastWin32Error);
            }

            var portsPointer = Marshal.AllocHGlobal((int)bytesNeeded);
            // The buffer holds the entry array followed by the strings those entries point to, so
            // all reading happens before it is freed.
            if (EnumPorts(null, 2, portsPointer, bytesNeeded, ref bytesNeeded, ref portsReturned))
            {
                var current = portsPointer;
                var ports = new PORT_INFO_2[portsReturned];
                for (int i = 0; i < portsReturned; i++)
                {
                    // Each string is copied into a managed string, so the entries stay valid after
                    // the buffer is freed below.
                    ports[i] = (PORT_INFO_2)Marshal.PtrToStructure(current, typeof(PORT_INFO_2));
                    if (Environment.Is64BitOperatingSystem)
                    {
                        // The pointer moves forward by the marshalled size of one entry. With
                        // three pointers and two 4-byte fields, that is 32 bytes in a 64-bit
                        // process.
                        current = (IntPtr)((long)current + Marshal.SizeOf(typeof(PORT_INFO_2)));
                    }
                    else
                    {
                        current = (IntPtr)((int)current + Marshal.SizeOf(typeof(PORT_INFO_2)));
                    }
                }

                Marshal.FreeHGlobal(portsPointer);
                // Only the name and description are kept, ordered with the default string
                // comparer.
                return ports
                    .Select(port => new PortInfo { Name = port.pPortName, Description = port.pDescription })
                    .OrderBy(k => k.Name)
                    .ToList();
            }
            else
            {
                // The error is read before FreeHGlobal, because a later call could overwrite the
                // thread's last-error value.
                lastWin32Error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(portsPointer);
                throw new Win32Exception(lastWin32Error);
            }
        }

        protected Process CreateProcess(string fileName = "", string arguments = "")
        {
            // The process is returned unstarted, so the caller starts and disposes it. Redirecting
            // the streams needs UseShellExecute off, and EnableRaisingEvents lets the Exited event
            // fire.
            return new Process()
            {
                StartInfo = { FileName = fileName, Arguments = arguments, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false, CreateNoWindow = true },
                EnableRaisingEvents = true,
            };
        }
    }
}
