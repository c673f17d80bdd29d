using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using XT.Shared;
using Xunit;

// Car colours come from shared pools, and the start's feed takes port 20202: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

        /// <summary>
        /// A circle of cubic curves, four unless given, around the origin, running from (r, 0)
        /// towards (0, r).
        /// </summary>
        public static BezierSpline Circle(float r, int curves = 4)
        {
            var k = (float)(4.0 / 3 * Math.Tan(Math.PI / (2 * curves))) * r;
            // The point at the start of curve i, moved d along the tangent there.
            PointF At(int i, float d)
            {
                var a = 2 * Math.PI * i / curves;
                return new PointF((float)(r * Math.Cos(a) - d * Math.Sin(a)), (float)(r * Math.Sin(a) + d * Math.Cos(a)));
            }
            var spline = new BezierSpline();
            for (var i = 0; i < curves; i++)
                spline.Add(new BezierCurve(At(i, 0), At(i, k), At(i + 1, -k), At(i + 1, 0)));
            return spline;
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

        /// <summary>
        /// The next non-empty frame between 0x01 bytes, as text.
        /// </summary>
        public static string ReadFrame(Stream stream)
        {
            var frame = new MemoryStream();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return null;
                if (b != 0x01)
                    frame.WriteByte((byte)b);
                else if (frame.Length > 0)
                    return Encoding.UTF8.GetString(frame.ToArray());
            }
        }
    }

    /// <summary>
    /// Plays the X2 server on a free loopback port, in the MylapsSDK stand-in's JSON lines.
    /// </summary>
    public sealed class X2Server : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private StreamWriter _writer;

        public X2Server()
        {
            _listener.Start();
        }

        public string Hostname
        {
            get { return "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public Stream Stream { get; private set; }

        public void Accept()
        {
            _client = _listener.AcceptTcpClient();
            Stream = _client.GetStream();
            Stream.ReadTimeout = 5000;
            _writer = new StreamWriter(Stream) { AutoFlush = true };
        }

        public void Send(string container, string notify, object items)
        {
            _writer.WriteLine(JsonConvert.SerializeObject(new { container, notify, items }));
        }

        public void SendState(string state)
        {
            _writer.WriteLine(JsonConvert.SerializeObject(new { state }));
        }

        public void Close()
        {
            _client.Close();
        }

        public void Dispose()
        {
            if (_client != null)
                _client.Close();
            _listener.Stop();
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

        public FayeServer() : this(0)
        {
        }

        internal FayeServer(int port)
        {
            var start = new ProcessStartInfo("node", Path.Combine(Support.Root, "stubs", "faye", "server.js"))
            {
                RedirectStandardOutput = true
            };
            start.Environment["FAYE_PORT"] = port.ToString();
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
