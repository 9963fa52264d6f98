/*
 * These tests cover the hardware ID stored in three places (registry, application folder and
 * shared data folder) and the fingerprint behind it. They overwrite real machine stores. Dispose
 * puts the same revision-0 record with the process's own ID into all three, so later tests and
 * later runs read back that ID. Records are made with LicenseRecord.Serialize under the same
 * cipher key and salt that LicenseState reads them with.
 */
using System;
using System.IO;
using System.Text;
using HardwareIdHelper;
using LicenseContext;
using Licensing2;
using Licensing3;
using LicenseStrings;
using Microsoft.Win32;
using Xunit;

namespace PhotonHostRuntime.Tests
{
    /// <summary>
    /// Writes the three stores of the machine; afterwards they hold the hardware ID of the
    /// process's licence state again, as the program leaves them.
    /// </summary>
    public class HardwareIdTests : IDisposable
    {
        private static readonly string AppFolder = Path.GetDirectoryName(typeof(LicenseState).Assembly.Location);
        /// <summary>
        /// The shared file sits in the common application data folder under the assembly-named
        /// folder that EnsureLoaded creates.
        /// </summary>
        private static readonly string SharedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + LicenseKeyProvider.RegistryPaths.DataFolder + LicenseKeyProvider.FileName;

        public HardwareIdTests()
        {
            // The process's state is made before any test writes the stores.
            LicenseProvider.GetLicenseState();
        }

        public void Dispose()
        {
            string record = Record(0, LicenseProvider.GetLicenseState().HardwareID);
            WriteStores(record, record, record);
        }

        [Fact]
        public void TheLicenceStateComputesItsHardwareIdOnceAndStoresIt()
        {
            string hardwareId = LicenseProvider.GetLicenseState().HardwareID;

            // This holds when the process computed the ID with the same flags that GetLicenseState
            // passes.
            Assert.Equal(FingerPrinter.Get(true, false, true, true, true, false), hardwareId);
            Assert.Equal(hardwareId, new LicenseState().LoadStoredHardwareId());
        }

        [Fact]
        public void ASavedHardwareIdIsReadBackByANewState()
        {
            // Each new LicenseState reads the stores itself, so a save is seen by the next
            // instance.
            new LicenseState().SaveHardwareId("saved");

            Assert.Equal("saved", new LicenseState().LoadStoredHardwareId());
        }

        [Fact]
        public void TheHighestRevisionWinsAndAnUnreadableStoreIsSkipped()
        {
            // Revisions 1, 3 and 2: the application folder record, with the highest revision 3,
            // wins.
            WriteStores(Record(1, "registry"), Record(3, "application folder"), Record(2, "shared data"));
            Assert.Equal("application folder", new LicenseState().LoadStoredHardwareId());

            // The application folder text cannot be loaded as a record and is skipped; registry
            // revision 1 then beats shared revision 0.
            WriteStores(Record(1, "registry"), "not a record", Record(0, "shared data"));
            Assert.Equal("registry", new LicenseState().LoadStoredHardwareId());
        }

        [Fact]
        public void TheFingerprintDependsOnThePartsAskedFor()
        {
            string fingerprint = FingerPrinter.Get(true, false, true, true, true, false);

            // 64 digits = 32 SHA-256 bytes × 2 hex digits.
            Assert.Equal(64, fingerprint.Length);
            Assert.Equal(fingerprint, FingerPrinter.Get(true, false, true, true, true, false));
            // Asking only for os produces different text from four other parts, so the hash
            // differs.
            Assert.NotEqual(fingerprint, FingerPrinter.Get(false, false, false, false, false, true));
        }

        private static string Record(int revision, string hardwareId)
        {
            var record = new LicenseKeyProvider.LicenseRecord { Revision = revision, HardwareId = hardwareId };
            return record.Serialize(LicenseKeyProvider.CipherKey, LicenseKeyProvider.CipherSalt);
        }

        private static void WriteStores(string registry, string applicationFolder, string sharedData)
        {
            LicenseKeyProvider.EnsureLoaded();
            // The hive is the one EnsureLoaded chose: LocalMachine when it could be written,
            // otherwise CurrentUser.
            RegistryKey root = LicenseKeyProvider.UseLocalMachine() ? Registry.LocalMachine : Registry.CurrentUser;
            using (RegistryKey key = root.CreateSubKey(LicenseKeyProvider.RegistryPaths.PrimaryRoot + LicenseKeyProvider.ProductPath + LicenseHelpers.DecryptString(16930)))
            {
                key.SetValue(LicenseHelpers.DecryptString(16936), registry);
            }
            LicenseKeyProvider.WriteToDirectory(AppFolder, LicenseKeyProvider.FileName, applicationFolder);
            // The shared file is written as UTF-16 bytes, while the application folder file goes
            // through WriteAllText.
            File.WriteAllBytes(SharedPath, Encoding.Unicode.GetBytes(sharedData));
        }
    }
}
