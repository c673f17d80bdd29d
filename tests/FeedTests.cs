/*
 * Exercises the tracker's outgoing feed. The tests cover External broadcasting frames to TCP
 * clients, XTProtocol cutting a byte stream at 0x01 separators, and a whole run of Program.Main
 * against the fake X2 server. MemorySource feeds bytes to a protocol without a socket. EnterReader
 * stands in for the console, so Main blocks in ReadLine until the test calls Press.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPAA05.Shared.DataSources;
using X2Tracker;
using XT.External;
using XT.Shared;
using Xunit;

namespace Tests
{
    public class FeedTests
    {
        [Fact]
        public void SendToAllReachesEveryClientAndSkipsClosedOnes()
        {
            var port = Support.FreePort();
            var external = new External(port);
            external.Start();
            // Another feed on another port leaves this one's clients alone.
            new External(Support.FreePort());
            var first = new TcpClient("127.0.0.1", port);
            var second = new TcpClient("127.0.0.1", port);
            // The timeout makes a missing frame fail the read instead of hanging the test.
            second.GetStream().ReadTimeout = 5000;
            var cars = new[] { new Car { TransponderID = 1001, LapDistance = 250 }, new Car { TransponderID = 1002, LapDistance = 740 } };

            // Sending repeats until both clients have bytes, because the clients may be accepted
            // only after an earlier send.
            Assert.True(Support.Eventually(() =>
            {
                external.SendToAll(new CarsLapDistanceLine(cars));
                return first.Available > 0 && second.Available > 0;
            }));
            // Each car is written as its transponderId and lapdistance, in the order of the array.
            const string expected = "{\"CarsLapDistances\":[{\"transponderId\":1001,\"lapdistance\":250},{\"transponderId\":1002,\"lapdistance\":740}]}";
            Assert.Equal(expected, Support.ReadFrame(first.GetStream()));
            Assert.Equal(expected, Support.ReadFrame(second.GetStream()));

            first.Close();
            cars[1].LapDistance = 800;
            // After the first client is closed, sends go on until the second sees 800, so a closed
            // client must not stop the broadcast to the rest.
            Assert.True(Support.Eventually(() =>
            {
                external.SendToAll(new CarsLapDistanceLine(cars));
                // Each try reads one frame, so older frames with 740 may be read and passed over
                // first.
                return Support.ReadFrame(second.GetStream()).Contains("\"lapdistance\":800");
            }));
        }

        [Fact]
        public void ProtocolCutsFramesAtSeparatorsAndDropsEmptyOnes()
        {
            var protocol = new XTProtocol();
            var source = new MemorySource();
            protocol.Attach(source);
            var lines = 0;
            protocol.LineReceived += (sender, line) => lines++;

            // Separator, two data bytes, then two separators in a row, which give an empty frame
            // that is dropped, then one byte left pending: one line so far.
            source.Receive(new byte[] { 0x01, 65, 66, 0x01, 0x01, 67 });
            Assert.Equal(1, lines);
            // The pending byte and this one are closed by the separator, giving the second line.
            source.Receive(new byte[] { 68, 0x01 });
            Assert.Equal(2, lines);
        }

        [Fact]
        public async Task StartSendsTheLapDistanceOfEachPassing()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            using (var server = new X2Server())
            {
                var trackFile = Path.Combine(folder, "circle.json");
                // A 1000 m circle with loop 1 at the start of curve 0 and loop 2 at the start of
                // curve 1.
                File.WriteAllText(trackFile, JsonConvert.SerializeObject(new
                {
                    Name = "Circle",
                    Length = 1000000000,
                    Loops = new[] { new TrackerLoop { ID = 1, Location = 0 }, new TrackerLoop { ID = 2, Location = 1 } },
                    CurrentSetup = new TrackSetup { Name = "Circle", Main = Support.Circle(1000), Pit = new BezierSpline() }
                }));
                var settingsFile = Path.Combine(folder, "x2.json");
                File.WriteAllText(settingsFile, JsonConvert.SerializeObject(new { server.Hostname, Username = "tracker", Password = "" }));
                var enter = new EnterReader();
                Console.SetIn(enter);

                // Main runs on a worker because it blocks until Enter. The test then takes its X2
                // connection and opens the feed on port 20202.
                var start = Task.Run(() => Program.Main(new[] { trackFile, settingsFile }));
                server.Accept();
                var feed = new TcpClient("127.0.0.1", 20202).GetStream();
                feed.ReadTimeout = 5000;
                // Competitor 1001 is listed before its passing at loop 2.
                server.Send("Competitor", "NOTIFY_LIST", new[] { new { ID = 1, MainTransponder = 1001, LastName = "Berg", Number = "7" } });
                server.Send("Passing", "NOTIFY_ADD", new[] { new { LoopID = 2, TransponderID = 1001 } });

                string frame;
                // Frames read before the passing, without transponder 1001, are skipped.
                do
                    frame = Support.ReadFrame(feed);
                while (!frame.Contains("1001"));
                // Loop 2 stands a quarter along a lap of 1000 m, and the next loop is over a minute away.
                Assert.InRange((int)JObject.Parse(frame)["CarsLapDistances"][0]["lapdistance"], 249, 256);

                // Press lets Main's ReadLine return. WaitAsync fails the test if Main has not
                // ended within five seconds.
                enter.Press();
                await start.WaitAsync(TimeSpan.FromSeconds(5));
            }
        }

        private class MemorySource : DataSource
        {
            public override void Write(byte[] data)
            {
            }

            public void Receive(byte[] data)
            {
                // Raises the data event as if the bytes came from a device.
                OnDataReceived(data);
            }
        }

        private class EnterReader : TextReader
        {
            private readonly SemaphoreSlim _enter = new SemaphoreSlim(0);

            public void Press()
            {
                _enter.Release();
            }

            public override string ReadLine()
            {
                // Blocks until Press and then gives back an empty line.
                _enter.Wait();
                return "";
            }
        }
    }
}
