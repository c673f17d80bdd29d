/*
 * Start makes a TcpListener on the given port and runs an endless accept loop on the thread pool.
 * Each accepted client is stored in _clients under a new Guid, ClientConnected is raised, and a
 * read task of its own starts. Each chunk that task reads goes to the ClientOnTcpServerSource
 * found in _sources under the same Guid. When the stream ends or throws IOException, both entries
 * are removed, the client is closed and ClientDisconnected is raised. Write finds the client by
 * Guid, so the Guid is the only handle callers need.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SPAA05.Shared.DataSources
{
    /// <summary>
    /// Listens on a TCP port on all interfaces; each accepted client gets its own Id, and its bytes
    /// reach the ClientOnTcpServerSource registered under that Id.
    /// </summary>
    public class TcpServerDataSource
    {
        private readonly int _port;
        /// <summary>
        /// Both maps use the same Guid as key; they are concurrent because the accept loop, every
        /// read task and Write callers reach them from different threads.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TcpClient> _clients = new ConcurrentDictionary<Guid, TcpClient>();
        private readonly ConcurrentDictionary<Guid, ClientOnTcpServerSource> _sources = new ConcurrentDictionary<Guid, ClientOnTcpServerSource>();
        private TcpListener _listener;

        public event EventHandler<ClientConnectArgs> ClientConnected;
        public event EventHandler<ClientConnectArgs> ClientDisconnected;

        public TcpServerDataSource(int port)
        {
            _port = port;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            Task.Run(AcceptClients);
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var id = Guid.NewGuid();
                _clients[id] = client;
                // Raised before reading starts, so a handler can register the client's source first.
                Raise(ClientConnected, id);
                // Not awaited, so the next accept does not wait on this client's reads.
                _ = Task.Run(() => ReadClient(id, client));
            }
        }

        private async Task ReadClient(Guid id, TcpClient client)
        {
            var buffer = new byte[4096];
            try
            {
                var stream = client.GetStream();
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    ClientOnTcpServerSource source;
                    // Bytes read before Register runs for this Id are dropped. The Take copy is
                    // needed because the next read reuses buffer: a 10-byte read hands on a new
                    // 10-byte array.
                    if (_sources.TryGetValue(id, out source))
                        source.Receive(buffer.Take(count).ToArray());
                }
            }
            catch (IOException)
            {
            }
            // Reached when ReadAsync returns 0, which means the peer closed, or after an
            // IOException.
            ClientOnTcpServerSource removed;
            _sources.TryRemove(id, out removed);
            // TryRemove sets client to the stored entry, the same object AcceptClients added under
            // this Id.
            _clients.TryRemove(id, out client);
            client.Close();
            Raise(ClientDisconnected, id);
        }

        internal void Register(Guid id, ClientOnTcpServerSource source)
        {
            _sources[id] = source;
        }

        /// <summary>
        /// A client that is gone or closing is skipped; its read loop reports the disconnect.
        /// </summary>
        internal void Write(Guid id, byte[] data)
        {
            TcpClient client;
            if (!_clients.TryGetValue(id, out client))
                return;
            try
            {
                client.GetStream().Write(data, 0, data.Length);
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Raise(EventHandler<ClientConnectArgs> handler, Guid id)
        {
            if (handler != null)
                handler(this, new ClientConnectArgs(id));
        }
    }
}
