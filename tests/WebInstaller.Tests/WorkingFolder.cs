using System;
using System.IO;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// A new empty folder made the current directory, as the program's relative paths expect;
    /// removed with the previous directory restored on dispose.
    /// </summary>
    public sealed class WorkingFolder : IDisposable
    {
        private readonly string previous = Directory.GetCurrentDirectory();

        public WorkingFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WebInstallerTests-" + Guid.NewGuid());
            Directory.CreateDirectory(Path);
            Directory.SetCurrentDirectory(Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// Tests that change the current directory or shared state run one at a time.
    /// </summary>
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection
    {
    }
}
