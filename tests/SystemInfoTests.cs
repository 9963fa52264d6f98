/*
 * This file checks SystemInfo against this Linux machine and a query-string round trip. The
 * assembly attribute runs every test here one at a time, because the tests share static licence
 * state and machine stores.
 */
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotonHostRuntime.Tests
{
    public class SystemInfoTests
    {
        [Fact]
        public void SystemInfoGivesThisMachineAndSurvivesTheQueryString()
        {
            SystemInfo systemInfo;
            Assert.True(SystemInfo.TryGetSystemInfo(out systemInfo));

            // The arguments are in expected-first order, so the osrelease text, with its trailing
            // line feed, must start with the reported version.
            Assert.StartsWith(systemInfo.OSVersion, File.ReadAllText("/proc/sys/kernel/osrelease"));
            Assert.Equal(RuntimeInformation.OSArchitecture == Architecture.X64 ? 9 : 12, systemInfo.ProcessorArchitecture);
            Assert.Equal(systemInfo.ToString(), SystemInfo.ParseFromQueryString(systemInfo.GetAsQueryString()).ToString());
        }
    }
}
