using System;
using System.Threading.Tasks;
using SharpBayeux.Transports;
using SPAA05.Shared.DataSources;

namespace SharpBayeux
{
    /// <summary>
    /// IFayeClient defines the core Faye protocol
    /// </summary>
    public interface IFayeClient : IConnectable
    {
        /// <summary>
        /// Gets the unique client Id
        /// </summary>
        /// <value>The id.</value>
        string ClientId { get; }

        /// <summary>
        /// Gets the transport.
        /// </summary>
        /// <value>The transport.</value>
        ITransport Transport { get; }

        /// <summary>
        /// Connects this instance.
        /// </summary>
        /// <returns>The connect.</returns>
        Task Connect();

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        /// <returns>The disconnect.</returns>
        Task Disconnect();

        /// <summary>
        /// Publishes the async.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="channel">Channel.</param>
        /// <param name="jsonData">Json data.</param>
        Task PublishAsync(string channel, string jsonData);
        
        /// <summary>
        /// Publish message.
        /// </summary>
        /// <param name="channel">The channel to publish to.</param>
        /// <param name="jsonData">The data to be published.</param>
        void Publish(string channel, string jsonData);

        /// <summary>
        /// Subscribe to a channel
        /// </summary>
        /// <param name="channel">The channel to subscribe to.</param>
        /// <param name="messageReceivedAction">The action to be executed when a message is received.</param>
        Task Subscribe(string channel, EventHandler<MessageReceivedArgs> messageReceivedAction);

        /// <summary>
        /// Unsubscribe from a channel
        /// </summary>
        /// <param name="channel">The channel to unsubscribe from.</param>
        Task Unsubscribe(string channel);

        /// <summary>
        /// Enables or disable retry timeout logic.
        /// </summary>
        /// <value><c>true</c> if retry timeout; otherwise, <c>false</c>.</value>
        bool RetryEnabled { get; set; }

        /// <summary>
        /// Occurs when handshake complete.
        /// </summary>
        event EventHandler<HandshakeEventArgs> HandshakeComplete;

        /// <summary>
        /// Occurs when a channel message is received.
        /// </summary>
        event EventHandler<MessageReceivedArgs> MessageReceived;
    }

    /// <summary>
    /// Meta channels defined in the Faye protocol.
    /// </summary>
    internal static class MetaChannel
    {
        /// <summary>
        /// Used to maintain client connection.
        /// </summary>
        internal const string Connect = "/meta/connect";

        /// <summary>
        /// Used to subscribe to channels.
        /// </summary>
        internal const string Subscribe = "/meta/subscribe";

        /// <summary>
        /// Used to unsubscribe from channels.
        /// </summary>
        internal const string Unsubscribe = "/meta/unsubscribe";

        /// <summary>
        /// Used to negotiate connections
        /// </summary>
        internal const string Handshake = "/meta/handshake";

        /// <summary>
        /// Used to end connections
        /// </summary>
        internal const string Disconnect = "/meta/disconnect";
    }

    /// <summary>
    /// Reconnect method for responses to meta/connect messages.
    /// </summary>
    public enum Reconnect
    {
        /// <summary>
        /// Retry the connect without a new handshake.
        /// </summary>
        Retry,
        /// <summary>
        /// Perform a new handshake before reconnecting.
        /// </summary>
        Handshake,
        /// <summary>
        /// Do not reconnect.
        /// </summary>
        None
    }
}
