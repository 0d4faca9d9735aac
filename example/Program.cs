/*
 * Exits with 2 on bad usage, 1 when the secret is refused, and 0 on success or when no secret is
 * given.
 */
using System;
using Microsoft.Win32;

namespace Duo
{
    /// <summary>
    /// Sets a site up: writes each NAME=VALUE under DuoConstants.REGISTRY_PATH, the client secret in
    /// protected form, then tells whether the sign-in service accepts that secret.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Every argument needs an '=' after at least one character, so "=x" or "Host" stops
            // the whole run before anything is written.
            if (args.Length == 0 || Array.Exists(args, arg => arg.IndexOf('=') < 1))
            {
                Console.WriteLine("usage: example NAME=VALUE ...");
                Console.WriteLine("  e.g. Host=127.0.0.1:8081 Client_Id=ID Client_Secret=SECRET akey=KEY failOpen=false");
                return 2;
            }

            string secret = null;
            foreach (string arg in args)
            {
                // Only the first '=' splits, so "akey=a=b" stores "a=b" under akey.
                int equals = arg.IndexOf('=');
                string name = arg.Substring(0, equals);
                string value = arg.Substring(equals + 1);
                if (name == DuoConstants.REGISTRY_SECRET_NAME)
                {
                    secret = value;
                }
                else
                {
                    // Written as plain strings in the 64-bit view, the same view
                    // MachineConfiguration reads from.
                    DuoUtil.WriteToRegistry(DuoConstants.REGISTRY_PATH, name, value, RegistryView.Registry64);
                }
            }
            if (secret == null)
            {
                return 0;
            }

            DuoSecretProtection protection = new DuoSecretProtection();
            // The secret is saved before it is checked, so a refused secret still stays stored.
            protection.SaveSecret(secret);
            bool accepted = protection.ValidateSecret(secret);
            Console.WriteLine(accepted ? "The secret is accepted." : "The secret is not accepted.");
            return accepted ? 0 : 1;
        }
    }
}
