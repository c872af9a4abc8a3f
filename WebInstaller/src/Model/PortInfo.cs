/*
 * Plain holder pairing a port name with its description.
 */
namespace WebInstaller.Model
{
    public class PortInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
