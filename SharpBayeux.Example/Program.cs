using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharpBayeux.Transports;
using WebSocketSharp;

namespace SharpBayeux.Example
{
    /// <summary>
    /// Connects to a Bayeux server, subscribes to a channel, publishes each JSON message given,
    /// prints what arrives on the channel, then unsubscribes and disconnects.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: SharpBayeux.Example <server url> <channel> <json message> [<json message> ...]");
                return;
            }
            var channel = args[1];
            var messages = args.Skip(2).ToList();
            var socket = new WebSocket(args[0]);
            // The socket's own log would print a refused connection's stack trace.
            socket.Log.Output = (data, file) => { };
            var client = new FayeClient(new WebsocketTransport(socket));
            var received = new SemaphoreSlim(0);
            try
            {
                await client.Connect();
                Console.WriteLine("Connected as {0}", client.ClientId);

                await client.Subscribe(channel, (sender, e) =>
                {
                    Console.WriteLine("Received on {0}: {1}", e.Channel, e.Data.ToString(Formatting.None));
                    received.Release();
                });
                foreach (var message in messages)
                {
                    await client.PublishAsync(channel, message);
                    Console.WriteLine("Published to {0}: {1}", channel, message);
                }
                // Each message comes back on the channel; wait a few seconds at most for them.
                foreach (var message in messages)
                    await received.WaitAsync(TimeSpan.FromSeconds(5));

                await client.Unsubscribe(channel);
                await client.Disconnect();
                Console.WriteLine("Disconnected");
            }
            catch (HandshakeException ex)
            {
                Console.WriteLine(ex.Message);
            }
            catch (BayeuxException ex)
            {
                Console.WriteLine("Refused by the server: {0}", ex.Message);
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
