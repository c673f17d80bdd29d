using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    internal static class Support
    {
        public static string Root
        {
            get
            {
                var folder = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "XT.slnx")))
                    folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to five seconds for the condition to hold.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(5))
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// The real Faye server from stubs/faye on a free loopback port, stopped with the tests.
    /// </summary>
    public class FayeServer : IDisposable
    {
        private readonly Process _process;

        public string Url { get; private set; }
        public int Port { get; private set; }

        public FayeServer()
        {
            var start = new ProcessStartInfo("node", Path.Combine(Support.Root, "stubs", "faye", "server.js"))
            {
                RedirectStandardOutput = true
            };
            start.Environment["FAYE_PORT"] = "0";
            _process = Process.Start(start);
            var line = _process.StandardOutput.ReadLine();
            Url = line.Substring(line.IndexOf("ws://"));
            Port = new Uri(Url).Port;
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }
}
