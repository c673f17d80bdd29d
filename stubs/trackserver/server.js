// Stand-in for the track server that TrackManager reads: serves /x2tracker/tracks (the track
// names, comma-separated) and /x2tracker/tracks/{name} (that track's SVG) from the files in tracks/.
// Usage: node stubs/trackserver/server.js [port], then XT_TRACK_SERVER=http://127.0.0.1:<port>
const fs = require('fs');
const http = require('http');
const path = require('path');

const folder = path.join(__dirname, 'tracks');
const port = +(process.argv[2] || 8080);

http.createServer((request, response) => {
  const names = fs.readdirSync(folder).filter((f) => f.endsWith('.svg')).map((f) => f.slice(0, -4));
  const match = decodeURIComponent(request.url).match(/^\/x2tracker\/tracks(?:\/([^/]+))?$/);
  if (match && !match[1]) return response.end(names.join(','));
  if (match && names.includes(match[1])) {
    response.setHeader('Content-Type', 'image/svg+xml');
    return response.end(fs.readFileSync(path.join(folder, match[1] + '.svg')));
  }
  response.statusCode = 404;
  response.end();
}).listen(port, '127.0.0.1', () => {
  console.log(`Track server stand-in on http://127.0.0.1:${port}, tracks: ${fs.readdirSync(folder).join(', ')}`);
});
