/*
 * Base class for transports that send raw message strings. It holds default timeouts and a retry
 * flag, refuses to send unless the connection state is Connected, and lets subclasses raise
 * MessageReceived. Subclasses supply connecting, disconnecting, the actual send and their
 * connection type names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using SPAA05.Shared.DataSources;
using WebSocketSharp;

namespace SharpBayeux.Transports
{
    public abstract class BaseTransport : BaseConnectable, ITransport
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<MessageEventArgs> MessageReceived;
            
        /// <summary>
        /// Defaults are retries off, a 3 s handshake, a 5 s retry and a 20 s connection-open
        /// timeout; callers can change each through its setter.
        /// </summary>
        protected BaseTransport()
        {
            RetryEnabled = false;
            HandshakeTimeout = TimeSpan.FromSeconds(3);
            RetryTimeout = TimeSpan.FromSeconds(5);
            ConnectionOpenTimeout = TimeSpan.FromSeconds(20);
        }

        public bool RetryEnabled { get; set; }
        public TimeSpan HandshakeTimeout { get; set; }

        public TimeSpan ConnectionOpenTimeout { get; set; }
        public TimeSpan RetryTimeout { get; set; }

        public abstract Task Connect();

        public abstract Task Disconnect();
        public abstract bool SendInternal(string message);
        public abstract IList<string> SupportedConnectionTypes { get; }
        public virtual bool Send(string message)
        {
            // Any other state drops the message and returns false without calling SendInternal.
            if (State != ConnectionState.Connected)
            {
                _logger.Error("Transport currently unavailable, dropping message");
                return false;
            }
            return SendInternal(message);
        }

        protected virtual void OnMessageReceived(MessageEventArgs args)
        {
            if (MessageReceived != null)
                MessageReceived(this, args);
        }

        public virtual void Dispose()
        {
        }
    }
}
