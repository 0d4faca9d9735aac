/*
 * Contract for saving and validating the client secret and for supplying its protection entropy.
 */
namespace Duo
{
    public interface IDuoSecretProtection
    {
        void SaveSecret(string secret);

        string GetEntropyString();

        bool ValidateSecret(string sKey);
    }
}
