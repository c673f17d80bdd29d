// The Bayeux server that SharpBayeux talks to: the real Faye server from npm, mounted at /faye on
// 127.0.0.1 and the port in FAYE_PORT (8000 if unset; 0 takes a free one). Prints its port.
const http = require('http');
const faye = require('faye');

const server = http.createServer();
new faye.NodeAdapter({ mount: '/faye' }).attach(server);
server.listen(process.env.FAYE_PORT || 8000, '127.0.0.1', () => {
  console.log(`Faye listening on ws://127.0.0.1:${server.address().port}/faye`);
});
