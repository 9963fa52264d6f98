/*
 * Holds one licence's state in plain settable fields and persists its hardware ID outside the
 * process. The ID lives in up to three copies of an encrypted LicenseKeyProvider.LicenseRecord: a
 * registry key under the local-machine or current-user hive, a file beside the running assembly,
 * and a file under the common application data folder. LoadStoredHardwareId keeps the copy with
 * the highest Revision. SaveHardwareId picks a record the same way, replaces only its HardwareId
 * and writes it back to all three places. Both work under LicenseKeyProvider.SyncRoot after
 * EnsureLoaded and swallow failures.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using LicenseModels;
using ServerModels;
using Licensing3;
using LicenseStrings;

namespace Licensing2 {
    internal class LicenseState {
        /// <summary>
        /// DateTime.MaxValue here means the licence has no expiry date, as HasExpDate tests.
        /// </summary>
        private DateTime expirationDate;
        private bool registered;
        private bool trialExpired;
        /// <summary>
        /// A positive value means a day limit is set, as HasExpDays tests.
        /// </summary>
        private int expirationDays;
        private int currentExpirationDays;
        private int executions;
        private int remainingDays;
        private int runtimeLimit;
        private bool isBlocked;
        private bool isLocked;
        private int runtime;
        private bool isStale;
        private int globalTime;
        private int instanceCount;
        private int instances;
        private bool isInitialized;
        private bool isValidated;
        private bool isPersisted;
        private string hardwareId;
        /// <summary>
        /// Keyed settings. GetUsedExp reads the issue date from here and casts the entry to string.
        /// </summary>
        private SortedList settingsList;
        private LicenseStatusCode licenseStatus;
        private LicenseStatusCode pendingLicenseStatus;
        private LicenseStatusCode trialLicenseStatus;
        private ServerStatusCode serverStatus;
        private bool activated;
        private string licenseServer;
        private bool floatingLicense;
        private string productKey;
        private bool isSynced;
        private bool isServerChecked;
        private bool isOfflineAllowed;
        private bool isUpgraded;
        private bool isExtended;
        private bool isMigrated;
        private bool trialRestricted;

        /// <summary>
        /// A new instance has an expiry of the current time, so HasExpDate is true until
        /// expirationDate is set to DateTime.MaxValue.
        /// </summary>
        internal LicenseState()
        {
            expirationDate = DateTime.Now;
            // The default ID is only a starting value. Stored copies are not read here, so
            // LoadStoredHardwareId must be called separately.
            hardwareId = LicenseKeyProvider.RegistryPaths.DefaultHardwareId;
            settingsList = new SortedList();
            licenseServer = LicenseHelpers.DecryptString(16870);
            productKey = LicenseHelpers.DecryptString(16888);
        }

        public string ProductKey
        {
            get { return productKey; }
            set { productKey = value; }
        }

        public LicenseStatusCode LicenseStatus
        {
            get { return licenseStatus; }
            set { licenseStatus = value; }
        }

        public LicenseStatusCode PendingLicenseStatus
        {
            get { return pendingLicenseStatus; }
            set { pendingLicenseStatus = value; }
        }

        public LicenseStatusCode TrialLicenseStatus
        {
            get { return trialLicenseStatus; }
            set { trialLicenseStatus = value; }
        }

        public ServerStatusCode ServerStatus
        {
            get { return serverStatus; }
            set { serverStatus = value; }
        }

        public bool Activated
        {
            get { return activated; }
            set { activated = value; }
        }

        public bool FloatingLicense
        {
            get { return floatingLicense; }
            set { floatingLicense = value; }
        }

        public string LicenseServer
        {
            get { return licenseServer; }
            set { licenseServer = value; }
        }

        public DateTime ExpirationDate
        {
            get { return expirationDate; }
            set { expirationDate = value; }
        }

        public bool Registered
        {
            get { return registered; }
            set { registered = value; }
        }

        public bool TrialExpired
        {
            get { return trialExpired; }
            set { trialExpired = value; }
        }

        public int ExpirationDays
        {
            get { return expirationDays; }
            set { expirationDays = value; }
        }

        public int CurrentExpirationDays
        {
            get { return currentExpirationDays; }
            set { currentExpirationDays = value; }
        }

        public int Executions
        {
            get { return executions; }
            set { executions = value; }
        }

        public int RuntimeLimit
        {
            get { return runtimeLimit; }
            set { runtimeLimit = value; }
        }

        public bool IsBlocked
        {
            get { return isBlocked; }
            set { isBlocked = value; }
        }

        public bool IsLocked
        {
            get { return isLocked; }
            set { isLocked = value; }
        }

        public int Runtime
        {
            get { return runtime; }
            set { runtime = value; }
        }

        public bool IsStale
        {
            get { return isStale; }
            set { isStale = value; }
        }

        public int GlobalTime
        {
            get { return globalTime; }
            set { globalTime = value; }
        }

        public int InstanceCount
        {
            get { return instanceCount; }
            set { instanceCount = value; }
        }

        public int Instances
        {
            get { return instances; }
            set { instances = value; }
        }

        public bool IsInitialized
        {
            get { return isInitialized; }
            set { isInitialized = value; }
        }

        public bool IsValidated
        {
            get { return isValidated; }
            set { isValidated = value; }
        }

        /// <summary>
        /// Returns the HardwareId of the highest-Revision stored record. If no copy loads, it
        /// returns the ID of a freshly constructed record. If anything outside the per-source
        /// blocks throws, it returns an empty string.
        /// </summary>
        public string LoadStoredHardwareId()
        {
            try {
                // The lock keeps this read from interleaving with SaveHardwareId, which rewrites
                // the same three sources.
                lock (LicenseKeyProvider.SyncRoot) {
                    // Called before any path, cipher key or salt is taken from LicenseKeyProvider
                    // in this block.
                    LicenseKeyProvider.EnsureLoaded();
                    LicenseKeyProvider.LicenseRecord newest = null;

                    try {
                        string subKey = LicenseKeyProvider.ProductPath + LicenseHelpers.DecryptString(16906);
                        // The hive is chosen by UseLocalMachine, so the machine-wide and per-user
                        // stores are never both consulted.
                        RegistryKey root = LicenseKeyProvider.UseLocalMachine() ? Registry.LocalMachine : Registry.CurrentUser;
                        // OpenSubKey returns null for a missing key, so the secondary root is
                        // tried only when the primary key is absent.
                        RegistryKey key = root.OpenSubKey(LicenseKeyProvider.RegistryPaths.PrimaryRoot + subKey, false)
                            ?? root.OpenSubKey(LicenseKeyProvider.RegistryPaths.SecondaryRoot + subKey, false);
                        if (key != null) {
                            var fromRegistry = new LicenseKeyProvider.LicenseRecord();
                            fromRegistry.Load((string)key.GetValue(LicenseHelpers.DecryptString(16912)), LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
                            // The comparison is strict, so on equal Revision the earlier source
                            // wins: registry, then app folder, then shared data. For example,
                            // revisions 3, 3 and 5 pick the shared file, while 3, 3 and 3 pick the
                            // registry.
                            if (newest == null || fromRegistry.Revision > newest.Revision) {
                                newest = fromRegistry;
                            }
                        }
                    } catch {
                    }

                    try {
                        string location = LicenseHelpers.GetAssemblyLocation(GetType().Assembly);
                        // An empty location skips the app-folder copy.
                        if (location.Length > 0 && File.Exists(location)) {
                            var fromAppFolder = new LicenseKeyProvider.LicenseRecord();
                            fromAppFolder.Load(LicenseKeyProvider.ReadFromDirectory(Path.GetDirectoryName(location), LicenseKeyProvider.FileName), LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
                            if (newest == null || fromAppFolder.Revision > newest.Revision) {
                                newest = fromAppFolder;
                            }
                        }
                    } catch {
                    }

                    try {
                        // The path is built by plain concatenation, not Path.Combine, so any
                        // separator has to come from DataFolder.
                        string sharedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + LicenseKeyProvider.RegistryPaths.DataFolder + LicenseKeyProvider.FileName;
                        if (File.Exists(sharedPath)) {
                            var fromSharedData = new LicenseKeyProvider.LicenseRecord();
                            // The shared copy is stored as UTF-16 bytes (Encoding.Unicode),
                            // matching how SaveHardwareId writes it.
                            fromSharedData.Load(Encoding.Unicode.GetString(LicenseKeyProvider.ReadAllBytes(sharedPath)), LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
                            if (newest == null || fromSharedData.Revision > newest.Revision) {
                                newest = fromSharedData;
                            }
                        }
                    } catch {
                    }

                    // With no copy loaded, the result is whatever a new LicenseRecord holds as its
                    // HardwareId.
                    if (newest == null) {
                        newest = new LicenseKeyProvider.LicenseRecord();
                    }
                    return newest.HardwareId;
                }
            } catch {
            }

            return "";
        }

        /// <summary>
        /// Replaces the HardwareId in the newest stored record and writes that record back to the
        /// registry, the assembly's folder and common application data. Other fields of the chosen
        /// record carry over unchanged. Does not update the in-memory HardwareID property.
        /// </summary>
        public void SaveHardwareId(string hardwareId)
        {
            // When feature 108 is not enabled, nothing is read or written.
            if (!LicenseHelpers.IsFeatureEnabled(108))
            {
                return;
            }

            try
            {
                lock (LicenseKeyProvider.SyncRoot)
                {
                    LicenseKeyProvider.EnsureLoaded();
                    // This block repeats the highest-Revision selection from
                    // LicenseStoredHardwareId's logic in LoadStoredHardwareId, so existing record
                    // contents survive the rewrite. Its registry subkey and value name come from
                    // separate DecryptString lookups.
                    LicenseKeyProvider.LicenseRecord record = null;

                    try
                    {
                        string subKey = LicenseKeyProvider.ProductPath + LicenseHelpers.DecryptString(16918);
                        RegistryKey root = LicenseKeyProvider.UseLocalMachine() ? Registry.LocalMachine : Registry.CurrentUser;
                        RegistryKey key = root.OpenSubKey(LicenseKeyProvider.RegistryPaths.PrimaryRoot + subKey, false)
                            ?? root.OpenSubKey(LicenseKeyProvider.RegistryPaths.SecondaryRoot + subKey, false);
                        if (key != null)
                        {
                            var fromRegistry = new LicenseKeyProvider.LicenseRecord();
                            fromRegistry.Load((string)key.GetValue(LicenseHelpers.DecryptString(16924)), LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
                            if (record == null || fromRegistry.Revision > record.Revision)
                            {
                                record = fromRegistry;
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        string location = LicenseHelpers.GetAssemblyLocation(GetType().Assembly);
                        if (location.Length > 0 && File.Exists(location))
                        {
                            var fromAppFolder = new LicenseKeyProvider.LicenseRecord();
                            fromAppFolder.Load(LicenseKeyProvider.ReadFromDirectory(Path.GetDirectoryName(location), LicenseKeyProvider.FileName), LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
                            if (record == null || fromAppFolder.Revision > record.Revision)
                            {
                                record = fromAppFolder;
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        string sharedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + LicenseKeyProvider.RegistryPaths.DataFolder + LicenseKeyProvider.FileName;
                        if (File.Exists(sharedPath))
                        {
                            var fromSharedData = new LicenseKeyProvider.LicenseRecord();
                            fromSharedData.Load(Encoding.Unicode.GetString(LicenseKeyProvider.ReadAllBytes(sharedPath)), LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
                            if (record == null || fromSharedData.Revision > record.Revision)
                            {
                                record = fromSharedData;
                            }
                        }
                    }
                    catch
                    {
                    }

                    // If no copy could be read, a new record is written, holding only what a fresh
                    // LicenseRecord carries plus this ID.
                    if (record == null)
                    {
                        record = new LicenseKeyProvider.LicenseRecord();
                    }
                    // HardwareId is the only field changed, and the Revision is left as read.
                    record.HardwareId = hardwareId;

                    try
                    {
                        // Writes always go under PrimaryRoot, even when the record was read from
                        // SecondaryRoot.
                        string keyPath = LicenseKeyProvider.RegistryPaths.PrimaryRoot + LicenseKeyProvider.ProductPath + LicenseHelpers.DecryptString(16930);
                        RegistryKey root = LicenseKeyProvider.UseLocalMachine() ? Registry.LocalMachine : Registry.CurrentUser;
                        RegistryKey key = root.OpenSubKey(keyPath, false);
                        if (key == null)
                        {
                            // The key is created if missing. The handle from CreateSubKey is then
                            // replaced by the next line's reopen.
                            key = root.CreateSubKey(keyPath);
                        }
                        // The earlier OpenSubKey call passed false, which gives a read-only
                        // handle, so the key is reopened with write access before SetValue.
                        key = root.OpenSubKey(keyPath, true);
                        if (key != null)
                        {
                            key.SetValue(LicenseHelpers.DecryptString(16936), record.Serialize(LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt));
                            key.Close();
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        string location = LicenseHelpers.GetAssemblyLocation(GetType().Assembly);
                        // The app-folder copy is written only when the assembly file itself
                        // exists.
                        if (location.Length > 0 && File.Exists(location))
                        {
                            LicenseKeyProvider.WriteToDirectory(Path.GetDirectoryName(location), LicenseKeyProvider.FileName, record.Serialize(LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt));
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        string sharedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + LicenseKeyProvider.RegistryPaths.DataFolder + LicenseKeyProvider.FileName;
                        // FileMode.Create truncates an existing file or creates a new one. If the
                        // data folder does not exist the constructor throws, and that copy is
                        // silently skipped.
                        using (var stream = new FileStream(sharedPath, FileMode.Create, FileAccess.ReadWrite))
                        {
                            // Written as UTF-16, the same encoding the read path decodes with.
                            byte[] content = Encoding.Unicode.GetBytes(record.Serialize(LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt));
                            stream.Write(content, 0, content.Length);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        public bool IsPersisted
        {
            get { return isPersisted; }
            set { isPersisted = value; }
        }

        /// <summary>
        /// Held in memory only. Neither LoadStoredHardwareId nor SaveHardwareId reads or sets this
        /// field.
        /// </summary>
        public string HardwareID
        {
            get { return hardwareId; }
            set { hardwareId = value; }
        }

        public SortedList SettingsList
        {
            get { return settingsList; }
            set { settingsList = value; }
        }

        public bool IsSynced
        {
            get { return isSynced; }
            set { isSynced = value; }
        }

        public bool IsServerChecked
        {
            get { return isServerChecked; }
            set { isServerChecked = value; }
        }

        public bool IsOfflineAllowed
        {
            get { return isOfflineAllowed; }
            set { isOfflineAllowed = value; }
        }

        public bool IsUpgraded
        {
            get { return isUpgraded; }
            set { isUpgraded = value; }
        }

        public bool IsExtended
        {
            get { return isExtended; }
            set { isExtended = value; }
        }

        public bool IsMigrated
        {
            get { return isMigrated; }
            set { isMigrated = value; }
        }

        public bool TrialRestricted
        {
            get { return trialRestricted; }
            set { trialRestricted = value; }
        }

        public int RemainingDays
        {
            get { return remainingDays; }
            set { remainingDays = value; }
        }

        /// <summary>
        /// Example: 30 gives true, while 0 or a negative count gives false.
        /// </summary>
        public bool HasExpDays()
        {
            return expirationDays > 0;
        }

        /// <summary>
        /// The days of ExpirationDays used so far, counted from the licence's issue date; none when
        /// the licence gives no issue date.
        /// </summary>
        public int GetUsedExp()
        {
            // The issue date is parsed with the invariant culture, and TimeSpan.Days truncates to
            // whole days. An issue date 10 days and 20 hours ago gives 10, and a future date gives
            // a negative count. A missing entry (the SortedList indexer returns null) or
            // unparsable text gives 0.
            DateTime issued;
            return DateTime.TryParse((string)settingsList[LicenseContext.LicenseProvider.IssueDateSetting], CultureInfo.InvariantCulture, DateTimeStyles.None, out issued) ? (DateTime.Now - issued).Days : 0;
        }

        public bool HasExpDate()
        {
            // Only the exact DateTime.MaxValue counts as "no expiry date". Any other value,
            // including the constructor's default of the current time, returns true.
            return expirationDate != DateTime.MaxValue;
        }

        /// <summary>
        /// Returns the same SortedList instance that SettingsList exposes, so callers that change
        /// it change this state directly.
        /// </summary>
        public SortedList GetSortedList()
        {
            return settingsList;
        }
    }
}
