using System.Runtime.CompilerServices;

namespace PTM2.Tests
{
    /// <summary>
    /// The app keeps its database and program cache under the user's home; every test run gets a
    /// home of its own.
    /// </summary>
    static class TestHome
    {
        [ModuleInitializer]
        internal static void Init()
        {
            var home = Path.Combine(Path.GetTempPath(), "ptm2-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
