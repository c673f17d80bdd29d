/*
 * Tests for X2Connection that run it against an in-process X2Server, which accepts the connection
 * and sends notices by container and notice type. The Started helper starts a connection and
 * checks that it reports Connecting until the server accepts. It then waits up to five seconds for
 * Connected, so each test begins on a live link. The tests then check passings and the competitor
 * matched to each, how the lists follow LIST, CHANGE and ADD notices, the states after a server
 * close, a refused connection and Stop, and reading settings from JSON.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MylapsSDK.Objects;
using Newtonsoft.Json.Linq;
using SPAA05.Shared.DataSources;
using X2Tracker;
using Xunit;

namespace Tests
{
    public class X2ConnectionTests
    {
        private static X2Connection Started(X2Server server)
        {
            var connection = new X2Connection(server.Hostname, "tracker", "secret");
            var connected = new SemaphoreSlim(0);
            // The handler is attached before Start so a quick Connected event cannot be missed.
            connection.Connected += (sender, e) => connected.Release();
            connection.Start();
            Assert.Equal(ConnectionState.Connecting, connection.State);
            server.Accept();
            Assert.True(connected.Wait(5000));
            return connection;
        }

        [Fact]
        public void PassingsCarryTheCompetitorOfTheirTransponder()
        {
            using (var server = new X2Server())
            {
                var connection = Started(server);
                var passings = new BlockingCollection<PassingEventArgs>();
                // Events arrive on the connection's own thread, so they are collected in a
                // blocking queue and taken with a timeout.
                connection.Passing += (sender, e) => passings.Add(e);

                server.Send("Competitor", "NOTIFY_LIST", new[] { new { ID = 1, MainTransponder = 1001, FirstName = "Anna", LastName = "Berg", Number = "7" } });
                // The first event taken is for loop 2, so the listed passing on loop 1 does not
                // come through before the added ones.
                server.Send("Passing", "NOTIFY_LIST", new[] { new { LoopID = 1, TransponderID = 1001 } });
                server.Send("Passing", "NOTIFY_ADD", new[] { new { LoopID = 2, TransponderID = 1001 }, new { LoopID = 3, TransponderID = 9999 } });

                Assert.True(passings.TryTake(out var known, 5000));
                Assert.Equal(2u, known.LoopID);
                Assert.Equal(1001u, known.TransponderID);
                // The competitor is found by MainTransponder 1001 from the competitor list sent
                // earlier.
                Assert.Equal("Berg", known.Competitor.LastName);
                Assert.True(passings.TryTake(out var unknown, 5000));
                Assert.Equal(9999u, unknown.TransponderID);
                // A passing whose transponder has no competitor is still reported, with a null
                // Competitor.
                Assert.Null(unknown.Competitor);
                connection.Stop();
            }
        }

        [Fact]
        public void ListsFollowTheServersNotices()
        {
            using (var server = new X2Server())
            {
                var connection = Started(server);
                var changed = new BlockingCollection<string>();
                connection.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

                server.Send("Competitor", "NOTIFY_LIST", new[] { new { ID = 1, FirstName = "Anna" }, new { ID = 2, FirstName = "Kees" } });
                // CHANGE updates the listed competitor 2 but does not add the unknown competitor
                // 3, so the list ends as Anna and Karel.
                server.Send("Competitor", "NOTIFY_CHANGE", new[] { new { ID = 2, FirstName = "Karel" }, new { ID = 3, FirstName = "Nina" } });
                foreach (var container in new[] { "Decoder", "Loop", "Transponder", "Segment", "SystemSetup", "TrackSolution", "SequenceSegment" })
                    server.Send(container, "NOTIFY_LIST", new[] { new { ID = 1 }, new { ID = 2 } });
                // Likewise a CHANGE for unknown loop 3 leaves the loop count at 2.
                server.Send("Loop", "NOTIFY_CHANGE", new[] { new { ID = 3 } });
                server.Send("LoopTrigger", "NOTIFY_ADD", new[] { new { ID = 1 }, new { ID = 2 } });
                server.Send("DecoderStatus", "NOTIFY_ADD", new[] { new { ID = 1 } });
                // This is the last notice sent. Waiting for it before the other checks relies on
                // the notices being handled in the order they were sent.
                server.Send("LoopTrigger", "NOTIFY_ADD", new[] { new { ID = 3 } });

                Assert.True(changed.TryTake(out var name, 5000));
                // The first property change raised is for Competitors, which was also the first
                // notice sent.
                Assert.Equal("Competitors", name);
                Assert.True(Support.Eventually(() => connection.LoopTriggers.Count == 3));
                Assert.Equal(new[] { "Anna", "Karel" }, connection.Competitors.Select(x => x.FirstName));
                Assert.Equal(2, connection.Decoders.Count);
                Assert.Equal(2, connection.Loops.Count);
                Assert.Equal(2, connection.Transponders.Count);
                Assert.Equal(2, connection.Segments.Count);
                Assert.Equal(2, connection.SystemSetups.Count);
                Assert.Equal(2, connection.TrackSolutions.Count);
                Assert.Equal(2, connection.SequenceSegments.Count);
                Assert.Single(connection.DecoderStatuses);
                Assert.Contains("SequenceSegments", changed);
                connection.Stop();
            }
        }

        [Fact]
        public void ServerCloseRefusalAndStopEndDisconnected()
        {
            using (var server = new X2Server())
            {
                var connection = Started(server);
                var reconnecting = 0;
                connection.AutoReconnect += (sender, e) => Interlocked.Increment(ref reconnecting);
                server.SendState("AutoReconnect");
                // An AutoReconnect state notice raises the event once and sends the connection
                // back to Connecting.
                Assert.True(Support.Eventually(() => reconnecting == 1 && connection.State == ConnectionState.Connecting));

                server.Close();
                Assert.True(Support.Eventually(() => connection.State == ConnectionState.Disconnected));
            }

            // A free port has nothing listening, so the connection is refused and it should report
            // Disconnected within five seconds.
            var refused = new X2Connection("127.0.0.1:" + Support.FreePort(), "tracker", "secret");
            var disconnected = new SemaphoreSlim(0);
            refused.Disconnected += (sender, e) => disconnected.Release();
            refused.Start();
            Assert.True(disconnected.Wait(5000));
            refused.Stop();

            using (var server = new X2Server())
            {
                var connection = Started(server);

                connection.Stop();

                Assert.Equal(ConnectionState.Disconnected, connection.State);
                // A read of -1 shows Stop has closed the socket, so the server sees end of stream.
                Assert.Equal(-1, server.Stream.ReadByte());
            }
        }

        [Fact]
        public void ParseCopiesTheConnectionSettings()
        {
            var connection = new X2Connection();

            // The settings are read from a JSON object whose field names match the connection's
            // properties.
            connection.Parse(JObject.Parse("{\"Hostname\":\"127.0.0.1:50100\",\"Username\":\"tracker\",\"Password\":\"secret\"}"));

            Assert.Equal("127.0.0.1:50100", connection.Hostname);
            Assert.Equal("tracker", connection.Username);
            Assert.Equal("secret", connection.Password);
        }
    }
}
