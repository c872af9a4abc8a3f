/*
 * Holds a USB device's ID and location strings, which ToString joins after bracketed labels; a
 * null value prints as nothing.
 */
using System;
using System.Net.NetworkInformation;

namespace WebInstaller.Model
{
    public class USBDeviceInfo
    {
        public String DeviceID { get; set; }
        public String Location { get; set; }

        public override String ToString()
        {
            return
                "[DeviceID]: " + DeviceID +
                " [Location]: " + Location;
        }
    }
}
