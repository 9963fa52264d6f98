using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;

namespace PhotonHostRuntime
{
    /// <summary>
    /// Provides facilities to retrieve system information (.NET library however does not provide all required details).
    /// </summary>
    public class SystemInfo
    {
        #region Interop - used to retrieve system information

        /// <summary>
        /// Data structure from unmanaged Win32 API
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class OsVersionInfoEx
        {
            public OsVersionInfoEx()
            {
                // The size field must be set before the call; GetVersionEx reads it to learn which
                // structure layout it was given. Marshal.SizeOf on this class includes the
                // extended fields below, so the call fills them too.
                this.OsVersionInfoSize = Marshal.SizeOf(this);
            }

            public int OsVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            /// <summary>
            /// Fixed inline buffer of 128 characters matching the native layout; with CharSet.Auto
            /// the width of each character follows the platform.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            // Maintenance string for PSS usage
            public string CsdVersion;
            public short ServicePackMajor;
            public short ServicePackMinor;
            /// <summary>
            /// Field order and widths must match the native structure exactly, since the layout is
            /// sequential and unmanaged code writes by offset.
            /// </summary>
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>
        /// First part of data structure from unmanaged Win32 API
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class OsVersionInfo
        {
            public OsVersionInfo()
            {
                // Sized from this shorter class alone, so a call given this layout fills only the
                // fields up to CsdVersion.
                this.OsVersionInfoSize = Marshal.SizeOf(this);
            }

            public int OsVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            // Maintenance string for PSS usage
            public string CsdVersion;
        }

        /// <summary>
        /// Win32 API - fills OSVERSIONINFOEX structure with version information about the current operating system
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetVersionEx([In, Out] OsVersionInfoEx osvi);

        /// <summary>
        /// Win32 API - fills SYSTEM_INFO structure with information about the current system
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)]ref NativeSystemInfo si);

        /// <summary>
        /// SYSTEM_INFO structure from unmanaged Win32 API
        /// </summary>
        private struct NativeSystemInfo
        {
            /// <summary>
            /// This is a union of a DWORD and a structure.
            /// Simplify it to just two word (ushort) fields wProcessorArchitecture and wReserved.
            /// </summary>
            internal OemIdUnion ProcessorInfo;
            public readonly uint PageSize;
            public readonly IntPtr MinimumApplicationAddress;
            public readonly IntPtr MaximumApplicationAddress;
            public readonly IntPtr ActiveProcessorMask;
            public readonly uint NumberOfProcessors;
            public readonly uint ProcessorType;
            public readonly uint AllocationGranularity;
            public readonly ushort ProcessorLevel;
            public readonly ushort ProcessorRevision;
        }

        /// <summary>
        /// The processor union contained in SYSTEM_INFO structure from unmanaged Win32 API
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct OemIdUnion
        {
            /// <summary>
            /// This is a union of a DWORD and a structure.
            /// Simplify it to just two word (ushort) fields wProcessorArchitecture and wReserved.
            /// </summary>
            [FieldOffset(0)]
            internal readonly uint OemId;
            /// <summary>
            /// Processor architecture
            /// </summary>
            [FieldOffset(0)]
            internal readonly ushort ProcessorArchitecture;
            /// <summary>
            /// Reserved value
            /// </summary>
            [FieldOffset(2)]
            internal readonly ushort Reserved;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Number of processors installed on the system
        /// </summary>
        public int ProcessorCount { get; private set; }
        /// <summary>
        /// Version information about the operating system
        /// </summary>
        public string OSVersion { get; private set; }
        /// <summary>
        /// Version information about the service pack installed (if any)
        /// </summary>
        public string SPVersion { get; private set; }
        /// <summary>
        /// Platform ID - indicates the operating system platform
        /// </summary>
        public int PlatformId { get; private set; }
        /// <summary>
        /// Indicates the products suite
        /// </summary>
        public byte ProductType { get; private set; }
        /// <summary>
        /// Operating system suite mask - indicates SKUs available
        /// </summary>
        public ushort SuiteMask { get; private set; }
        /// <summary>
        /// Identifies the architecture of the processor
        /// </summary>
        public ushort ProcessorArchitecture { get; private set; }

        #endregion

        #region c'tor

        private SystemInfo()
        {
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Get information about the system
        /// </summary>
        public static bool TryGetSystemInfo(out SystemInfo systemInfo)
        {
            // The instance is created before the try so the out parameter is always assigned, even
            // when false is returned after a partial fill.
            systemInfo = new SystemInfo();
            try
            {
                //
                // Get processor information - count
                //
                systemInfo.ProcessorCount = Environment.ProcessorCount;

                //
                // Get OS version information and platform
                //
                OsVersionInfoEx versionInfo = new OsVersionInfoEx();
                // When GetVersionEx returns false, OSVersion and SPVersion stay null and
                // PlatformId, ProductType and SuiteMask stay zero, yet the method still returns
                // true.
                if (GetVersionEx(versionInfo))
                {
                    // Version with three parts gives "major.minor.build", e.g. 6, 1 and 7601
                    // become "6.1.7601". The Version constructor throws on negative numbers, which
                    // the catch below turns into a false result.
                    systemInfo.OSVersion = new Version(versionInfo.MajorVersion, versionInfo.MinorVersion, versionInfo.BuildNumber).ToString();
                    // The service pack is formatted as "major.minor" only, so service pack 2 with
                    // minor 0 becomes "2.0". Both fields are short, so a negative value would make
                    // the Version constructor throw and the whole call return false.
                    systemInfo.SPVersion = new Version(versionInfo.ServicePackMajor, versionInfo.ServicePackMinor).ToString();
                    systemInfo.PlatformId = versionInfo.PlatformId;
                    systemInfo.ProductType = versionInfo.ProductType;
                    systemInfo.SuiteMask = versionInfo.SuiteMask;
                }

                //
                // Get system architecture
                //
                NativeSystemInfo si = new NativeSystemInfo();
                // GetSystemInfo returns nothing and reports no failure, so the fields are used as
                // filled.
                GetSystemInfo(ref si);
                // Only the low word of the union is read; the reserved upper word is ignored.
                systemInfo.ProcessorArchitecture = si.ProcessorInfo.ProcessorArchitecture;
            }
            catch (Exception)
            {
                // No logging is required. Failure to get SystemInfo is reported as a result.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the system info as a query string
        /// </summary>
        public string GetAsQueryString()
        {
            string queryString = "npc={0}&osv={1}&spv={2}&platform={3}&prodType={4}&suiteMask={5}&procArch={6}";
            // Only the two version strings are URL-encoded; the other values are numbers, whose
            // text holds no characters that need escaping. A null version encodes to an empty
            // value, leaving e.g. "osv=&spv=".
            return String.Format(queryString, ProcessorCount, HttpUtility.UrlEncode(OSVersion), HttpUtility.UrlEncode(SPVersion), PlatformId, ProductType, SuiteMask, ProcessorArchitecture);
        }

        /// <summary>
        /// Parses a query string into the specific properties in this instance
        /// </summary>
        /// <param name="queryString"></param>
        public static SystemInfo ParseFromQueryString(string queryString)
        {
            NameValueCollection col = HttpUtility.ParseQueryString(queryString);
            // OS Version and SP Version do not need UrlDecode as ints can't contain URL sensitive characters.
            string osVersion = col["osv"];
            string spVersion = col["spv"];
            int processorCount;
            int platformId;
            byte productType;
            ushort suiteMask;
            ushort processorArch;
            // These wont fail, because we're in control of all the data and it always should have the correct number formats.
            int.TryParse(col["npc"], out processorCount);
            int.TryParse(col["platform"], out platformId);
            byte.TryParse(col["prodType"], out productType);
            ushort.TryParse(col["suiteMask"], out suiteMask);
            ushort.TryParse(col["procArch"], out processorArch);
            // Uses the private parameterless constructor, so parsing fills the properties without
            // calling any native API.
            return new SystemInfo { OSVersion = osVersion, SPVersion = spVersion, PlatformId = platformId, ProcessorArchitecture = processorArch, ProcessorCount = processorCount, ProductType = productType, SuiteMask = suiteMask };
        }

        #endregion

        #region helper

        /// <summary>
        /// One "name: value" line per property, each ended by the environment's newline; a null
        /// version prints as an empty value after the label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Processor count: " + ProcessorCount);
            builder.AppendLine("OS Version: " + OSVersion);
            builder.AppendLine("SP Version: " + SPVersion);
            builder.AppendLine("Platform Id: " + PlatformId);
            builder.AppendLine("Product type: " + ProductType);
            builder.AppendLine("Suite Mask: " + SuiteMask);
            builder.AppendLine("Processor Architecture: " + ProcessorArchitecture);
            return builder.ToString();
        }

        #endregion

    }
}
