// STAND-IN, not the real services. One local server for tests and hand runs that plays:
//  - the relay: a Socket.IO server the agent connects to. A tester POSTs /relay/send {event, data}
//    to push a command to the connected agents; every event an agent sends is recorded and printed,
//    readable at GET /relay/events?since=N (and /relay/clients for the handshake auth).
//  - the licence API: POST .../auth/agent-jwt always refuses (403 with an "error" field).
//  - object storage: PUT /storage/<key> stores the body under the data folder, GET returns it.
//  - the update server: GET /update/latest.txt serves the version a tester sets with
//    POST /update/latest {version} (starts at --latest / STUB_LATEST, default 1.0.0).
//  - web.whatsapp.com: an HTTPS listener (self-signed certificate made with openssl at start) whose
//    page shows a QR canvas until a tester POSTs /wa/scan, then the logged-in state. The stand-in
//    wa-js (wa-js.js) stores what it sends here: /wa/messages, /wa/statuses (GET to read them).
// Usage: node stubs/server.js [--port N] [--wa-port N] [--data DIR] [--latest V]
//        (or STUB_PORT / STUB_WA_PORT / STUB_DATA / STUB_LATEST); port 0 picks a free one.
'use strict';
const http = require('http');
const https = require('https');
const { execFileSync } = require('child_process');
const fs = require('fs');
const path = require('path');
const { Server } = require('socket.io');

function arg(name, env, def) {
  const i = process.argv.indexOf('--' + name);
  return i > 0 ? process.argv[i + 1] : (process.env[env] || def);
}
const port = Number(arg('port', 'STUB_PORT', '4100'));
const waPort = Number(arg('wa-port', 'STUB_WA_PORT', '4443'));
const dataDir = path.resolve(arg('data', 'STUB_DATA', path.join(__dirname, 'data')));
fs.mkdirSync(path.join(dataDir, 'storage'), { recursive: true });

let latest = arg('latest', 'STUB_LATEST', '1.0.0');
const events = [];
const wa = { scanned: false, seq: 0, messages: [], statuses: [] };
const WA_PAGE = `<!doctype html><html><head><meta charset="utf-8"><title>WhatsApp (stand-in)</title></head>
<body><h1>WhatsApp Web (stand-in)</h1><div id="app"></div><script>
var app = document.getElementById('app');
function qr() {
  var c = document.createElement('canvas'), g = c.getContext('2d');
  c.width = c.height = 264; c.setAttribute('aria-label', 'Scan me!');
  g.fillStyle = '#fff'; g.fillRect(0, 0, 264, 264); g.fillStyle = '#000';
  for (var y = 0; y < 33; y++) for (var x = 0; x < 33; x++) if (Math.random() < 0.5) g.fillRect(x * 8, y * 8, 8, 8);
  return c;
}
function poll() {
  fetch('/wa/state').then(function (r) { return r.json(); }).then(function (s) {
    if (s.scanned) app.textContent = 'Bağlı';
    else if (!app.querySelector('canvas')) app.appendChild(qr());
  });
}
poll(); setInterval(poll, 1000);
</script></body></html>`;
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

function waRoute(req, res, url, body) {
  if (url.pathname !== '/' && !url.pathname.startsWith('/wa/')) return false;
  const input = body.length ? JSON.parse(body.toString()) : {};
  const route = req.method + ' ' + url.pathname;
  if (route === 'GET /') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    return res.end(WA_PAGE);
  }
  if (route === 'GET /wa/state') return json(res, 200, { scanned: wa.scanned });
  if (route === 'POST /wa/scan') { wa.scanned = true; console.log('wa: QR scanned'); return json(res, 200, { scanned: true }); }
  if (route === 'GET /wa/messages') return json(res, 200, wa.messages);
  if (route === 'GET /wa/statuses') return json(res, 200, wa.statuses);
  if (route === 'GET /wa/chats') {
    const chats = new Map();
    for (const m of wa.messages) chats.set(m.to, { id: m.to, name: m.to, t: m.t });
    return json(res, 200, [...chats.values()]);
  }
  if (route === 'POST /wa/messages' || route === 'POST /wa/statuses') {
    const list = route.endsWith('messages') ? wa.messages : wa.statuses;
    const item = { ...input, id: 'stub-' + ++wa.seq, t: Math.floor(Date.now() / 1000) };
    list.push(item);
    console.log(`wa: stored ${item.type} ${item.id} → ${item.to || 'status'}`);
    return json(res, 200, item);
  }
  if (route === 'POST /wa/statuses/delete') {
    const i = wa.statuses.findIndex((st) => st.id === input.id);
    if (i < 0) return json(res, 404, { error: 'status bulunamadı: ' + input.id });
    wa.statuses.splice(i, 1);
    return json(res, 200, { deleted: input.id });
  }
  return false;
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
    if (waRoute(req, res, url, body) !== false) return;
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

const keyFile = path.join(dataDir, 'wa-key.pem');
const certFile = path.join(dataDir, 'wa-cert.pem');
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', keyFile, '-out', certFile,
  '-days', '30', '-subj', '/CN=web.whatsapp.com'], { stdio: 'ignore' });
const waServer = https.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) }, async (req, res) => {
  const url = new URL(req.url, 'https://web.whatsapp.com');
  const body = await readBody(req);
  try {
    if (waRoute(req, res, url, body) === false) json(res, 404, { error: 'not found' });
  } catch (e) {
    json(res, 500, { error: String(e && e.message || e) });
  }
});

server.listen(port, '127.0.0.1', () => {
  waServer.listen(waPort, '127.0.0.1', () => {
    console.log(`stub listening ${server.address().port} ${waServer.address().port}`);
  });
});
