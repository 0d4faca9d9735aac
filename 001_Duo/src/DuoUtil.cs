/*
 * Helpers for the module's machine-wide setup. They protect a string with DPAPI into Base64 and
 * back, and read and write string values under HKEY_LOCAL_MACHINE in a chosen registry view. They
 * also compare strong-name public keys, hash a seed and run a blocking check of the service keys.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using DuoUniversal;

namespace Duo
{
    public static class DuoUtil
    {
        public static string ProtectRegistryValue(string value, IDuoSecretProtection protection)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(protection.GetEntropyString());
            // LocalMachine scope lets any account on this machine unprotect the data, so the
            // entropy text is what ties it to this use. UnProtectRegistryValue needs the same
            // entropy text.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string UnProtectRegistryValue(string value, IDuoSecretProtection protection)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(protection.GetEntropyString());
            // Throws CryptographicException when the entropy or the data differs from what was
            // protected.
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }

        public static void WriteToRegistry(string path, string name, string value, RegistryView view)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = machine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        public static string GetRegistryValue(string path, string name, RegistryView view)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = machine.OpenSubKey(path))
            {
                // A missing key or value gives null, and a value stored as a type other than
                // string makes the cast throw.
                return key == null ? null : (string)key.GetValue(name);
            }
        }

        public static bool CompareSignatures(string assemblyPath)
        {
            // Reads the file's assembly name without loading it, and an unsigned assembly has no
            // key, so it never matches.
            byte[] theirs = AssemblyName.GetAssemblyName(assemblyPath).GetPublicKey();
            byte[] ours = typeof(DuoUtil).Assembly.GetName().GetPublicKey();
            return theirs != null && theirs.Length > 0 && theirs.SequenceEqual(ours);
        }

        public static string ObfuscateEntropy(string seed)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A SHA-256 digest is 32 bytes, so the result is always 44 Base64 characters,
                // whatever the seed's length.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)));
            }
        }

        public static bool ValidateKeys(string secret, string host, string clientId)
        {
            // Only the health check is asked for, so no redirect URI is needed.
            Client client = new ClientBuilder(clientId, secret, host, null).Build();
            // Result blocks until the check ends, and an exception held by the task comes out
            // wrapped in AggregateException.
            return client.DoHealthCheck(true).Result;
        }
    }
}
