using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HardwareIdHelper;
using LicenseModels;
using Licensing2;
using LicenseStrings;

namespace LicenseContext
{
    /// <summary>
    /// Holds the process's one licence state and reads licence files into it. A licence file is
    /// UTF-8 text with one name=value setting a line; its Signature line is the Base64 RSA
    /// signature (SHA-256) of the other setting lines, each ended by a line feed.
    /// </summary>
    internal static class LicenseProvider
    {
        public const string LicenseFileName = "license.txt";
        public const string SignatureSetting = "Signature";
        public const string ExpirationDateSetting = "ExpirationDate";
        public const string ExpirationDaysSetting = "ExpirationDays";
        public const string IssueDateSetting = "IssueDate";
        public const string TrialSetting = "Trial";
        private static readonly object SyncRoot = new object();
        private static LicenseState state;
        private static byte[] licenseBytes = new byte[0];

        /// <summary>
        /// Made on first use: the stored hardware ID, or one computed and stored when none is,
        /// then the licence file beside this assembly.
        /// </summary>
        public static LicenseState GetLicenseState()
        {
            lock (SyncRoot)
            {
                if (state == null)
                {
                    state = new LicenseState();
                    string hardwareId = state.LoadStoredHardwareId();
                    if (string.IsNullOrEmpty(hardwareId))
                    {
                        hardwareId = FingerPrinter.Get(true, false, true, true, true, false);
                        state.SaveHardwareId(hardwareId);
                    }
                    state.HardwareID = hardwareId;
                    ReadInfoFromLicenseFile(Path.Combine(Path.GetDirectoryName(LicenseHelpers.GetAssemblyLocation(typeof(LicenseProvider).Assembly)), LicenseFileName));
                }
                return state;
            }
        }

        public static LicenseState GetInstance()
        {
            return GetLicenseState();
        }

        /// <summary>
        /// Missing when the file is absent, unreadable or does not verify against the product key
        /// (its settings are still listed); for one that verified, Expired past its date or days,
        /// Trial for a trial licence, else Licensed.
        /// </summary>
        public static void ReadInfoFromLicenseFile(string path)
        {
            lock (SyncRoot)
            {
                LicenseState current = GetLicenseState();
                var settings = new SortedList();
                current.SettingsList = settings;
                current.LicenseStatus = LicenseStatusCode.Missing;
                licenseBytes = new byte[0];
                try
                {
                    licenseBytes = File.ReadAllBytes(path);
                    var signed = new StringBuilder();
                    string signature = null;
                    foreach (string line in Encoding.UTF8.GetString(licenseBytes).Split('\n'))
                    {
                        string setting = line.TrimEnd('\r');
                        int split = setting.IndexOf('=');
                        if (split <= 0)
                        {
                            continue;
                        }
                        if (setting.Substring(0, split) == SignatureSetting)
                        {
                            signature = setting.Substring(split + 1);
                            continue;
                        }
                        settings[setting.Substring(0, split)] = setting.Substring(split + 1);
                        signed.Append(setting).Append('\n');
                    }
                    using (RSA rsa = RSA.Create())
                    {
                        rsa.FromXmlString(current.ProductKey);
                        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed.ToString()), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        {
                            return;
                        }
                    }
                    current.ExpirationDate = settings.ContainsKey(ExpirationDateSetting) ? DateTime.Parse((string)settings[ExpirationDateSetting], CultureInfo.InvariantCulture) : DateTime.MaxValue;
                    current.ExpirationDays = settings.ContainsKey(ExpirationDaysSetting) ? int.Parse((string)settings[ExpirationDaysSetting], CultureInfo.InvariantCulture) : 0;
                    bool trial;
                    current.TrialRestricted = bool.TryParse((string)settings[TrialSetting], out trial) && trial;
                    if ((current.HasExpDate() && current.ExpirationDate < DateTime.Now) || (current.HasExpDays() && current.GetUsedExp() >= current.ExpirationDays))
                    {
                        current.LicenseStatus = LicenseStatusCode.Expired;
                    }
                    else
                    {
                        current.LicenseStatus = trial ? LicenseStatusCode.Trial : LicenseStatusCode.Licensed;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The licence file's bytes as read; empty when there is none.
        /// </summary>
        public static byte[] GetLicensingInformationPacket()
        {
            lock (SyncRoot)
            {
                GetLicenseState();
                return licenseBytes;
            }
        }
    }
}
