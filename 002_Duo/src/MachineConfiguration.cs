/*
 * Loads every setting in the constructor into read-only properties. Each value comes from its own
 * fresh registry read under the given key path in the 64-bit view.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Duo
{
    /// <summary>
    /// The module's settings, read once from the 64-bit registry view.
    /// </summary>
    public class MachineConfiguration
    {
        private readonly string _keyPath;

        public MachineConfiguration(string keyPath)
        {
            _keyPath = keyPath;
            Host = Read("Host");
            ClientId = Read("Client_Id");
            // Taken as stored, which after the example setup is the protected form, because this
            // class does no unprotecting.
            ClientSecret = Read(DuoConstants.REGISTRY_SECRET_NAME);
            FailOpen = ReadFlag(DuoConstants.FAIL_OPEN);
            // Without an akey this throws, so the module does not run with an empty signing key.
            AKeyBytes = Encoding.UTF8.GetBytes(Read("akey"));
            DebugLoggingEnabled = ReadFlag("debugLogging");
            UseUpnUsername = ReadFlag("useUpnUsername");
            // A missing exchangeVersion becomes the empty string, while a missing Host, ClientId
            // or ClientSecret stays null.
            ExchangeVersion = Read("exchangeVersion") ?? "";
            enableInsecureRequests = ReadFlag("enableInsecureRequests");
            insecureConnectionTrustedHosts = (Read("insecureConnectionTrustedHosts") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(host => host.Trim())
                .ToArray();
        }

        public string Host { get; private set; }
        public string ClientId { get; private set; }
        public string ClientSecret { get; private set; }
        public bool FailOpen { get; private set; }
        public byte[] AKeyBytes { get; private set; }
        public bool DebugLoggingEnabled { get; private set; }
        public bool UseUpnUsername { get; private set; }
        public string ExchangeVersion { get; private set; }
        public bool enableInsecureRequests { get; private set; }
        public string[] insecureConnectionTrustedHosts { get; private set; }

        private string Read(string name)
        {
            return DuoUtil.GetRegistryValue(_keyPath, name, RegistryView.Registry64);
        }

        private bool ReadFlag(string name)
        {
            string value = Read(name);
            // Only "1" or "true" in any case turns a flag on: "TRUE" gives true, while "yes", "0"
            // or a missing value give false.
            return value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
