using System;

namespace SPAA05.Shared.DataSources
{
    /// <summary>
    /// Something that connects, with its current state and an event for each change.
    /// </summary>
    public interface IConnectable
    {
        ConnectionState State { get; }

        event EventHandler Connecting;
        event EventHandler Connected;
        event EventHandler Disconnected;
    }
}
