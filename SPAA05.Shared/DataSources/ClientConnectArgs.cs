/*
 * Event data that carries the Guid TcpServerDataSource gives an accepted client.
 */
using System;

namespace SPAA05.Shared.DataSources
{
    public class ClientConnectArgs : EventArgs
    {
        public Guid Id { get; private set; }

        public ClientConnectArgs(Guid id)
        {
            Id = id;
        }
    }
}
