/*
 * Get writes one "name=value" line, ended by a line feed, for each part asked for, always in the
 * order cpu, hdd, mac, mainboard, bios, os, and returns the SHA-256 of that text's UTF-8 bytes.
 * Each lookup except os goes through Read, so a part that throws or yields null still writes its
 * name with nothing after it. No state is kept between calls. The same flags on an unchanged
 * machine therefore give the same digits, and a different set of flags gives different text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace HardwareIdHelper
{
    /// <summary>
    /// This machine's hardware ID: a SHA-256 hash, as 64 hexadecimal digits, of the parts asked
    /// for. A part that cannot be read counts as empty.
    /// </summary>
    internal static class FingerPrinter
    {
        public static string Get(bool cpu, bool hdd, bool mac, bool mainboard, bool bios, bool os)
        {
            var parts = new StringBuilder();
            if (cpu)
            {
                // PROCESSOR_IDENTIFIER is used when set; otherwise the whole first /proc/cpuinfo
                // line starting with "model name" is used, label included.
                parts.Append("cpu=").Append(Read(() => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                    ?? File.ReadLines("/proc/cpuinfo").FirstOrDefault(line => line.StartsWith("model name")))).Append('\n');
            }
            if (hdd)
            {
                parts.Append("hdd=").Append(Read(() =>
                {
                    // The drive holding the runtime's core library is read, and its name, format
                    // and total size are joined with no separator.
                    var drive = new DriveInfo(Path.GetPathRoot(typeof(object).Assembly.Location));
                    return drive.Name + drive.DriveFormat + drive.TotalSize;
                })).Append('\n');
            }
            if (mac)
            {
                // Empty addresses are dropped and the rest are sorted before the first is taken,
                // so adapter enumeration order does not change the result; with no address left,
                // the part is empty.
                parts.Append("mac=").Append(Read(() => NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(adapter => adapter.GetPhysicalAddress().ToString())
                    .Where(address => address.Length > 0).OrderBy(address => address).FirstOrDefault())).Append('\n');
            }
            if (mainboard)
            {
                // If either DMI file cannot be read, the whole mainboard part becomes empty, not
                // just half of it.
                parts.Append("mainboard=").Append(Read(() => File.ReadAllText("/sys/class/dmi/id/board_vendor") + File.ReadAllText("/sys/class/dmi/id/board_name"))).Append('\n');
            }
            if (bios)
            {
                parts.Append("bios=").Append(Read(() => File.ReadAllText("/sys/class/dmi/id/bios_vendor") + File.ReadAllText("/sys/class/dmi/id/bios_version"))).Append('\n');
            }
            if (os)
            {
                // Unlike the other parts, OSVersion is appended directly through its ToString,
                // without Read.
                parts.Append("os=").Append(Environment.OSVersion).Append('\n');
            }
            using (var sha = SHA256.Create())
            {
                // BitConverter gives dash-separated pairs such as "A1-0F"; removing the dashes
                // leaves 32 bytes × 2 = 64 uppercase hex digits, even when no part was asked for.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(parts.ToString()))).Replace("-", "");
            }
        }

        private static string Read(Func<string> part)
        {
            try
            {
                // A null is mapped to empty, so a missing value and a failed read give the same
                // line.
                return part() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
