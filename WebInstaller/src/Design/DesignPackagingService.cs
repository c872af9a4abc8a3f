using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.Design
{
    /// <summary>
    /// Packaging for the designer: marks every item packaged and writes nothing.
    /// </summary>
    public class DesignPackagingService : IPackagingService
    {
        public Task<string> Package(IEnumerable<PackagingItem> items)
        {
            foreach (var item in items)
            {
                item.Status = PackagingStatus.PACKAGED;
            }
            return Task.FromResult(Path.Combine(Path.GetTempPath(), "Jalrovik", "Packages"));
        }
    }
}
