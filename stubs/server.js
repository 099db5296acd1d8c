// STAND-IN, not the real services. One local server for tests and hand runs that plays:
//  - the relay: a Socket.IO server the agent connects to. A tester POSTs /relay/send {event, data}
//    to push a command to the connected agents; every event an agent sends is recorded and printed,
//    readable at GET /relay/events?since=N (and /relay/clients for the handshake auth).
//  - the licence API: POST .../auth/agent-jwt always refuses (403 with an "error" field).
//  - object storage: PUT /storage/<key> stores the body under the data folder, GET returns it.
//  - the update server: GET /update/latest.txt serves the version a tester sets with
//    POST /update/latest {version} (starts at --latest / STUB_LATEST, default 1.0.0).
// Usage: node stubs/server.js [--port N] [--data DIR]   (or STUB_PORT / STUB_DATA); port 0 picks one.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const { Server } = require('socket.io');

function arg(name, env, def) {
  const i = process.argv.indexOf('--' + name);
  return i > 0 ? process.argv[i + 1] : (process.env[env] || def);
}
const port = Number(arg('port', 'STUB_PORT', '4100'));
const dataDir = path.resolve(arg('data', 'STUB_DATA', path.join(__dirname, 'data')));
fs.mkdirSync(path.join(dataDir, 'storage'), { recursive: true });

let latest = arg('latest', 'STUB_LATEST', '1.0.0');
const events = [];
const clients = [];

function readBody(req) {
  return new Promise((resolve) => {
    const parts = [];
    req.on('data', (c) => parts.push(c));
    req.on('end', () => resolve(Buffer.concat(parts)));
  });
}
function json(res, status, obj) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(obj));
}
function storagePath(key) {
  return path.join(dataDir, 'storage', encodeURIComponent(decodeURIComponent(key)));
}

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://localhost');
  const body = await readBody(req);
  try {
    if (req.method === 'POST' && url.pathname === '/relay/send') {
      const { event, data } = JSON.parse(body.toString() || '{}');
      io.emit(event, data);
      console.log(`relay → agent ${event}`);
      return json(res, 200, { sent: io.engine.clientsCount });
    }
    if (req.method === 'GET' && url.pathname === '/relay/events') {
      const since = Number(url.searchParams.get('since') || 0);
      return json(res, 200, events.slice(since));
    }
    if (req.method === 'GET' && url.pathname === '/relay/clients') {
      return json(res, 200, clients);
    }
    if (req.method === 'POST' && url.pathname.endsWith('/auth/agent-jwt')) {
      return json(res, 403, { error: 'Lisans sunucusu (stand-in) aktivasyonu reddetti' });
    }
    if (req.method === 'GET' && url.pathname === '/update/latest.txt') {
      res.writeHead(200, { 'Content-Type': 'text/plain' });
      return res.end(latest + '\n');
    }
    if (req.method === 'POST' && url.pathname === '/update/latest') {
      latest = JSON.parse(body.toString()).version;
      return json(res, 200, { latest });
    }
    if (url.pathname.startsWith('/storage/')) {
      const file = storagePath(url.pathname.slice('/storage/'.length));
      if (req.method === 'PUT') {
        fs.writeFileSync(file, body);
        console.log(`storage PUT ${url.pathname} (${body.length} bytes)`);
        return json(res, 200, { size: body.length });
      }
      if (req.method === 'GET' && fs.existsSync(file)) {
        res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
        return res.end(fs.readFileSync(file));
      }
    }
    json(res, 404, { error: 'not found' });
  } catch (e) {
    json(res, 500, { error: String(e && e.message || e) });
  }
});

const io = new Server(server, { maxHttpBufferSize: 50e6 });
io.on('connection', (socket) => {
  clients.push({ id: socket.id, auth: socket.handshake.auth, at: Date.now() });
  console.log(`relay: agent connected ${socket.id} agentId=${socket.handshake.auth && socket.handshake.auth.agentId}`);
  socket.onAny((event, ...args) => {
    events.push({ event, data: args[0], at: Date.now() });
    console.log(`agent → relay ${event} ${JSON.stringify(args[0]).slice(0, 300)}`);
  });
  socket.on('disconnect', (reason) => console.log(`relay: agent disconnected ${socket.id} (${reason})`));
});

server.listen(port, '127.0.0.1', () => {
  console.log(`stub listening ${server.address().port}`);
});
