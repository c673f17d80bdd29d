using System;

namespace SPAA05.Shared.DataSources
{
    /// <summary>
    /// The DataSource of one client of a TcpServerDataSource: it receives that client's bytes and
    /// writes to that client only.
    /// </summary>
    public class ClientOnTcpServerSource : DataSource
    {
        private readonly TcpServerDataSource _server;
        private readonly Guid _id;

        public ClientOnTcpServerSource(TcpServerDataSource server, Guid id)
        {
            _server = server;
            _id = id;
            _server.Register(id, this);
        }

        public override void Write(byte[] data)
        {
            _server.Write(_id, data);
        }

        internal void Receive(byte[] data)
        {
            OnDataReceived(data);
        }
    }
}
