using System;
using System.Collections.Generic;
using System.Linq;
using XT.Shared;
using System.Net.Sockets;
using SPAA05.Shared.DataSources;
using Newtonsoft.Json;

namespace XT.External
{
    public class External
    {
        /// <summary>
        /// Each instance has a server of its own.
        /// </summary>
        private TcpServerDataSource _server;
        private readonly Dictionary<Guid, XTProtocol> _protos = new Dictionary<Guid, XTProtocol>(); 

        public External(int port = 20202)
        {
            //Create server
            _server = new TcpServerDataSource(port);

            //Setup event handlers
            _server.ClientConnected += ServerOnClientConnected;
            _server.ClientDisconnected += ServerOnClientDisconnected;
        }

        /// <summary>
        /// Removing an unknown id is a no-op, so a disconnect without a matching connect is
        /// harmless.
        /// </summary>
        private void ServerOnClientDisconnected(object sender, ClientConnectArgs e)
        {
            //Remove disconnected client
            lock (_protos)
                _protos.Remove(e.Id);
        }

        private void ServerOnClientConnected(object sender, ClientConnectArgs e)
        {
            //Create client source from server
            var client = new ClientOnTcpServerSource(_server, e.Id);

            //Create protocol
            var proto = new XTProtocol();

            //Attach client source to protocol
            proto.Attach(client);

            //Add client to dictionary
            lock (_protos)
                _protos[e.Id] = proto;
        }

        public void SendToAll(XTLine line)
        {
            // ToList snapshots the values, under the lock that connect and disconnect events take,
            // so they cannot break this loop.
            List<XTProtocol> protos;
            lock (_protos)
                protos = _protos.Values.ToList();
            protos.ForEach(x =>
            {
                
                x.Write(line);
            });
        }

        public void Start()
        {
            _server.Start();
        }
    }
}
