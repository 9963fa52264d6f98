/*
 * Evaluates the license installed on this machine when the host starts, returns the result as an
 * integer status, and then reports to remote license servers at intervals, shutting the host down
 * when that reporting fails under certain conditions. The public GetLicenseInformation overload
 * stores the host callbacks in static fields, gets a LicensingStatus from LicenseProvider data,
 * and calls ContactLicenseServer if the license is OK. Each contact builds a URL from the instance
 * name, versions, player counts and machine data, then posts a packet that begins with the current
 * tick-count bytes. client_UploadDataCompleted checks the reply against those bytes and either
 * moves to the next server, schedules a one-shot timer an hour later, or calls WriteError to shut
 * down. All state is static, so every Licensing instance and timer callback shares the same server
 * index, status and timer.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Net;
using System.Threading;
using PhotonHostRuntimeInterfaces;
using LicenseContext;
using LicenseModels;
using Licensing3;
using LicenseStrings;
using HardwareIdHelper;

namespace PhotonHostRuntime
{
    [System.ComponentModel.LicenseProviderAttribute(typeof(LicenseKeyProvider))]
    public partial class Licensing : ILicensing
    {
        private static readonly log4net.ILog log;
        /// <summary>
        /// Delay before each scheduled recontact. The static constructor sets it to 3,600,000 ms
        /// (60 × 60 × 1000, one hour). Every timer here uses period 0, so each timer fires only
        /// once.
        /// </summary>
        private static int LICENSE_CHECK_MILLISECONDS;
        /// <summary>
        /// Number of whole days since the last successful server reply during which a failed round
        /// only warns and retries instead of shutting down.
        /// </summary>
        private static int LICENSE_FAILURE_LIMIT;
        /// <summary>
        /// Pending one-shot timer for the next contact. It is replaced on each reschedule, and
        /// WriteError disposes it before shutting down so that no further contact runs.
        /// </summary>
        private static Timer licenseContactTimer;
        /// <summary>
        /// Servers taken from the license's access-server entry, split on ';'. It stays null when
        /// the license names none, and LicenseServers then falls back to the defaults.
        /// </summary>
        private static string[] LICENSE_SERVERS;
        /// <summary>
        /// The four bytes of Environment.TickCount taken when the latest packet was built. They
        /// start the packet, and a reply counts as valid only if it starts with the same bytes.
        /// </summary>
        private static byte[] bootCountBytes;
        private static DateTime lastLicenseRequest;
        private static IPhotonServerShutdown shutdown;
        private static PhotonDomainManager domainManager;
        private static readonly string[] LICENSE_SERVERS_BOOTSTRAP;
        private static readonly string[] DEFAULT_LICENSE_SERVERS;
        /// <summary>
        /// Query-string fragment added to the end of every contact URL. It stays empty until the
        /// public GetLicenseInformation fills it in.
        /// </summary>
        private static string machineInformation;
        /// <summary>
        /// Position in LICENSE_SERVERS_BOOTSTRAP. Only the download error handler moves it forward.
        /// </summary>
        private static int bootServerIndex;
        /// <summary>
        /// 0 or 1 flag, changed through Interlocked.CompareExchange so that only one bootstrap
        /// download runs at a time.
        /// </summary>
        private static int bootstrapDownloadRunning;
        /// <summary>
        /// Position in LicenseServers for the current round. It is set back to 0 whenever
        /// ContactLicenseServer gets true, which the first call and every timer pass.
        /// </summary>
        private static int currentServerIndex;
        private static ILogToUnmanagedLog unmanagedLog;
        /// <summary>
        /// Set once by the public GetLicenseInformation. Connected means the license named its own
        /// servers, and in that state failed contacts can end in shutdown instead of quiet retries.
        /// </summary>
        private static CommunicationStatus communicationStatus;
        private static LicensingStatus license;
        /// <summary>
        /// Result of the most recent server reply. It is null until the first reply completes.
        /// </summary>
        private static LicensingStatus? serverLicenseStatus;
        /// <summary>
        /// Set to DateTime.Now whenever an upload completes without error. MinValue means no upload
        /// has completed yet, and the error handler treats that case as an immediate shutdown when
        /// Connected.
        /// </summary>
        private static DateTime lastLicenseCommunicationFailure;
        private static Version assemblyVersion;

        static Licensing()
        {
            // Turns the assembly's public key token into a value with LicenseHelpers.Transform and
            // compares it with a fixed value. On a mismatch the type initializer never returns, so
            // every use of Licensing blocks.
            if (LicenseHelpers.Transform(Convert.ToBase64String(typeof(Licensing).Assembly.GetName().GetPublicKeyToken()), "eeT3mwEVV") != "sM5rxtEeeH+5WFi0HvPqD7jPlMM+oZlEk2ThE+iFKmI=")
            {
                while (true)
                {
                    LicenseHelpers.Spin();
                }
            }
            // LicenseManager.Validate uses the provider named by the LicenseProviderAttribute on
            // this class and throws a LicenseException if that provider grants no valid license.
            System.ComponentModel.LicenseManager.Validate(typeof(Licensing));

            log = log4net.LogManager.GetLogger(LicenseHelpers.GetString(0));

            LICENSE_CHECK_MILLISECONDS = 3600000;
            LICENSE_FAILURE_LIMIT = 2;
            // Starting value only. GenerateLicensingPacket overwrites it for every packet.
            bootCountBytes = BitConverter.GetBytes(Environment.TickCount);

            lastLicenseRequest = DateTime.MinValue;

            LICENSE_SERVERS_BOOTSTRAP = new string[] { LicenseHelpers.GetString(70), LicenseHelpers.GetString(162) };

            DEFAULT_LICENSE_SERVERS = new string[] { LicenseHelpers.GetString(258), LicenseHelpers.GetString(354) };

            machineInformation = string.Empty;
            bootServerIndex = 0;
            currentServerIndex = 0;

            communicationStatus = CommunicationStatus.Undefined;
            license = LicensingStatus.Undefined;
            serverLicenseStatus = null;

            lastLicenseCommunicationFailure = DateTime.MinValue;
            // A null default proxy makes WebClient requests in this process go straight to the
            // server instead of through a system proxy.
            WebRequest.DefaultWebProxy = null;
        }

        public string[] LicenseServers
        {
            // Callers index the result with currentServerIndex and compare the index with its
            // Length, so the server rotation goes over whichever array is returned here.
            get
            {
                if (LICENSE_SERVERS != null && LICENSE_SERVERS.Length > 0)
                {
                    return LICENSE_SERVERS;
                }
                return DEFAULT_LICENSE_SERVERS;
            }
        }

        /// <summary>
        /// Reads the license, keeps the host callbacks and starts contacting the license servers.
        /// </summary>
        public int GetLicenseInformation(IPhotonServerShutdown shutdown, out int maxConcurrentConnections, out string[] validIps, out bool isBootstrap, Version assemblyVersion, ILogToUnmanagedLog unmanagedLog, PhotonDomainManager domainManager)
        {
            // Machine data is optional. If collecting it throws, the URL-encoded exception message
            // is stored instead, so start-up continues and the URL stays valid.
            try
            {
                SystemInfo systemInfo;
                if (SystemInfo.TryGetSystemInfo(out systemInfo))
                {
                    machineInformation = systemInfo.GetAsQueryString();
                }
            }
            catch (Exception ex)
            {
                machineInformation = LicenseHelpers.GetString(454) + HttpUtility.UrlEncode(ex.Message);
            }

            // Timer callbacks and WriteError read these statics later, so they have to be set
            // before the first ContactLicenseServer call.
            Licensing.shutdown = shutdown;
            Licensing.unmanagedLog = unmanagedLog;

            Licensing.assemblyVersion = assemblyVersion;
            Licensing.domainManager = domainManager;
            try
            {
                license = GetLicenseInformation(out maxConcurrentConnections, out validIps, out isBootstrap, assemblyVersion);
                if (!isBootstrap)
                {
                    // Connected only if the license supplied its own server list; otherwise
                    // NotConnected, which means later failures only lead to hourly retries.
                    communicationStatus = (LICENSE_SERVERS == null || LICENSE_SERVERS.Length == 0) ? CommunicationStatus.NotConnected : CommunicationStatus.Connected;
                }
                else
                {
                    communicationStatus = CommunicationStatus.Undefined;
                }

                // Only a LicenseOk result starts server contact. Passing true starts the rotation
                // at the first server.
                if (license == LicensingStatus.LicenseOk)
                {
                    ContactLicenseServer(true);
                }
                // The caller gets the enum value as an int: 0 Undefined, 1 LicenseOk, 2
                // TrialExpired, 3 LicenseNotFound, 4 BootstrapLicense.
                return (int)license;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // The bare throw keeps the original stack trace after the exception is logged.
                throw;
            }
        }

        /// <summary>
        /// Evaluates the license installed on the local machine.
        /// </summary>
        LicensingStatus GetLicenseInformation(out int maxConcurrentConnections, out string[] validIps, out bool isBootstrap, Version assemblyVersion)
        {
            // Defaults used when an early return happens: 20 connections, no IP limit. The
            // provider status is checked in order Trial, Expired, Missing before the license
            // fields are read.
            maxConcurrentConnections = 20;
            validIps = new string[] { };
            isBootstrap = false;

            if (LicenseProvider.GetInstance().LicenseStatus == LicenseStatusCode.Trial)
            {
                log.Info(LicenseHelpers.GetString(478));
                // A trial returns OK with 0 connections, the same zero that the summary log at the
                // end prints with its own fixed text.
                maxConcurrentConnections = 0;
                return LicensingStatus.LicenseOk;
            }
            if (LicenseProvider.GetInstance().LicenseStatus == LicenseStatusCode.Expired)
            {
                log.Error(LicenseHelpers.GetString(584));
                return LicensingStatus.TrialExpired;
            }
            if (LicenseProvider.GetInstance().LicenseStatus == LicenseStatusCode.Missing)
            {
                log.Error(LicenseHelpers.GetString(720));
                return LicensingStatus.LicenseNotFound;
            }
            string buildVersion;
            string accessServers;
            bool licenseIsBootstrap;
            if (!GetLicenseInformation(out maxConcurrentConnections, out validIps, out buildVersion, out accessServers, out licenseIsBootstrap))
            {
                log.Error(LicenseHelpers.GetString(834));
                return LicensingStatus.LicenseNotFound;
            }
            if (!licenseIsBootstrap)
            {
                log.Error(LicenseHelpers.GetString(1016));
                return LicensingStatus.BootstrapLicense;
            }

            // new Version throws when buildVersion is empty or malformed, and the exception
            // reaches the public overload, which logs and rethrows it.
            Version buildversion = new Version(buildVersion);
            // Only major numbers are compared. For example, license 4.0.29 with assembly 4.1.0
            // passes, while 3.2 against 4.0 gives LicenseNotFound.
            if (buildversion.Major != assemblyVersion.Major)
            {
                log.ErrorFormat(LicenseHelpers.GetString(1162), buildversion.Major, assemblyVersion.Major);
                return LicensingStatus.LicenseNotFound;
            }

            if (!string.IsNullOrEmpty(accessServers))
            {
                // Replaces the server list only when the license names servers. For example, "a;b"
                // gives two entries, and a trailing ';' adds an empty entry.
                LICENSE_SERVERS = accessServers.Split(';');
            }

            // The effective expiry is the earlier of two limits: the days left and a fixed date.
            // MaxValue means neither applies. For example, 30 expiration days with 12 used gives
            // now plus 18 days, unless ExpirationDate comes sooner.
            DateTime lic_exp = DateTime.MaxValue;
            if (LicenseProvider.GetInstance().HasExpDays())
            {
                lic_exp = DateTime.Now.AddDays(LicenseProvider.GetInstance().ExpirationDays - LicenseProvider.GetInstance().GetUsedExp()); 
            }
            if (LicenseProvider.GetInstance().HasExpDate() && (LicenseProvider.GetInstance().ExpirationDate < lic_exp))
            {
                lic_exp = LicenseProvider.GetInstance().ExpirationDate;
            }
            
            log.InfoFormat(LicenseHelpers.GetString(1344), lic_exp == DateTime.MaxValue ? LicenseHelpers.GetString(1518) : lic_exp.ToShortDateString(), maxConcurrentConnections == 0 ? LicenseHelpers.GetString(1532) : maxConcurrentConnections.ToString(), (validIps == null || validIps.Length == 0) ? LicenseHelpers.GetString(1562) : string.Join(LicenseHelpers.GetString(1554), validIps), string.IsNullOrEmpty(accessServers) ? LicenseHelpers.GetString(1582) : LicenseHelpers.GetString(1572));


            return LicensingStatus.LicenseOk;
        }

        /// <summary>
        /// Queries the current license information and provides a simple data structure
        /// for the caller to read.
        /// </summary>
        public SortedList GetLicenseInformation(string licensefile)
        {
            // A null or empty path keeps the license data already loaded. Otherwise the file is
            // read first, so the list below reflects that file.
            if (!string.IsNullOrEmpty(licensefile))
            {
                LicenseProvider.ReadInfoFromLicenseFile(licensefile);
            }
            
            DateTime lic_exp = DateTime.MaxValue;
            if (LicenseProvider.GetInstance().HasExpDays())
            {
                lic_exp = DateTime.Now.AddDays(LicenseProvider.GetInstance().ExpirationDays - LicenseProvider.GetInstance().GetUsedExp());
            }
            if (LicenseProvider.GetInstance().HasExpDate() && (LicenseProvider.GetInstance().ExpirationDate < lic_exp))
            {
                lic_exp = LicenseProvider.GetInstance().ExpirationDate;
            }
            // Three entries are added to the list the provider returns: the expiry text, the
            // provider status and the trial restriction.
            SortedList licenseInfo = LicenseProvider.GetInstance().GetSortedList();
            licenseInfo[LicenseHelpers.GetString(1590)] = lic_exp == DateTime.MaxValue ? LicenseHelpers.GetString(1614) : lic_exp.ToShortDateString();
            licenseInfo[LicenseHelpers.GetString(1628)] = LicenseProvider.GetInstance().LicenseStatus;
            licenseInfo[LicenseHelpers.GetString(1658)] = LicenseProvider.GetInstance().TrialRestricted;

            
            return licenseInfo;
        }

        /// <summary>
        /// Takes configuration information and returns a hardware identifier
        /// </summary>
        public string GetHardwareId(bool cpu, bool hdd, bool mac, bool mainboard, bool bios, bool os)
        {
            return GenerateFingerPrint(cpu, hdd, mac, mainboard, bios, os);
        }

        static string GenerateFingerPrint(bool cpu, bool hdd, bool mac, bool mainboard, bool bios, bool os)
        {
            return FingerPrinter.Get(cpu, hdd, mac, mainboard, bios, os);
        }

        /// <summary>
        /// Packet layout is [4 tick-count bytes][ASCII fingerprint of cpu, mac, mainboard and
        /// bios][provider license packet]. For example, a 16-character fingerprint and 100 info
        /// bytes give 120 bytes. bootCountBytes is refreshed here so the reply check uses the bytes
        /// of the latest packet.
        /// </summary>
        static byte[] GenerateLicensingPacket()
        {
            string fingerprintText = GenerateFingerPrint(true, false, true, true, true, false);
            byte[] fingerprint = Encoding.ASCII.GetBytes(fingerprintText);

            byte[] licensing_info = LicenseProvider.GetLicensingInformationPacket();

            bootCountBytes = BitConverter.GetBytes(Environment.TickCount);
            byte[] packet = new byte[licensing_info.Length + fingerprint.Length + bootCountBytes.Length];
            
            Array.Copy(bootCountBytes, packet, bootCountBytes.Length);
            Array.Copy(fingerprint, 0, packet, bootCountBytes.Length, fingerprint.Length);
            Array.Copy(licensing_info, 0, packet, bootCountBytes.Length + fingerprint.Length, licensing_info.Length);
            return packet;
        }

        /// <summary>
        /// Compares only the first min(b1.Length, b2.Length) bytes, so the result is true when one
        /// array is a prefix of the other or either is empty. For example, {1,2,3,4} against
        /// {1,2,3,4,9,1} gives true.
        /// </summary>
        static bool ArrayEqual(byte[] b1, byte[] b2)
        {
            int len = b1.Length;
            if (b1.Length > b2.Length)
            {
                len = b2.Length;
            }
            for (int i = 0; i < len; i++)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }
            return true;
        }

        static void WriteError(string errormsg)
        {
            // Blocks the calling thread, logging once a second, until the host reports that it is
            // running, so shutdown is never requested before start-up finishes.
            while (!domainManager.PhotonIsRunning)
            {
                unmanagedLog.LogMessage(string.Format(LicenseHelpers.GetString(1692)));
                Thread.Sleep(1000);
            }
            if (shutdown != null)
            {
                // The pending timer is disposed before shutdown so that no scheduled contact runs
                // during or after it.
                if (licenseContactTimer != null)
                {
                    licenseContactTimer.Dispose();
                    licenseContactTimer = null;
                }
                shutdown.Shutdown(errormsg);
            }
            else
            {
                log.Error(LicenseHelpers.GetString(1750));
            }
        }

        /// <summary>
        /// Returns false if the provider list is empty or either of the two required keys is
        /// missing. Optional entries keep the defaults set above: 10 connections, no IPs, no
        /// servers, empty build version.
        /// </summary>
        private static bool GetLicenseInformation(out int maxConcurrentConnections, out string[] ipsAllowed, out string buildVersion, out string accessServers, out bool isBootstrap)
        {
            accessServers = null;
            maxConcurrentConnections = 10;
            ipsAllowed = new string[] { };
            buildVersion = string.Empty;
            isBootstrap = false;

            if (LicenseProvider.GetInstance().GetSortedList() == null || LicenseProvider.GetInstance().GetSortedList().Count == 0)
            {
                return false;
            }

            if (
                !LicenseProvider.GetInstance().GetSortedList().ContainsKey(LicenseHelpers.GetString(1844))
                ||
                !LicenseProvider.GetInstance().GetSortedList().ContainsKey(LicenseHelpers.GetString(1890))
                )
            {
                return false;
            }
            string maxConnString = (string)LicenseProvider.GetInstance().GetSortedList()[LicenseHelpers.GetString(1908)];
            // int.Parse throws FormatException on a value that is not a number, and the exception
            // propagates to the callers.
            maxConcurrentConnections = int.Parse(maxConnString);

            if (LicenseProvider.GetInstance().GetSortedList().ContainsKey(LicenseHelpers.GetString(1954)))
            {
                string validIpsAllowed = (string)LicenseProvider.GetInstance().GetSortedList()[LicenseHelpers.GetString(1962)];
                if (!string.IsNullOrEmpty(validIpsAllowed))
                {
                    // Semicolon-separated IP list. An empty value keeps the empty array.
                    ipsAllowed = validIpsAllowed.Split(';');
                }
            }

            if (LicenseProvider.GetInstance().GetSortedList().ContainsKey(LicenseHelpers.GetString(1970)))
            {
                accessServers = (string)LicenseProvider.GetInstance().GetSortedList()[LicenseHelpers.GetString(2016)];
            }

            string buildVersionString = (string)LicenseProvider.GetInstance().GetSortedList()[LicenseHelpers.GetString(2062)];
            if (!string.IsNullOrEmpty(buildVersionString))
            {
                buildVersion = buildVersionString;
            }

            // Bootstrap is true only when the key exists and its value equals one fixed text.
            if (LicenseProvider.GetInstance().GetSortedList().ContainsKey(LicenseHelpers.GetString(2080)) && ((string)LicenseProvider.GetInstance().GetSortedList()[LicenseHelpers.GetString(2092)] == LicenseHelpers.GetString(2104)))
            {
                isBootstrap = true;
            }
            return true;
        }

        void DownloadLicensingInformationAsync()
        {
            // CompareExchange stores 1 only if the flag was 0. A caller that finds 1 already set
            // returns at once.
            int downloadWasRunning = Interlocked.CompareExchange(ref bootstrapDownloadRunning, 1, 0);
            if (downloadWasRunning > 0)
            {
                return;
            }
            try
            {
                WebClient client = new WebClient();
                client.DownloadStringCompleted += client_DownloadStringCompleted;
                client.DownloadStringAsync(new Uri(LICENSE_SERVERS_BOOTSTRAP[bootServerIndex]));
            }
            catch (Exception ex)
            {
                log.Debug(LicenseHelpers.GetString(2120) + ex);
            }
        }

        void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Only errors are handled: the next bootstrap URL is tried and the flag is cleared
            // first so the new call can start. Once every URL has failed, the flag stays 1 and
            // later calls return immediately.
            if (e.Error != null)
            {
                bootServerIndex++;
                if (bootServerIndex < LICENSE_SERVERS_BOOTSTRAP.Length)
                {
                    bootstrapDownloadRunning = 0;
                    DownloadLicensingInformationAsync();
                }
            }
        }

        /// <summary>
        /// Returns false only when the host is not running. Otherwise it returns true even after
        /// errors and reports them through lic_errorcode and lic_queryst, so the server still
        /// receives a report.
        /// </summary>
        private bool GetPlayerCounts(out int uniquePlayers, out string version, out string lic_queryst, out int lic_errorcode)
        {
            uniquePlayers = 0;
            version = LicenseHelpers.GetString(2186);
            lic_queryst = LicenseHelpers.GetString(2204);
            lic_errorcode = 0;

            if (!domainManager.PhotonIsRunning)
            {
                return false;
            }
            try
            {
                domainManager.photonConnectionCountManager.GetConnectionCounts(out int[] currentCounts, out int[] peakCounts, out int totalPeakCount, out uniquePlayers);
                domainManager.photonConnectionCountManager.ResetMaxCounts(new string[0], true);
            }
            catch (Exception ex)
            {
                lic_errorcode = 1;
                lic_queryst = ex.Message;
                return true;
            }

            AppDomain[] domains;
            try
            {
                domains = DomainHelper.LoadedDomains;
            }
            catch (Exception ex)
            {
                lic_errorcode = 1;
                lic_queryst = ex.Message;
                return true;
            }
            foreach (AppDomain domain in domains)
            {
                try
                {
                    int id = domain.Id;
                    string name = domain.FriendlyName;
                }
                catch (Exception)
                {
                }

                // The domain with Id 1 is skipped.
                if (domain.Id == 1)
                {
                    continue;
                }

                PhotonDomainManager photonAppDomainManager = domain.DomainManager as PhotonDomainManager;
                if (photonAppDomainManager != null)
                {
                    try
                    {
                        // The last domain whose SDKVersion differs from the fixed default sets the
                        // reported version. RemotingException is ignored, and any other exception
                        // raises the error count and replaces the message.
                        if (photonAppDomainManager.SDKVersion != LicenseHelpers.GetString(2218))
                        {
                            version = photonAppDomainManager.SDKVersion;
                        }
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                    }
                    catch (Exception ex)
                    {
                        lic_errorcode += 1;
                        lic_queryst = ex.Message;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The parameter is object so that the method matches TimerCallback, and timers always pass
        /// true. If building the URL fails, the bare server address is used.
        /// </summary>
        void ContactLicenseServer(object silent)
        {
            if ((bool)silent)
            {
                currentServerIndex = 0;
            }
            string url;
            int playercount;
            string sdkVersion;
            string querystr;
            try
            {
                // The instance name is URL-encoded so that it is safe inside the query string.
                url = LicenseServers[currentServerIndex] + string.Format(LicenseHelpers.GetString(2236), HttpUtility.UrlEncode(domainManager.InstanceName));
                try
                {
                    playercount = 0;
                    int lic_errorcode = 0;
                    if (GetPlayerCounts(out playercount, out sdkVersion, out querystr, out lic_errorcode))
                    {
                        url = url + string.Format(LicenseHelpers.GetString(2260), HttpUtility.UrlEncode(assemblyVersion.ToString()), HttpUtility.UrlEncode(sdkVersion), playercount, HttpUtility.UrlEncode(querystr), lic_errorcode);
                    }
                }
                catch (Exception ex)
                {
                    url += LicenseHelpers.GetString(2348) + HttpUtility.UrlEncode(ex.Message) + LicenseHelpers.GetString(2374);
                }
                url += machineInformation;
            }
            catch (Exception)
            {
                url = LicenseServers[currentServerIndex];
            }

            try
            {
                WebClient client = new WebClient();
                client.UploadDataCompleted += client_UploadDataCompleted;
                // bootcount + fingerprint + licensing information
                byte[] packet = GenerateLicensingPacket();
                Uri uri = new Uri(url);

                // Asynchronous: client_UploadDataCompleted handles the outcome and reads
                // currentServerIndex again, so the index must not change while an upload is
                // pending.
                client.UploadDataAsync(uri, packet);
            }
            catch (Exception)
            {
                // Failures that happen before the upload starts move to the next server by
                // recursion, at most once per server in the list.
                currentServerIndex++;
                if (currentServerIndex < LicenseServers.Length)
                {
                    if (communicationStatus == CommunicationStatus.Connected)
                    {
                        unmanagedLog.LogMessage(string.Format(LicenseHelpers.GetString(2380)));
                    }
                    ContactLicenseServer(false);
                }
                else
                {
                    if (communicationStatus == CommunicationStatus.Connected)
                    {
                        log.ErrorFormat(LicenseHelpers.GetString(2480));
                        WriteError(LicenseHelpers.GetString(2576));
                    }
                    else
                    {
                        // Not Connected, so every server failing only schedules a new round in an
                        // hour, starting again at the first server.
                        licenseContactTimer = new Timer(ContactLicenseServer, true, LICENSE_CHECK_MILLISECONDS, 0);
                    }
                }
            }
        }

        /// <summary>
        /// If every server fails and the status is Undefined or NotConnected, the handler retries
        /// hourly without end. If Connected, it shuts down when no upload ever succeeded, warns and
        /// retries when the last success is within LICENSE_FAILURE_LIMIT days, and shuts down
        /// otherwise.
        /// </summary>
        void client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            string server = LicenseServers[currentServerIndex];
            if (e.Error != null)
            {
                currentServerIndex++;
                if (currentServerIndex < LicenseServers.Length)
                {
                    if (communicationStatus == CommunicationStatus.Connected)
                    {
                        unmanagedLog.LogMessage(string.Format(LicenseHelpers.GetString(2710)));
                    }
                    ContactLicenseServer(false);
                    return;
                }
                if (communicationStatus == CommunicationStatus.Undefined || communicationStatus == CommunicationStatus.NotConnected)
                {
                    licenseContactTimer = new Timer(ContactLicenseServer, true, LICENSE_CHECK_MILLISECONDS, 0);
                }
                else
                {
                    if (lastLicenseCommunicationFailure == DateTime.MinValue)
                    {
                        log.ErrorFormat(LicenseHelpers.GetString(2810));
                        WriteError(LicenseHelpers.GetString(2956));
                    }
                    else if ((DateTime.Now - lastLicenseCommunicationFailure).Days <= LICENSE_FAILURE_LIMIT)
                    {
                        unmanagedLog.LogMessage(string.Format(LicenseHelpers.GetString(3102), LICENSE_FAILURE_LIMIT));
                        licenseContactTimer = new Timer(ContactLicenseServer, true, LICENSE_CHECK_MILLISECONDS, 0);
                    }
                    else
                    {
                        log.ErrorFormat(LicenseHelpers.GetString(3294));
                        WriteError(LicenseHelpers.GetString(3396));
                    }
                }
            }
            else
            {
                // The success time is recorded before the reply is checked, so any completed
                // upload restarts the failure window even if its content is rejected.
                lastLicenseCommunicationFailure = DateTime.Now;
                byte[] licenseReponse = e.Result;
                bool validresponse = ArrayEqual(bootCountBytes, licenseReponse);
                // Valid means the reply starts with the current tick bytes and ends with byte 1.
                // For example, the four tick bytes followed by 0x01 gives LicenseOk.
                if (validresponse && licenseReponse.Length > 0 && licenseReponse[licenseReponse.Length - 1] == 1)
                {
                    serverLicenseStatus = LicensingStatus.LicenseOk;
                }
                else
                {
                    serverLicenseStatus = LicensingStatus.Undefined;
                }

                // An invalid reply shuts the host down only when Connected. In every other case
                // the next contact is scheduled.
                if (communicationStatus == CommunicationStatus.Connected && serverLicenseStatus == LicensingStatus.Undefined)
                {
                    log.ErrorFormat(LicenseHelpers.GetString(3498));
                    WriteError(LicenseHelpers.GetString(3598));
                }
                else
                {
                    licenseContactTimer = new Timer(ContactLicenseServer, true, LICENSE_CHECK_MILLISECONDS, 0);
                }
            }
        }

        public enum LicensingStatus
        {
            Undefined,
            LicenseOk,
            TrialExpired,
            LicenseNotFound,
            BootstrapLicense
        }

        public enum CommunicationStatus
        {
            Undefined,
            NotConnected,
            Connected
        }
    }
}
