/*
 * Holds the State of something that connects and raises Connecting, Connected and Disconnected for
 * it; only subclasses can change State, through the protected On methods, so any handler already
 * reads the new State. Before any call, State is Disconnected, because that member is the enum's
 * value 0.
 */
using System;

namespace SPAA05.Shared.DataSources
{
    /// <summary>
    /// Starts Disconnected; each On method sets the state, then raises its event.
    /// </summary>
    public abstract class BaseConnectable : IConnectable
    {
        public ConnectionState State { get; protected set; }

        public event EventHandler Connecting;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        protected virtual void OnConnecting()
        {
            State = ConnectionState.Connecting;
            Raise(Connecting);
        }

        protected virtual void OnConnected()
        {
            State = ConnectionState.Connected;
            Raise(Connected);
        }

        protected virtual void OnDisconnected()
        {
            State = ConnectionState.Disconnected;
            Raise(Disconnected);
        }

        private void Raise(EventHandler handler)
        {
            // The field's value is passed in, so a null handler means nobody subscribed, and then
            // nothing is raised.
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
