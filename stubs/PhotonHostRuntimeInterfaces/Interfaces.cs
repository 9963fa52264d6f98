// Stand-in for the native server host's contract assembly, which is not rebuilt here: only the
// members that PhotonHostRuntime and the host stand-in call.
namespace PhotonHostRuntimeInterfaces
{
    /// <summary>
    /// The members of Licensing that the host calls. GetLicenseInformation with the domain
    /// manager is called on Licensing itself: its parameter type lives in PhotonHostRuntime, which
    /// references this assembly.
    /// </summary>
    public interface ILicensing
    {
        string[] LicenseServers { get; }
        System.Collections.SortedList GetLicenseInformation(string licensefile);
        string GetHardwareId(bool cpu, bool hdd, bool mac, bool mainboard, bool bios, bool os);
    }

    public interface IPhotonServerShutdown
    {
        void Shutdown(string reason);
    }

    public interface ILogToUnmanagedLog
    {
        void LogMessage(string message);
    }

    public interface IConnectionCountManager
    {
        void GetConnectionCounts(out int[] currentCounts, out int[] peakCounts, out int totalPeakCount, out int uniquePlayers);
        void ResetMaxCounts(string[] applications, bool resetTotal);
    }
}
