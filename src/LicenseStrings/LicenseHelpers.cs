using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LicenseStrings
{
    /// <summary>
    /// The code keeps its own strings in a table read by offset. That table is hidden from a
    /// reader and is not part of this source, so GetString and DecryptString give an empty string
    /// for every offset: the code runs, and none of its strings is decoded here.
    /// </summary>
    internal static class LicenseHelpers
    {
        private static readonly int[] EnabledFeatures = { 108 };

        public static string GetString(int offset)
        {
            return string.Empty;
        }

        public static string DecryptString(int offset)
        {
            return GetString(offset);
        }

        /// <summary>
        /// Base64 of SHA-256 over the text followed by the salt.
        /// </summary>
        public static string ComputeSaltedHash(string text, string salt)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text + salt)));
            }
        }

        public static string Transform(string text, string salt)
        {
            return ComputeSaltedHash(text, salt);
        }

        /// <summary>
        /// One turn of the integrity loops: waits a moment and returns, so the loop never ends.
        /// </summary>
        public static void Spin()
        {
            Thread.Sleep(100);
        }

        public static void OnTamperDetected()
        {
            Spin();
        }

        public static string GetAssemblyLocation(Assembly assembly)
        {
            return assembly.Location;
        }

        public static bool IsFeatureEnabled(int feature)
        {
            return Array.IndexOf(EnabledFeatures, feature) >= 0;
        }
    }
}
