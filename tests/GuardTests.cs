/*
 * The tests share the process's single LicenseProvider state and check what it does without a
 * valid licence. Licensing and DomainHelper never finish their type initializers. A missing file
 * or one that fails verification leaves the status Missing, and LicenseManager.Validate then
 * throws.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using LicenseContext;
using LicenseModels;
using MetadataResolver;
using Xunit;

namespace PhotonHostRuntime.Tests
{
    public class GuardTests
    {
        [Fact]
        public void TypeInitializersNeverFinishOnABuildWithoutTheProductKey()
        {
            foreach (Type guarded in new[] { typeof(Licensing), typeof(DomainHelper) })
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        // The class constructor runs on a background thread so that its endless
                        // loop can be cut off, and a TypeInitializationException is swallowed so
                        // the thread ends quietly.
                        RuntimeHelpers.RunClassConstructor(guarded.TypeHandle);
                    }
                    catch (TypeInitializationException)
                    {
                    }
                }) { IsBackground = true };
                thread.Start();
                // A join that times out after 1 s shows the initializer is still looping.
                Assert.False(thread.Join(1000));
                // Ends the wait inside the loop so that the test run can exit; the type stays failed.
                thread.Interrupt();
                Assert.True(thread.Join(5000));
                // The runtime remembers a failed type initializer, so running it again throws at
                // once instead of looping.
                Assert.Throws<TypeInitializationException>(() => RuntimeHelpers.RunClassConstructor(guarded.TypeHandle));
            }
        }

        [Fact]
        public void WithoutALicenceTheStateIsMissingAndTheCheckRefuses()
        {
            // A fresh GUID names a file that does not exist; the read throws, the error is caught,
            // and the status stays at the Missing set before the read.
            LicenseProvider.ReadInfoFromLicenseFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"));

            Assert.Equal(LicenseStatusCode.Missing, LicenseProvider.GetLicenseState().LicenseStatus);
            Assert.Empty(LicenseProvider.GetLicensingInformationPacket());
            // GetLicense returns no licence for Missing, so Validate throws.
            Assert.Throws<System.ComponentModel.LicenseException>(() => System.ComponentModel.LicenseManager.Validate(typeof(Licensing)));
        }

        [Fact]
        public void ALicenceFileThatDoesNotVerifyIsMissingWithItsSettingsListed()
        {
            string path = Path.GetTempFileName();
            // 128 zero bytes decode as valid Base64 but cannot verify as an RSA signature.
            string text = "MaxConnections=100\nTrial=false\nSignature=" + Convert.ToBase64String(new byte[128]) + "\n";
            File.WriteAllText(path, text);
            try
            {
                LicenseProvider.ReadInfoFromLicenseFile(path);

                Assert.Equal(LicenseStatusCode.Missing, LicenseProvider.GetLicenseState().LicenseStatus);
                // Settings are stored while lines are parsed, before verification, so they remain
                // listed although the status is Missing.
                Assert.Equal("100", LicenseProvider.GetLicenseState().GetSortedList()["MaxConnections"]);
                Assert.False(LicenseProvider.GetLicenseState().GetSortedList().ContainsKey("Signature"));
                // The packet holds the file's bytes exactly as read, Signature line included.
                Assert.Equal(text, Encoding.UTF8.GetString(LicenseProvider.GetLicensingInformationPacket()));
                Assert.Throws<System.ComponentModel.LicenseException>(() => System.ComponentModel.LicenseManager.Validate(Type.GetTypeFromHandle(ModuleHandles.ResolveTypeHandle(33554434))));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
