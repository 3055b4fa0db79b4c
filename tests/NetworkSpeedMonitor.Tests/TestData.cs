using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("NetworkSpeedMonitor.Tests.TestData", "NetworkSpeedMonitor.Tests")]

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// Under Mono LocalApplicationData is $XDG_DATA_HOME: every test run gets a fresh data folder before
/// any test (and so before the program's code first reads it). xunit creates this framework first.
/// Mono's thread pool starts with one thread per CPU and adds more slowly, and the test host keeps some of
/// them: the transfer tests' streams then started late and measured nothing in their short windows.
/// </summary>
public sealed class TestData : XunitTestFramework
{
    public TestData(IMessageSink sink) : base(sink)
    {
        var dir = Path.Combine(Path.GetTempPath(), "nsm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        ThreadPool.SetMinThreads(32, 32);
    }
}
