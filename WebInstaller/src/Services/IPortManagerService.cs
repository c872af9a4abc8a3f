/*
 * Declares adding local and network ports, each returning an int, and listing installed ports; the
 * port name for AddNetworkPort is optional.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IPortManagerService
    {
        int AddLocalPort(string portName);
        Task<int> AddNetworkPort(string ipAddress, string portName = "");
        IList<PortInfo> GetInstalledPorts();
    }
}
