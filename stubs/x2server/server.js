// Stand-in for an X2 timing server: sends a JSON-lines session file to each client that connects,
// the first line at once and then one line every few seconds, in the line format that the
// MylapsSDK stand-in reads (see the README).
// Usage: node stubs/x2server/server.js [session file] [port] [seconds between lines]
const fs = require('fs');
const net = require('net');
const path = require('path');

const file = process.argv[2] || path.join(__dirname, 'session.jsonl');
const port = +(process.argv[3] || 50100);
const interval = 1000 * +(process.argv[4] || 3);
const lines = fs.readFileSync(file, 'utf8').split('\n').filter((line) => line.trim());

net.createServer((socket) => {
  let next = 0;
  const send = () => {
    if (next < lines.length) socket.write(lines[next++] + '\n');
    else clearInterval(timer);
  };
  const timer = setInterval(send, interval);
  send();
  socket.on('close', () => clearInterval(timer));
  socket.on('error', () => {});
}).listen(port, '127.0.0.1', () => {
  console.log(`X2 server stand-in on 127.0.0.1:${port}, sending ${lines.length} lines of ${file}`);
});
