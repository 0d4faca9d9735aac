/*
 * Encrypts a client secret through DuoUtil, passing this instance along, and writes the result
 * into the 64-bit registry view under the shared key. GetEntropyString returns entropy only when
 * the assembly recorded at construction passes DuoUtil's signature comparison, and throws
 * otherwise. ValidateSecret reads the host and client id from the same key and asks DuoUtil to
 * check a candidate key against them.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace Duo
{
    public class DuoSecretProtection : IDuoSecretProtection
    {
        private string _callingAssemblyPath;
        public DuoSecretProtection()
        {
            // Captured once in the constructor, so the later signature check concerns the assembly
            // that created this object, not whichever code later calls GetEntropyString.
            _callingAssemblyPath = Assembly.GetCallingAssembly()?.Location;
            if (string.IsNullOrEmpty(_callingAssemblyPath))
            {
                throw new Exception("Calling assembly path could not be determined.");
            }
        }

        public void SaveSecret(string secret)
        {
            string encryptedSecret = DuoUtil.ProtectRegistryValue(secret, this);

            // An empty result counts as a failure just like null, so nothing reaches the registry.
            if (string.IsNullOrEmpty(encryptedSecret))
            {
                throw new Exception("Failed to encrypt the secret. encryptedSecret was null");
            }

            DuoUtil.WriteToRegistry(
                DuoConstants.REGISTRY_PATH,
                DuoConstants.REGISTRY_SECRET_NAME,
                encryptedSecret,
                RegistryView.Registry64
            );
        }

        public virtual string GetEntropyString()
        {
            if (DuoUtil.CompareSignatures(_callingAssemblyPath))
            {
                Console.WriteLine("Signatures match. Generating entropy string.");
                return DuoUtil.ObfuscateEntropy("ENTROPY_PLACEHOLDER");
            }
            else
            {
                throw new Exception(
                    "Signatures do not match for " + _callingAssemblyPath + " and DuoUtil."
                );
            }
        }

        public bool ValidateSecret(string sKey)
        {
            // Any exception from the registry reads or the validation collapses to false.
            try
            {
                string sHost = DuoUtil.GetRegistryValue(
                    DuoConstants.REGISTRY_PATH,
                    "Host",
                    RegistryView.Registry64
                );
                string sClientId = DuoUtil.GetRegistryValue(
                    DuoConstants.REGISTRY_PATH,
                    "Client_Id",
                    RegistryView.Registry64
                );

                return DuoUtil.ValidateKeys(sKey, sHost, sClientId);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
