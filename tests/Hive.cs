/*
 * An xUnit collection fixture points Mono's registry emulation at a new temp folder through
 * MONO_REGISTRY_PATH. Child processes inherit that variable, so the tests, the example and the
 * site share one throwaway registry. The class also runs shell commands from the repository root
 * and waits for ports to open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Duo.Tests
{
    [CollectionDefinition("hive")]
    public class HiveCollection : ICollectionFixture<Hive>
    {
    }

    /// <summary>
    /// A temp registry hive for this process and every process it starts.
    /// </summary>
    public class Hive : IDisposable
    {
        /// <summary>
        /// Four levels up from the folder that holds the test binaries.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "duo-hive-" + Guid.NewGuid().ToString("N"));

        public Hive()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public static Process Run(string command)
        {
            // exec replaces bash with the command, so the returned process is the command itself,
            // and killing it stops that command.
            ProcessStartInfo start = new ProcessStartInfo("bash", String.Format("-c 'cd \"{0}\" && exec {1}'", Root, command));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        public static string RunExample(params string[] settings)
        {
            Process example = Run("mono example/bin/Debug/net48/example.exe " + String.Join(" ", settings));
            // Output is read to the end before waiting, so a child that fills the pipe cannot
            // stall WaitForExit.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        public static void WaitForPort(int port)
        {
            // A refusal is caught while tries is below 300, so with 200 ms sleeps a port gets
            // about 60 seconds. The 301st refusal propagates.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }
}
