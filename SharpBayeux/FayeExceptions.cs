/*
 * Defines two exception types: a handshake failure built either from response details or from a
 * timeout, and a general Bayeux error that can also wrap another exception.
 */
using System;

namespace SharpBayeux
{
    public class HandshakeException : Exception
    {
        public HandshakeException(string responseDetails)
            : base(String.Format("Handshaking with server failed: {0}", responseDetails))
        {
        }

        /// <summary>
        /// The message shows the timeout in milliseconds, so a 3 second timeout reads as 3000.
        /// </summary>
        public HandshakeException(TimeSpan timeoutValue)
            : base(String.Format("Timed out at {0} milliseconds waiting for server to respond to handshake request.",
                timeoutValue.TotalMilliseconds))
        {
        }

    }

    public class BayeuxException : Exception
    {
        public BayeuxException(string message) : base(message)
        {
        }

        public BayeuxException(Exception inner,string message="External exception") : base(message,inner)
        {
            
        }
    }

}
