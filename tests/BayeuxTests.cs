/*
 * xUnit tests of FayeClient against a FayeServer that is shared by every test in the class, run
 * over WebSocketSharp sockets. They cover a handshake that succeeds and one that fails, publish
 * and subscribe between clients, server errors that come back as BayeuxException, the order of
 * messages and the batching of queued publishes, unsubscribing, disconnecting and starting a new
 * session, and recovery after a socket is cut or the server restarts. The task helpers are tested
 * as well. RecordingTransport records what is sent, and Relay forwards loopback TCP so its
 * connections can be cut. Waits go through Within's ten-second limit or Support.Eventually.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SharpBayeux;
using SharpBayeux.Transports;
using SPAA05.Shared.DataSources;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    public class BayeuxTests : IClassFixture<FayeServer>
    {
        /// <summary>
        /// IClassFixture hands every test the same server, so each test uses a channel of its own
        /// to keep its messages apart from the others.
        /// </summary>
        private readonly FayeServer _server;

        public BayeuxTests(FayeServer server)
        {
            _server = server;
        }

        private static FayeClient NewClient(string url)
        {
            var socket = new WebSocket(url);
            // An empty output action silences the socket's own log.
            socket.Log.Output = (data, file) => { };
            return new FayeClient(new WebsocketTransport(socket));
        }

        private async Task<FayeClient> Connected()
        {
            var client = NewClient(_server.Url);
            await client.Connect();
            return client;
        }

        /// <summary>
        /// Limits a wait to ten seconds. TaskHelpersTimeOutCancelAndLog shows that an expired
        /// WithTimeout throws TimeoutException.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            return await task.WithTimeout(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task ConnectHandshakesAndReportsConnected()
        {
            var client = NewClient(_server.Url);
            HandshakeEventArgs handshake = null;
            client.HandshakeComplete += (sender, e) => handshake = e;

            await client.Connect();

            Assert.False(string.IsNullOrEmpty(client.ClientId));
            // The event's response carries the same ClientId that the client stores.
            Assert.Equal(client.ClientId, handshake.Response.ClientId);
            Assert.Equal(ConnectionState.Connected, client.State);
        }

        [Fact]
        public async Task ConnectWithNoServerEndsInHandshakeException()
        {
            // Nothing listens on a free port, so the socket cannot connect and the handshake is
            // left with no transport.
            var client = NewClient("ws://127.0.0.1:" + Support.FreePort() + "/faye");

            var error = await Assert.ThrowsAsync<HandshakeException>(() => client.Connect());

            Assert.Contains("no transports remaining", error.Message);
            Assert.Equal(ConnectionState.Disconnected, client.State);

            // A server that refuses the handshake is asked once, not again and again.
            var transport = new RecordingTransport(new WebSocket(_server.Url), "long-polling-by-carrier-pigeon");
            transport.Socket.Log.Output = (data, file) => { };
            // The advertised connection type is one the server does not offer. The ten-second
            // limit turns endless handshake retries into a failure instead of a hang.
            error = await Assert.ThrowsAsync<HandshakeException>(() => new FayeClient(transport).Connect().WithTimeout(TimeSpan.FromSeconds(10)));
            Assert.Contains("no transports remaining", error.Message);
            // With a predicate, Assert.Single fails unless exactly one recorded message is a
            // handshake.
            Assert.Single(transport.Sent, x => x.Contains("/meta/handshake"));
        }

        [Fact]
        public async Task SubscriberReceivesWhatAnotherClientPublishes()
        {
            var receiver = await Connected();
            var publisher = await Connected();
            var viaHandler = new TaskCompletionSource<JToken>();
            var viaEvent = new TaskCompletionSource<MessageReceivedArgs>();
            receiver.MessageReceived += (sender, e) => viaEvent.TrySetResult(e);
            await receiver.Subscribe("/cars/positions", (sender, e) => viaHandler.TrySetResult(e.Data));

            // This runs on the pool and is not awaited, so the publish completes while this thread
            // polls in Eventually.
            _ = Task.Run(() => publisher.PublishAsync("/cars/positions", "{\"car\":7,\"lap\":3}"));

            // A caller may block after an await, as a program waiting for Enter does.
            Assert.True(Support.Eventually(() => viaHandler.Task.IsCompleted && viaEvent.Task.IsCompleted));
            // Both paths must have delivered: the subscription handler and the client-wide
            // MessageReceived event.
            Assert.Equal(3, (int)(await viaHandler.Task)["lap"]);
            var received = await viaEvent.Task;
            Assert.Equal("/cars/positions", received.Channel);
            Assert.Equal(7, (int)received.Data["car"]);
        }

        [Fact]
        public async Task ForbiddenChannelIsRefusedWithTheServersError()
        {
            var client = await Connected();

            // Bayeux reserves /meta/ channels, so the server refuses this subscription, and the
            // client surfaces the server's error text as a BayeuxException.
            var error = await Assert.ThrowsAsync<BayeuxException>(() => client.Subscribe("/meta/x", (sender, e) => { }));

            Assert.Contains("Forbidden channel", error.Message);
        }

        [Fact]
        public async Task PublishedMessagesArriveInOrderAndQueuedOnesTogether()
        {
            var socket = new WebSocket(_server.Url);
            // RecordingTransport keeps every sent string, so the test can look for a batch
            // afterwards.
            var transport = new RecordingTransport(socket);
            var client = new FayeClient(transport);
            await client.Connect();
            var received = new List<int>();
            var all = new TaskCompletionSource<bool>();
            await client.Subscribe("/order", (sender, e) =>
            {
                received.Add((int)e.Data);
                if (received.Count == 5)
                    all.TrySetResult(true);
            });
            var flushed = new TaskCompletionSource<bool>();
            client.QueueFlushed += (sender, e) => flushed.TrySetResult(true);

            // Awaited, so message 1 goes out on its own before the four queued ones.
            await client.PublishAsync("/order", "1");
            // Holding the transport keeps the queue from being sent until all four are in it.
            lock (transport)
            {
                for (var i = 2; i <= 5; i++)
                    client.Publish("/order", i.ToString());
            }

            await Within(all.Task);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, received);
            await Within(flushed.Task);
            // A batch goes out as a JSON array; a Count above 1 shows that at least two messages
            // shared one send.
            Assert.Contains(transport.Sent, x => x.StartsWith("[") && JArray.Parse(x).Count > 1);
        }

        private class RecordingTransport : WebsocketTransport
        {
            /// <summary>
            /// A ConcurrentBag, because sends come from several threads; it keeps no order, so
            /// tests only search it.
            /// </summary>
            public readonly ConcurrentBag<string> Sent = new ConcurrentBag<string>();

            private readonly string[] _connectionTypes;

            public RecordingTransport(WebSocket socket, params string[] connectionTypes) : base(socket)
            {
                _connectionTypes = connectionTypes;
            }

            public override IList<string> SupportedConnectionTypes
            {
                // With no types given, the transport advertises the base transport's own list.
                get { return _connectionTypes.Length > 0 ? _connectionTypes : base.SupportedConnectionTypes; }
            }

            /// <summary>
            /// The message is recorded before it is sent, so a send that fails still appears in
            /// Sent.
            /// </summary>
            public override bool SendInternal(string message)
            {
                Sent.Add(message);
                return base.SendInternal(message);
            }
        }

        [Fact]
        public async Task UnsubscribedChannelGetsNoMoreMessages()
        {
            var client = await Connected();
            var laps = 0;
            var control = new TaskCompletionSource<bool>();
            // Interlocked, because the handler can run on a thread other than the test's.
            await client.Subscribe("/laps", (sender, e) => Interlocked.Increment(ref laps));
            await client.Subscribe("/control", (sender, e) => control.TrySetResult(true));
            await client.PublishAsync("/laps", "1");
            // Waiting for the first lap keeps the unsubscribe from racing the delivery of message
            // 1.
            Assert.True(Support.Eventually(() => laps == 1));

            await client.Unsubscribe("/laps");
            await client.PublishAsync("/laps", "2");
            // The test takes the arrival of this /control message as the point after which a
            // second lap would already have shown up.
            await client.PublishAsync("/control", "3");

            await Within(control.Task);
            Assert.Equal(1, laps);
            // Unsubscribing from a pattern that was never subscribed gives a BayeuxException.
            await Assert.ThrowsAsync<BayeuxException>(() => client.Unsubscribe("/laps/*"));
        }

        [Fact]
        public async Task DisconnectedClientIsDroppedByTheServer()
        {
            var leaving = await Connected();
            var staying = await Connected();
            var publisher = await Connected();
            var leavingGot = 0;
            var stayingGot = new TaskCompletionSource<bool>();
            // This counts every message the leaving client gets, not only those on /flags.
            leaving.MessageReceived += (sender, e) => Interlocked.Increment(ref leavingGot);
            await leaving.Subscribe("/flags", (sender, e) => { });
            await staying.Subscribe("/flags", (sender, e) => stayingGot.TrySetResult(true));

            await leaving.Disconnect();
            await publisher.PublishAsync("/flags", "\"yellow\"");

            await Within(stayingGot.Task);
            // Delivery to staying shows that the publish went out; the extra 200 ms gives a stray
            // delivery to leaving time to show.
            Thread.Sleep(200);
            Assert.Equal(0, leavingGot);

            // The socket is closed, and the same client can start a new session.
            Assert.Equal(ConnectionState.Disconnected, leaving.State);
            var firstId = leaving.ClientId;
            // A new Connect handshakes again, so the server gives the client a new ClientId.
            await leaving.Connect();
            Assert.Equal(ConnectionState.Connected, leaving.State);
            Assert.NotEqual(firstId, leaving.ClientId);
        }

        [Fact]
        public async Task DroppedSocketIsReconnectedAndResubscribed()
        {
            // The client goes through the relay, so its sockets can be cut without touching the
            // server.
            using (var relay = new Relay(_server.Port))
            {
                var client = NewClient("ws://127.0.0.1:" + relay.Port + "/faye");
                // A short retry delay keeps the reconnect well inside Within's ten seconds.
                client.Transport.RetryTimeout = TimeSpan.FromMilliseconds(200);
                // A session that was ended and started again recovers as well.
                await client.Connect();
                await client.Disconnect();
                await client.Connect();
                var publisher = await Connected();
                var received = new BlockingCollection<string>();
                await client.Subscribe("/recover", (sender, e) => received.Add((string)e.Data));
                var reconnected = new TaskCompletionSource<bool>();
                // This is subscribed after the Connect calls, so only a reconnect after Drop
                // completes it.
                client.Connected += (sender, e) => reconnected.TrySetResult(true);

                // Closes both ends of every relayed pair, so the client sees its socket drop.
                relay.Drop();

                await Within(reconnected.Task);
                await publisher.PublishAsync("/recover", "\"again\"");
                Assert.True(received.TryTake(out var message, 10000));
                Assert.Equal("again", message);
                // Every socket the client opened went through the relay, so it had to accept a new
                // one after Drop.
                Assert.True(relay.Accepted >= 2);
            }
        }

        [Fact]
        public async Task RestartedServerIsHandshakenAgain()
        {
            var port = Support.FreePort();
            // The test makes its own server on a fixed port, so that a new server can take the
            // same address.
            var server = new FayeServer(port);
            var transport = new RecordingTransport(new WebSocket(server.Url));
            transport.Socket.Log.Output = (data, file) => { };
            var client = new FayeClient(transport);
            client.Transport.RetryTimeout = TimeSpan.FromMilliseconds(200);
            await client.Connect();
            var firstId = client.ClientId;
            var received = new TaskCompletionSource<JToken>();
            await client.Subscribe("/restart", (sender, e) => received.TrySetResult(e.Data));

            // The server is replaced on the same port; the test expects the client to come back
            // under a new ClientId.
            server.Dispose();
            server = new FayeServer(port);
            var publisher = NewClient(server.Url);
            await publisher.Connect();

            // The client resubscribes after its new handshake; publish until it hears again.
            for (var i = 0; i < 50 && !received.Task.IsCompleted; i++)
            {
                // Publishes that land before the client resubscribes reach no one, so the publish
                // repeats: 50 tries 200 ms apart allow about ten seconds.
                await publisher.PublishAsync("/restart", "1");
                await Task.Delay(200);
            }
            // Disposed before the asserts, so a failing assert does not leave the port taken.
            server.Dispose();
            Assert.True(received.Task.IsCompleted);
            Assert.NotEqual(firstId, client.ClientId);
            // The new session holds one connect request open, not two.
            Assert.Single(transport.Sent, x => x.Contains("/meta/connect") && x.Contains(client.ClientId));
        }

        [Fact]
        public async Task TaskHelpersTimeOutCancelAndLog()
        {
            var never = new TaskCompletionSource<int>().Task;
            // A 50 ms limit on a task that never completes.
            await Assert.ThrowsAsync<TimeoutException>(() => never.WithTimeout(50));
            await Assert.ThrowsAsync<TimeoutException>(() => ((Task)never).WithTimeout(0));
            // Timeout.Infinite is -1, and Assert.Same shows the very same task comes back,
            // unwrapped.
            Assert.Same(never, never.WithTimeout(Timeout.Infinite));
            // A task that is already done yields its value inside the limit.
            Assert.Equal(5, await Task.FromResult(5).WithTimeout(50));
            var failing = Task.FromException<int>(new InvalidOperationException("inner"));
            // The inner task fails after about 20 ms, well inside 1000 ms, so its own exception
            // comes through and not a timeout.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Task.Delay(20).ContinueWith(t => failing).Unwrap().WithTimeout(1000));

            var cancel = new CancellationTokenSource();
            // Cancelled after the wait has begun; never stays pending, so only the token can end
            // waiting.
            var waiting = never.WithCancellation(cancel.Token);
            cancel.Cancel();
            await Assert.ThrowsAsync<OperationCanceledException>(() => waiting);

            // An in-memory NLog target that keeps each message's text, for every level, so the
            // test can search what LogExceptions wrote.
            var memory = new NLog.Targets.MemoryTarget { Layout = "${message}" };
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(memory);
            NLog.LogManager.Configuration = config;
            // Not awaited, so only LogExceptions can observe the fault and log it.
            Task.Run(() => throw new InvalidOperationException("lost passing")).LogExceptions();
            Assert.True(Support.Eventually(() => memory.Logs.Any(x => x.Contains("lost passing"))));
        }

        /// <summary>
        /// A loopback TCP relay to the Faye server whose open connections can be cut.
        /// </summary>
        private class Relay : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port; the Port property reads it back after
            /// Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Holds both ends of every relayed pair, so Drop can close them all.
            /// </summary>
            private readonly List<TcpClient> _open = new List<TcpClient>();
            private readonly int _target;
            public int Accepted;

            public Relay(int target)
            {
                _target = target;
                _listener.Start();
                Task.Run(Accept);
            }

            public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

            private async Task Accept()
            {
                while (true)
                {
                    var incoming = await _listener.AcceptTcpClientAsync();
                    // Each incoming connection gets its own connection to the server.
                    var outgoing = new TcpClient("127.0.0.1", _target);
                    lock (_open)
                        _open.AddRange(new[] { incoming, outgoing });
                    Interlocked.Increment(ref Accepted);
                    // Each direction copies until its source ends and then closes the other side,
                    // so a close on either end tears down the whole pair.
                    _ = incoming.GetStream().CopyToAsync(outgoing.GetStream()).ContinueWith(t => outgoing.Close());
                    _ = outgoing.GetStream().CopyToAsync(incoming.GetStream()).ContinueWith(t => incoming.Close());
                }
            }

            public void Drop()
            {
                lock (_open)
                {
                    _open.ForEach(x => x.Close());
                    // Emptied so that a later Drop or Dispose does not close the same clients
                    // again.
                    _open.Clear();
                }
            }

            public void Dispose()
            {
                Drop();
                _listener.Stop();
            }
        }
    }
}
