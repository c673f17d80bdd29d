using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebSocketSharp;
using SPAA05.Shared.DataSources;

namespace SharpBayeux.Transports
{
    /// <summary>
    /// Transport Delegate, to point to the ReceiveMessage Event.
    /// </summary>
    public delegate void MessageReceived(object sender, MessageEventArgs args);

    /// <summary>
    /// Defines a bayeux transport
    /// </summary>
    public interface ITransport : IConnectable , IDisposable
    {
        /// <summary>
        /// Send the specified message
        /// </summary>
        /// <param name="message">Message.</param>
        bool Send(string message);

        /// <summary>
        /// Connect the transport.
        /// </summary>
        Task Connect();

        /// <summary>
        /// Disconnect the transport.
        /// </summary>
        Task Disconnect();

        
        /// <summary>
        /// Occurs when a message on the connection is recieved.
        /// </summary>
        event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Retry when connect HAS been made, enable/disable
        /// </summary>
        bool RetryEnabled { get; set; }
        
        /// <summary>
        /// Sets the connection open timeout. 
        /// </summary>
        /// <value>The timeout.</value>
        TimeSpan ConnectionOpenTimeout { get; set; }

        /// <summary>
        /// Sets the retry timeout.
        /// </summary>
        /// <value>The timeout.</value>
        TimeSpan RetryTimeout { get; set; }

        /// <summary>
        /// Sets the handshake timeout.
        /// </summary>
        /// <value>The timeout.</value>
        TimeSpan HandshakeTimeout { get; set; }

        /// <summary>
        /// Gets the supported connection types.
        /// </summary>
        /// <value>The supported connection types.</value>
        IList<string> SupportedConnectionTypes { get; }
    }
}
