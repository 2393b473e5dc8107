using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace TorriBex
{
    /// <summary>
    /// Test-side stand-in for the WPF App class: the linked services log through App.Logger.
    /// </summary>
    public class App
    {
        public static ILogger<App>? Logger { get; set; }
    }
}

namespace TorriBex.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Points HOME at a temporary folder before StorageManager reads its folders, so no test
        /// writes into a real user's data.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            string home = Path.Combine(Path.GetTempPath(), "torribex-tests-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath answers "" on Linux for a folder that does not exist.
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }
}
