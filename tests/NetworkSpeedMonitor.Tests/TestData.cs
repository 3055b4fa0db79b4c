using System.Runtime.CompilerServices;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// Under Mono LocalApplicationData is $XDG_DATA_HOME: every test run gets a fresh data folder before
/// the program's code first reads it.
/// </summary>
internal static class TestData
{
    [ModuleInitializer]
    internal static void UseFreshDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "nsm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
