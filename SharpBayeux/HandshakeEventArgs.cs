/*
 * Carries a handshake response message to event handlers; the property is read-only after
 * construction.
 */
using System;

namespace SharpBayeux
{
    public class HandshakeEventArgs : EventArgs
    {
        public HandshakeResponseMessage Response { get; private set; }

        public HandshakeEventArgs(HandshakeResponseMessage response)
            :base()
        {
            Response = response;
        }
    }
}
