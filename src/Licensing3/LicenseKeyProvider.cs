using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Licensing.Access;
using LicenseModels;

namespace Licensing3
{
    /// <summary>
    /// The licence check behind LicenseManager.Validate, and the stored hardware-ID records that
    /// LicenseState reads and writes.
    /// </summary>
    internal class LicenseKeyProvider : System.ComponentModel.LicenseProvider
    {
        public const string FileName = "HardwareId.dat";
        public const string CipherKey = "PhotonHostRuntime.HardwareId";
        public const string CipherSalt = "LicenseRecord";
        public static readonly object SyncRoot = new object();
        private static bool useLocalMachine;

        public static string ProductPath { get; private set; }

        /// <summary>
        /// Gives a licence only while the current licence state is a trial or a licence that
        /// verified; without one, LicenseManager.Validate throws LicenseException.
        /// </summary>
        public override License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            LicenseStatusCode status = LicenseFacade.LicenseStatus;
            if (status == LicenseStatusCode.Trial || status == LicenseStatusCode.Licensed)
            {
                return new KeyLicense(type.FullName);
            }
            return null;
        }

        /// <summary>
        /// Once: names the product's stores after this assembly, picks the registry hive that can
        /// be written and creates the shared data folder.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (ProductPath != null)
            {
                return;
            }
            ProductPath = typeof(LicenseKeyProvider).Assembly.GetName().Name;
            try
            {
                Registry.LocalMachine.CreateSubKey(RegistryPaths.PrimaryRoot + ProductPath).Close();
                useLocalMachine = true;
            }
            catch
            {
            }
            try
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + RegistryPaths.DataFolder);
            }
            catch
            {
            }
        }

        public static bool UseLocalMachine()
        {
            return useLocalMachine;
        }

        public static string ReadFromDirectory(string folder, string name)
        {
            return File.ReadAllText(Path.Combine(folder, name));
        }

        public static void WriteToDirectory(string folder, string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        public static byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public static class RegistryPaths
        {
            public const string PrimaryRoot = @"SOFTWARE\";
            public const string SecondaryRoot = @"SOFTWARE\Wow6432Node\";
            public const string DefaultHardwareId = "";
            public static readonly string DataFolder = Path.DirectorySeparatorChar + typeof(LicenseKeyProvider).Assembly.GetName().Name + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// A stored hardware-ID record, kept in its text enciphered with AES under a key derived
        /// from the cipher key and salt: Base64 of the IV followed by the enciphered fields.
        /// </summary>
        public class LicenseRecord
        {
            public int Revision { get; set; }
            public string HardwareId { get; set; } = RegistryPaths.DefaultHardwareId;

            /// <summary>
            /// Throws on text that is not a record enciphered under this key.
            /// </summary>
            public void Load(string text, string key, string salt)
            {
                byte[] data = Convert.FromBase64String(text);
                using (Aes aes = CreateAes(key, salt))
                {
                    byte[] plain = aes.CreateDecryptor(aes.Key, data.Take(16).ToArray()).TransformFinalBlock(data, 16, data.Length - 16);
                    string[] fields = Encoding.UTF8.GetString(plain).Split(new[] { '\n' }, 2);
                    Revision = int.Parse(fields[0]);
                    HardwareId = fields[1];
                }
            }

            public string Serialize(string key, string salt)
            {
                using (Aes aes = CreateAes(key, salt))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(Revision + "\n" + HardwareId);
                    byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                    return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }

            private static Aes CreateAes(string key, string salt)
            {
                Aes aes = Aes.Create();
                using (var derived = new Rfc2898DeriveBytes(key, Encoding.UTF8.GetBytes(salt), 1000))
                {
                    aes.Key = derived.GetBytes(32);
                }
                return aes;
            }
        }

        private sealed class KeyLicense : License
        {
            private readonly string key;

            public KeyLicense(string key)
            {
                this.key = key;
            }

            public override string LicenseKey
            {
                get { return key; }
            }

            public override void Dispose()
            {
            }
        }
    }
}
