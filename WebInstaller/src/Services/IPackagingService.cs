/*
 * Declares packaging a set of PackagingItem objects in one call that returns a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IPackagingService
    {
        Task<string> Package(IEnumerable<PackagingItem> items);
    }
}
