/*
 * Holds the registry key path and value names that the secret protection code shares.
 */
using Microsoft.Win32;

namespace Duo
{
    public static class DuoConstants
    {
        public const string REGISTRY_PATH = @"SOFTWARE\MelmeRex\DuoRdweb";
        public const string FAIL_OPEN = "failOpen";
        public const string REGISTRY_SECRET_NAME = "Client_Secret";
    }
}
