using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace Duo.Tests
{
    [Collection("hive")]
    public class SecretProtectionTests
    {
        [Fact]
        public void SavedSecretIsStoredOnlyInProtectedForm()
        {
            DuoSecretProtection protection = new DuoSecretProtection();
            protection.SaveSecret("a client secret");

            string stored = DuoUtil.GetRegistryValue(DuoConstants.REGISTRY_PATH, DuoConstants.REGISTRY_SECRET_NAME, RegistryView.Registry64);
            Assert.NotEqual("a client secret", stored);
            Assert.Equal("a client secret", DuoUtil.UnProtectRegistryValue(stored, protection));
        }

        [Fact]
        public void SignaturesMatchOnlyForTheSameKey()
        {
            // Expects the stub client library and xUnit not to match, and the test assembly to
            // match.
            Assert.False(DuoUtil.CompareSignatures(typeof(DuoUniversal.Client).Assembly.Location));
            Assert.False(DuoUtil.CompareSignatures(typeof(FactAttribute).Assembly.Location));
            Assert.True(DuoUtil.CompareSignatures(typeof(SecretProtectionTests).Assembly.Location));
        }

        [Fact]
        public void ExampleSavesTheSecretAndTheServiceJudgesIt()
        {
            Process service = Hive.Run("python3 stubs/service.py 8082 DIXXXXXXXXXXXXXXXXXX right-secret");
            try
            {
                Hive.WaitForPort(8082);
                Assert.Contains("is accepted", Hive.RunExample("Host=127.0.0.1:8082", "Client_Id=DIXXXXXXXXXXXXXXXXXX", "Client_Secret=right-secret"));
                // Only the secret is given here, while Host and Client_Id remain in the hive from
                // the first run, so the service judges just the wrong secret.
                Assert.Contains("is not accepted", Hive.RunExample("Client_Secret=wrong-secret"));
            }
            finally
            {
                service.Kill();
            }
        }
    }
}
