/*
 * Holds a network device's model name, IP address text and Wi-Fi flag, which ToString joins after
 * bracketed labels.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace WebInstaller.Model
{
    public class NetworkDeviceInfo
    {
        public String ModelName { get; set; }
        public String IPAddress { get; set; }
        public bool IsWifiSupported { get; set; }

        public override String ToString()
        {
            // A null string prints as nothing after its label, and the flag prints as True or
            // False.
            return
                "[ModelName]: " + ModelName + 
                " [IPAddress]: " + IPAddress +
                " [IsWifiSupported]: " + IsWifiSupported;
        }
    }
}
