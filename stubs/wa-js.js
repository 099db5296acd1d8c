// STAND-IN for wa-js, not the real library: the WPP object that WhatsAppService's bridge script
// calls, with only the members it calls. whatsapp-setup.sh lays it into the agent's wa-js cache.
// It becomes ready once the stand-in page's QR is scanned, and each call is real work against the
// stub server (stubs/server.js), which stores what is sent and answers the lists from that store.
(function () {
  if (window.WPP) return;

  function call(method, path, body) {
    return fetch('/wa/' + path, {
      method: method,
      headers: { 'Content-Type': 'application/json' },
      body: body ? JSON.stringify(body) : undefined,
    }).then(function (r) {
      return r.json().then(function (j) {
        if (!r.ok) throw new Error(j.error || 'HTTP ' + r.status);
        return j;
      });
    });
  }
  function asMsg(m) { return Object.assign({}, m, { id: { _serialized: m.id }, fromMe: true }); }

  var waiting = [];
  var WPP = window.WPP = {
    webpack: { onReady: function (cb) { waiting.push(cb); } },
    chat: {},
    status: {},
    on: function () {},
  };

  var chat = {
    sendTextMessage: function (to, text) {
      return call('POST', 'messages', { to: to, type: 'chat', body: text }).then(asMsg);
    },
    sendFileMessage: function (to, dataUrl, options) {
      var o = options || {};
      return call('POST', 'messages', {
        to: to, type: o.type || 'document', filename: o.filename || null, caption: o.caption || '', data: dataUrl,
      }).then(asMsg);
    },
    list: function () {
      return call('GET', 'chats').then(function (l) {
        return l.map(function (c) { return { id: { _serialized: c.id }, name: c.name, t: c.t }; });
      });
    },
    getMessages: function (chatId) {
      return call('GET', chatId === 'status@broadcast' ? 'statuses' : 'messages').then(function (l) {
        return l.filter(function (m) { return chatId === 'status@broadcast' || m.to === chatId; }).map(asMsg);
      });
    },
    deleteMessage: function (chatId, id) { return call('POST', 'statuses/delete', { id: id }); },
  };
  var status = {
    sendTextStatus: function (text, options) {
      return call('POST', 'statuses', { type: 'chat', body: text, backgroundColor: (options || {}).backgroundColor || null })
        .then(asMsg);
    },
    getMyStatus: function () {
      return call('GET', 'statuses').then(function (l) { return { msgs: l.map(asMsg) }; });
    },
    deleteStatus: function (id) { return call('POST', 'statuses/delete', { id: id }); },
  };

  var timer = setInterval(function () {
    call('GET', 'state').then(function (s) {
      if (!s.scanned) return;
      clearInterval(timer);
      Object.assign(WPP.chat, chat);
      Object.assign(WPP.status, status);
      WPP.webpack.onReady = function (cb) { cb(); };
      waiting.splice(0).forEach(function (cb) { cb(); });
    }).catch(function () {});
  }, 1000);
})();
