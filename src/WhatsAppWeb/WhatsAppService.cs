/*
 * Runs WhatsApp Web in a headless Chromium driven by Playwright and exposes sending, chat listing
 * and status (story) operations as async C# calls on one shared instance. Startup injects the
 * wa-js bundle plus a bridge script into every page, and the page talks back only by posting JSON
 * strings to an exposed __waBridge function. Each operation builds a script tagged with a unique
 * request id, evaluates it and waits for the matching rpc_result, which OnBridgeMessage delivers
 * through the _pending table. OnBridgeMessage also turns QR, login and incoming-message notices
 * into state changes and events. InitializeAsync must finish and the page must report
 * "authenticated" before any operation runs, and EnsureBridgeReady waits for both.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Playwright;
using AlvoVia.Linux.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlvoVia.Linux.WhatsAppWeb;

/// <summary>
/// WhatsApp Web automation (Linux): Playwright → Chromium ile
/// web.whatsapp.com açar, wa-js@3 inject eder, bridge'i
/// <c>window.chrome.webview.postMessage</c> shim'i üzerinden tetikler.
/// Mesaj gönderme / chat list / status post — hepsi wa-js WPP.* üzerinden.
/// </summary>
public sealed class WhatsAppService
{
    /// <summary>
    /// Created by the static initializer; with the constructor private, every caller shares this
    /// one browser, page and request table.
    /// </summary>
    public static WhatsAppService Instance { get; } = new();

    /// <summary>
    /// Becomes true once the page has started loading WhatsApp Web, not once a user is logged in;
    /// nothing in this class sets it back to false.
    /// </summary>
    public bool IsInitialized { get; private set; }
    /// <summary>
    /// Set only when the page posts "authenticated" and cleared by LogoutAsync; every RPC method
    /// blocks in EnsureBridgeReady until it is true.
    /// </summary>
    public bool IsBridgeReady { get; private set; }
    /// <summary>
    /// Flipped to true by "authenticated" and to false by a new QR image or LogoutAsync;
    /// LoginStateChanged fires only on those flips.
    /// </summary>
    public bool IsLoggedIn { get; private set; }
    /// <summary>
    /// Latest QR image as a PNG data URL, used to drop repeated qr_update messages; cleared when
    /// login is detected.
    /// </summary>
    public string? LastQrDataUrl { get; private set; }

    /// <summary>
    /// Playwright objects live for the whole process after a successful start; a failed start
    /// disposes and nulls all three so a later InitializeAsync can retry.
    /// </summary>
    private IPlaywright? _pw;
    private IBrowserContext? _ctx;
    private IPage? _page;
    /// <summary>
    /// One task per start attempt, shared by all concurrent callers of InitializeAsync; null means
    /// no attempt yet or the last one failed.
    /// </summary>
    private TaskCompletionSource<bool>? _initTcs;
    private readonly object _initLock = new();
    /// <summary>
    /// Request counter, only advanced through Interlocked.Increment, so ids stay unique across
    /// threads.
    /// </summary>
    private long _seq;

    /// <summary>
    /// Maps a request id to the task its caller awaits; OnBridgeMessage completes it and
    /// ExecuteRpcAsync removes it, so replies that arrive after a timeout find no entry and are
    /// dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pending = new();
    /// <summary>
    /// Progress callbacks keyed by request id, filled only by SendImageStatusAsync for the span of
    /// its call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<string, string>> _progressSubscribers = new();

    /// <summary>
    /// All four events are raised from OnBridgeMessage inside the __waBridge callback; an exception
    /// thrown by a handler is caught there and only logged.
    /// </summary>
    public event Action<IncomingMessage>? IncomingMessage;
    public event Action<string?>? QrUpdated;
    public event Action<bool>? LoginStateChanged;
    public event Action<string>? LogEvent;

    private WhatsAppService() { }

    /// <summary>
    /// Idempotent start: the first call creates the shared task and launches the browser in the
    /// background, and later calls get that same task until an attempt fails.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_initLock)
        {
            // A pending or finished attempt is reused, so Chromium is launched at most once per
            // successful start.
            if (_initTcs is not null) return _initTcs.Task;
            _initTcs = new TaskCompletionSource<bool>();
        }
        // The launch runs on the thread pool, so the caller gets back a task that completes when
        // the page starts loading or faults with the launch error.
        _ = Task.Run(StartInitializationAsync);
        return _initTcs.Task;
    }

    /// <summary>
    /// Sends plain text through the bridge's sendText, which turns a bare number into a chat id;
    /// the result carries the serialized message id when wa-js returns one.
    /// </summary>
    public async Task<SendResult> SendTextMessageAsync(string phoneOrJid, string text)
    {
        await EnsureBridgeReady();
        // JSON string serialization yields a valid JavaScript string literal, so quotes,
        // backslashes and newlines in user input cannot break out of the script; for example He
        // said "hi" becomes "He said \"hi\"".
        var jsPhone = JsonConvert.SerializeObject(phoneOrJid);
        var jsText = JsonConvert.SerializeObject(text);
        // The id is pasted into single quotes inside the script, which works because it is only
        // "rpc-" followed by digits.
        var rid = NextRequestId();
        // Both branches post an rpc_result with the same id, so a thrown page error reaches the
        // caller as Ok = false with the message instead of as a host timeout.
        var script = $@"
            (async function() {{
                try {{
                    var r = await window.BrivitecWABridge.sendText({jsPhone}, {jsText});
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, id: r && r.id }}));
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        // 60 seconds covers only the wait for the reply; EnsureBridgeReady may already have spent
        // up to 30 seconds before this.
        return ParseSendResult(await ExecuteRpcAsync(rid, script, 60000));
    }

    /// <summary>
    /// Sends a local file as a document attachment; the file name shown to the recipient defaults
    /// to the file's own name when fileName is null or empty.
    /// </summary>
    public async Task<SendResult> SendDocumentMessageAsync(string phoneOrJid, string filePath, string? fileName = null, string? caption = null)
    {
        await EnsureBridgeReady();
        // The whole file is read and base64-encoded into one string, so memory use is about 4/3 of
        // the file size; a 3 MB file becomes a data URL of roughly 4 MB that is embedded in the
        // script text.
        var dataUrl = ReadFileAsDocumentDataUrl(filePath);
        var finalName = string.IsNullOrEmpty(fileName) ? System.IO.Path.GetFileName(filePath) : fileName!;
        var jsPhone = JsonConvert.SerializeObject(phoneOrJid);
        var jsDataUrl = JsonConvert.SerializeObject(dataUrl);
        var jsName = JsonConvert.SerializeObject(finalName);
        var jsCaption = JsonConvert.SerializeObject(caption ?? "");
        var rid = NextRequestId();
        var script = $@"
            (async function() {{
                try {{
                    if (!window.WPP || !WPP.chat || typeof WPP.chat.sendFileMessage !== 'function')
                        throw new Error('WPP.chat.sendFileMessage yok');
                    var jid = ({jsPhone}).indexOf('@') >= 0 ? ({jsPhone}) :
                        ({jsPhone}).replace(/^\+/, '').replace(/\D/g, '') + '@c.us';
                    var p = WPP.chat.sendFileMessage(jid, {jsDataUrl}, {{
                        type: 'document', filename: {jsName}, caption: {jsCaption}
                    }});
                    var raced = await Promise.race([
                        p.then(function (r) {{ return {{ __r: r }}; }}),
                        new Promise(function (resolve) {{ setTimeout(function () {{ resolve({{ __soft: true }}); }}, 60000); }}),
                    ]);
                    if (raced && raced.__soft) {{
                        window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, id: null, via: 'doc-soft' }}));
                    }} else {{
                        var r = raced.__r;
                        window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, id: r && r.id && (r.id._serialized || r.id), via: 'doc' }}));
                    }}
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        // The 120 second host limit is above the 60 second soft limit in the page, so a slow
        // upload normally comes back as a soft success rather than a TimeoutException.
        return ParseSendResult(await ExecuteRpcAsync(rid, script, 120000));
    }

    /// <summary>
    /// Same flow as the document send, except the file is tagged by image extension and sent with
    /// type 'image'; a soft result is marked via "chat-soft".
    /// </summary>
    public async Task<SendResult> SendImageMessageAsync(string phoneOrJid, string imagePath, string? caption = null)
    {
        await EnsureBridgeReady();
        // Missing files throw FileNotFoundException here, before any request id or script exists.
        var dataUrl = ReadFileAsDataUrl(imagePath);
        var jsPhone = JsonConvert.SerializeObject(phoneOrJid);
        var jsDataUrl = JsonConvert.SerializeObject(dataUrl);
        var jsCaption = JsonConvert.SerializeObject(caption ?? "");
        var rid = NextRequestId();
        var script = $@"
            (async function() {{
                try {{
                    if (!window.WPP || !WPP.chat || typeof WPP.chat.sendFileMessage !== 'function')
                        throw new Error('WPP.chat.sendFileMessage yok');
                    var jid = ({jsPhone}).indexOf('@') >= 0 ? ({jsPhone}) :
                        ({jsPhone}).replace(/^\+/, '').replace(/\D/g, '') + '@c.us';
                    var p = WPP.chat.sendFileMessage(jid, {jsDataUrl}, {{ type: 'image', caption: {jsCaption} }});
                    var raced = await Promise.race([
                        p.then(function (r) {{ return {{ __r: r }}; }}),
                        new Promise(function (resolve) {{ setTimeout(function () {{ resolve({{ __soft: true }}); }}, 60000); }}),
                    ]);
                    if (raced && raced.__soft) {{
                        window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, id: null, via: 'chat-soft' }}));
                    }} else {{
                        var r = raced.__r;
                        window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, id: r && r.id && (r.id._serialized || r.id), via: 'chat' }}));
                    }}
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        return ParseSendResult(await ExecuteRpcAsync(rid, script, 120000));
    }

    /// <summary>
    /// Posts a text status; the bridge first tries wa-js's status API and then falls back to a text
    /// message to 'status@broadcast' carrying the colour and white text.
    /// </summary>
    public async Task<SendResult> SendTextStatusAsync(string text, string backgroundColor = "#075E54")
    {
        await EnsureBridgeReady();
        var jsText = JsonConvert.SerializeObject(text);
        var jsBg = JsonConvert.SerializeObject(backgroundColor);
        var rid = NextRequestId();
        // In that fallback an error mentioning 'then is not a function' is reported as success
        // with a null id and via "chat-broadcast-soft"; any other fallback error becomes Ok =
        // false.
        var script = $@"
            (async function() {{
                try {{
                    var r = await window.BrivitecWABridge.sendTextStatus({jsText}, {{ backgroundColor: {jsBg} }});
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, id: r && r.id, via: r && r.via }}));
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        return ParseSendResult(await ExecuteRpcAsync(rid, script, 60000));
    }

    /// <summary>
    /// Posts an image story and can report stages such as uploading, waiting, created, acked,
    /// upload-200, done or error through onProgress while the upload runs.
    /// </summary>
    public async Task<SendResult> SendImageStatusAsync(string imagePath, string? caption = null, Action<string, string>? onProgress = null)
    {
        await EnsureBridgeReady();
        var dataUrl = ReadFileAsDataUrl(imagePath);
        var jsDataUrl = JsonConvert.SerializeObject(dataUrl);
        var jsCaption = JsonConvert.SerializeObject(caption ?? "");
        var rid = NextRequestId();
        // Registered before the script runs, so the first rpc_progress message already finds its
        // callback.
        if (onProgress is not null) _progressSubscribers[rid] = onProgress;

        try
        {
            // The page counts the story as sent on whichever comes first: the send promise
            // resolving, a status message-created or ack event, a patched Notification or
            // service-worker notification, or a 2xx POST whose URL looks like an upload. A
            // heartbeat reports elapsed seconds every 5 seconds, and after 90 seconds the page
            // rejects, which arrives as Ok = false. A send-promise error containing 'then is not a
            // function' is ignored so the other signals can still decide.
            var script = $@"
                (async function() {{
                    var ridStr = '{rid}';
                    function progress(stage, msg) {{
                        try {{
                            window.chrome.webview.postMessage(JSON.stringify({{
                                type: 'rpc_progress', rid: ridStr, stage: stage, message: msg
                            }}));
                        }} catch (e) {{}}
                    }}
                    try {{
                        var r = await window.BrivitecWABridge.sendImageStatus({jsDataUrl}, {{ caption: {jsCaption} }}, progress);
                        window.chrome.webview.postMessage(JSON.stringify({{
                            type: 'rpc_result', rid: ridStr, ok: true, id: r && r.id, via: r && r.via
                        }}));
                    }} catch (e) {{
                        window.chrome.webview.postMessage(JSON.stringify({{
                            type: 'rpc_result', rid: ridStr, ok: false, error: e && e.message ? e.message : String(e)
                        }}));
                    }}
                }})();
            ";
            // 95 seconds leaves room for the page's own 90 second timeout to arrive as a normal
            // error result before the host gives up.
            return ParseSendResult(await ExecuteRpcAsync(rid, script, 95000));
        }
        finally { _progressSubscribers.TryRemove(rid, out _); }
    }

    /// <summary>
    /// Lists the account's own stories, newest first and at most 12, with full media for image and
    /// video items as data URLs in the Thumbnail field.
    /// </summary>
    public async Task<List<StoryItem>> GetMyStoriesAsync()
    {
        await EnsureBridgeReady();
        var rid = NextRequestId();
        // The page reads wa-js's own-status list and, if that is empty, the last 50 of the
        // account's own messages in 'status@broadcast'. Media is fetched four stories at a time by
        // trying up to six download routes in order, and items whose downloads all fail carry the
        // last error in downloadError. Numeric colours are reduced to #RRGGBB by dropping the top
        // byte, so 0xFF075E54 becomes "#075e54".
        var script = $@"
            (async function() {{
                try {{
                    var list = await window.BrivitecWABridge.getMyStories();
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, stories: list }}));
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        // 90 seconds, because up to 12 full images are downloaded and encoded before the reply is
        // sent.
        var jObj = await ExecuteRpcAsync(rid, script, 90000);
        // A failed listing throws with the page's error text, unlike GetChatListAsync, which
        // returns an empty list.
        if (!(jObj.Value<bool?>("ok") ?? false))
            throw new Exception(jObj.Value<string>("error") ?? "Story listesi alinamadi");
        return jObj["stories"]?.ToObject<List<StoryItem>>() ?? [];
    }

    /// <summary>
    /// Deletes one of the account's own stories by serialized message id; the bridge tries wa-js's
    /// status delete first and then a revoke on 'status@broadcast'.
    /// </summary>
    public async Task<bool> DeleteStoryAsync(string msgId)
    {
        await EnsureBridgeReady();
        var jsId = JsonConvert.SerializeObject(msgId);
        var rid = NextRequestId();
        var script = $@"
            (async function() {{
                try {{
                    var r = await window.BrivitecWABridge.deleteStory({jsId});
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, via: r && r.via }}));
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        var jObj = await ExecuteRpcAsync(rid, script, 30000);
        if (!(jObj.Value<bool?>("ok") ?? false))
            throw new Exception(jObj.Value<string>("error") ?? "Story silinemedi");
        // Only success returns; any failure, including the absence of both delete APIs, throws
        // with the page's message.
        return true;
    }

    /// <summary>
    /// Returns all chats with id, display name, group flag, unread count and last-activity time,
    /// newest first.
    /// </summary>
    public async Task<List<ChatItem>> GetChatListAsync()
    {
        await EnsureBridgeReady();
        var rid = NextRequestId();
        // In the page, chats without an id are dropped, a group is any id containing '@g.us', and
        // the name falls back to the contact's formatted name, then push name, then the id itself.
        var script = $@"
            (async function() {{
                try {{
                    var list = await window.BrivitecWABridge.getChatList();
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: true, chats: list }}));
                }} catch (e) {{
                    window.chrome.webview.postMessage(JSON.stringify({{ type: 'rpc_result', rid: '{rid}', ok: false, error: e && e.message ? e.message : String(e) }}));
                }}
            }})();
        ";
        var jObj = await ExecuteRpcAsync(rid, script, 30000);
        // Failure in the page is swallowed and shows up only as an empty list.
        if (!(jObj.Value<bool?>("ok") ?? false)) return [];
        return jObj["chats"]?.ToObject<List<ChatItem>>() ?? [];
    }

    /// <summary>
    /// Does nothing before a successful start; errors are logged and not thrown, so a failure
    /// partway leaves the flags as far as the steps that ran set them.
    /// </summary>
    public async Task LogoutAsync()
    {
        if (_page is null || _ctx is null) return;
        try
        {
            // Cookies alone do not hold the session, so the origin's local storage and IndexedDB
            // are also wiped through a CDP session on the page.
            await _ctx.ClearCookiesAsync();
            var cdp = await _ctx.NewCDPSessionAsync(_page);
            await cdp.SendAsync("Storage.clearDataForOrigin", new Dictionary<string, object> { ["origin"] = "https://web.whatsapp.com", ["storageTypes"] = "all" });
            await cdp.DetachAsync();
            // Cleared before reloading so RPC calls issued meanwhile wait in EnsureBridgeReady
            // instead of running against the logged-out page.
            IsBridgeReady = false;
            // The reload runs the init script again, so the QR watcher and bridge come back and a
            // later login posts "authenticated" anew.
            await _page.GotoAsync("https://web.whatsapp.com/");
            IsLoggedIn = false;
            LoginStateChanged?.Invoke(false);
        }
        catch (Exception ex) { Logger.Warn("[WAService] Logout: " + ex.Message); }
    }

    // ── Internal ────────────────────────────────────────────────────────

    private async Task StartInitializationAsync()
    {
        try
        {
            // A persistent profile directory keeps the WhatsApp Web session across process
            // restarts, so a saved login skips the QR step.
            string userDataDir = GetUserDataDir();
            System.IO.Directory.CreateDirectory(userDataDir);
            // Restricts the profile to its owner, since it holds the session data; failures are
            // ignored.
            EnsureChmod0700(userDataDir);

            _pw = await Playwright.CreateAsync();

            // Launches headless Chromium with a fixed Linux desktop user agent and a 1280×800
            // viewport.
            _ctx = await _pw.Chromium.LaunchPersistentContextAsync(userDataDir, new BrowserTypeLaunchPersistentContextOptions
            {
                Headless = true,
                Args = new[]
                {
                    "--disable-blink-features=AutomationControlled",
                    "--no-sandbox",
                    "--disable-setuid-sandbox",
                    "--disable-dev-shm-usage",
                    "--disable-gpu"
                },
                UserAgent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36",
                ViewportSize = new ViewportSize { Width = 1280, Height = 800 }
            });

            // A persistent context usually opens with one tab, which is reused instead of opening
            // a second.
            _page = _ctx.Pages.Count > 0 ? _ctx.Pages[0] : await _ctx.NewPageAsync();

            // JS tarafindaki window.chrome.webview.postMessage shim'i mesajlari __waBridge'e iletir.
            await _page.ExposeFunctionAsync("__waBridge", new Action<string>(json =>
            {
                // Errors are swallowed so no host failure is passed back into the page;
                // OnBridgeMessage already logs its own.
                try { OnBridgeMessage(json); } catch { }
            }));

            // Without wa-js nothing else can work, so a failed download and missing cache abort
            // the start through the catch below.
            string waJsCode = await TryFetchWaJsAsync() ?? throw new InvalidOperationException("wa-js indirilemedi");

            // Bridge script run after wa-js in each page. It first defines
            // window.chrome.webview.postMessage, when missing, to forward strings to __waBridge,
            // so every message below uses that one call. Window flags keep each part from running
            // twice in one window. It then patches fetch, XMLHttpRequest and notifications to feed
            // subscribers, polls the first canvas every 2 seconds for QR changes, defines the
            // bridge API, and posts "authenticated" once WPP.chat.sendTextMessage exists, polling
            // every 1.5 seconds for up to 15 minutes; a timeout is posted as a "diag" message.
            string bridgeJs = @"
;

(function () {
  // ── Playwright shim: WebView2 window.chrome.webview.postMessage → __waBridge ──
  if (!window.__BrivitecWAPlaywrightShim) {
    window.__BrivitecWAPlaywrightShim = true;
    try {
      if (!window.chrome) window.chrome = {};
      if (!window.chrome.webview) {
        window.chrome.webview = {
          postMessage: function (s) {
            try {
              if (typeof window.__waBridge === 'function') window.__waBridge(s);
            } catch (e) {}
          }
        };
      }
    } catch (e) {}
  }
})();

(function () {
  if (window.__BrivitecWAServiceInjected) return;
  window.__BrivitecWAServiceInjected = true;

  function postToHost(obj) {
    try {
      if (window.chrome && window.chrome.webview)
        window.chrome.webview.postMessage(JSON.stringify(obj));
    } catch (e) {}
  }

  // ── Network interceptor — fetch + XMLHttpRequest patched ─────────
  // wa-js status uploadlari icin event/promise yollamiyor; upload request'in
  // 2xx donduğünü direkt network layer'da tespit ediyoruz.
  window.__BrivitecNetSubs = window.__BrivitecNetSubs || [];
  function notifyNet(req) {
    var subs = window.__BrivitecNetSubs.slice();
    for (var i = 0; i < subs.length; i++) {
      try { subs[i](req); } catch (e) {}
    }
  }

  if (!window.__BrivitecNetPatched) {
    window.__BrivitecNetPatched = true;
    var origFetch = window.fetch;
    if (typeof origFetch === 'function') {
      window.fetch = function () {
        var args = arguments;
        var url = '';
        var method = 'GET';
        try {
          if (typeof args[0] === 'string') url = args[0];
          else if (args[0] && args[0].url) url = args[0].url;
          if (args[1] && args[1].method) method = args[1].method;
          else if (args[0] && args[0].method) method = args[0].method;
        } catch (e) {}
        var t0 = Date.now();
        return origFetch.apply(this, args).then(function (resp) {
          try { notifyNet({ kind: 'fetch', url: url, method: method, status: resp.status, t: t0 }); } catch (e) {}
          return resp;
        }, function (err) {
          try { notifyNet({ kind: 'fetch-err', url: url, method: method, error: String(err), t: t0 }); } catch (e) {}
          throw err;
        });
      };
    }
    var XHRProto = XMLHttpRequest.prototype;
    var origOpen = XHRProto.open;
    var origSend = XHRProto.send;
    XHRProto.open = function (method, url) {
      this.__waReqUrl = url; this.__waReqMethod = method;
      return origOpen.apply(this, arguments);
    };
    XHRProto.send = function () {
      var self = this;
      var t0 = Date.now();
      this.addEventListener('loadend', function () {
        try { notifyNet({ kind: 'xhr', url: self.__waReqUrl, method: self.__waReqMethod, status: self.status, t: t0 }); } catch (e) {}
      });
      return origSend.apply(this, arguments);
    };

    // ── Notification API patch — WAWeb story paylasildiginda desktop bildirim atiyor
    // hem direct (window.Notification) hem service worker (registration.showNotification)
    try {
      if (typeof window.Notification === 'function') {
        var OrigNotification = window.Notification;
        function NotificationProxy(title, options) {
          try {
            notifyNet({
              kind: 'notification',
              title: String(title || ''),
              body: (options && options.body) ? String(options.body) : '',
              tag: (options && options.tag) ? String(options.tag) : '',
              t: Date.now(),
            });
          } catch (e) {}
          return new OrigNotification(title, options);
        }
        NotificationProxy.prototype = OrigNotification.prototype;
        Object.defineProperty(NotificationProxy, 'permission', {
          get: function () { return OrigNotification.permission; },
        });
        NotificationProxy.requestPermission = function () { return OrigNotification.requestPermission.apply(OrigNotification, arguments); };
        try { window.Notification = NotificationProxy; } catch (e) {}
      }
    } catch (e) {}

    // Service worker showNotification patch
    try {
      if (window.ServiceWorkerRegistration && ServiceWorkerRegistration.prototype.showNotification) {
        var origShowNotif = ServiceWorkerRegistration.prototype.showNotification;
        ServiceWorkerRegistration.prototype.showNotification = function (title, options) {
          try {
            notifyNet({
              kind: 'sw-notification',
              title: String(title || ''),
              body: (options && options.body) ? String(options.body) : '',
              tag: (options && options.tag) ? String(options.tag) : '',
              t: Date.now(),
            });
          } catch (e) {}
          return origShowNotif.apply(this, arguments);
        };
      }
    } catch (e) {}
  }

  function loadWaJs() {
    return new Promise(function (resolve, reject) {
      if (!window.WPP) { resolve(); return; } // bundle inject edilmemiş
      if (WPP.webpack && WPP.webpack.onReady)
        WPP.webpack.onReady(function () { resolve(); });
      else resolve();
    });
  }

  function waitChatReady(timeoutMs) {
    return new Promise(function (resolve, reject) {
      var t0 = Date.now();
      function check() {
        try {
          if (window.WPP && WPP.chat && typeof WPP.chat.sendTextMessage === 'function') {
            resolve(); return;
          }
        } catch (e) {}
        if (Date.now() - t0 > timeoutMs) { reject(new Error('chat ready timeout')); return; }
        setTimeout(check, 1500);
      }
      check();
    });
  }

  // ── QR watcher: canvas'ı periodically capture et, değişince posta ───
  var lastQr = '';
  setInterval(function () {
    try {
      // WhatsApp Web QR canvas: aria-label içerir veya auth screen'in tek canvas'ı
      var canvas = document.querySelector('canvas[aria-label]') || document.querySelector('canvas');
      if (!canvas) return;
      var dataUrl = canvas.toDataURL('image/png');
      if (dataUrl && dataUrl !== lastQr && dataUrl.length > 200) {
        lastQr = dataUrl;
        postToHost({ type: 'qr_update', dataUrl: dataUrl });
      }
    } catch (e) {}
  }, 2000);

  // ── Aynı API yüzeyi: getChatList, sendText, sendTextStatus, sendImageStatus ──
  window.BrivitecWABridge = {
    getChatList: async function () {
      if (!window.WPP || !WPP.chat) throw new Error('WPP.chat henüz hazır değil');
      var chats = null;
      try { chats = await WPP.chat.list(); } catch (e) {}
      if (!chats) return [];
      var arr = Array.isArray(chats) ? chats : (chats.toArray ? chats.toArray() : []);
      return arr.map(function (c) {
        var id = (c.id && c.id._serialized) || (typeof c.id === 'string' ? c.id : '') || '';
        return {
          id: id,
          name: c.name || (c.contact && (c.contact.formattedName || c.contact.pushname)) || id,
          isGroup: id.indexOf('@g.us') >= 0,
          unread: c.unreadCount || 0,
          ts: c.t || 0,
        };
      }).filter(function (c) { return c.id; })
        .sort(function (a, b) { return (b.ts || 0) - (a.ts || 0); });
    },
    sendText: function (phoneOrJid, text) {
      if (!window.WPP || !WPP.chat || typeof WPP.chat.sendTextMessage !== 'function')
        return Promise.reject(new Error('WPP.chat henüz hazır değil'));
      var jid = phoneOrJid.indexOf('@') >= 0 ? phoneOrJid :
        (phoneOrJid.replace(/^\+/, '').replace(/\D/g, '')) + '@c.us';
      return WPP.chat.sendTextMessage(jid, text).then(function (r) {
        return { ok: true, id: r && r.id && (r.id._serialized || r.id) };
      });
    },
    sendTextStatus: async function (text, options) {
      if (!window.WPP) throw new Error('WPP henüz hazır değil');
      var opts = options || {};
      if (WPP.status && typeof WPP.status.sendTextStatus === 'function') {
        try {
          var r = await WPP.status.sendTextStatus(text, opts);
          return { ok: true, id: r && r.id && (r.id._serialized || r.id), via: 'status' };
        } catch (e) {
          if (String(e && e.message || e).indexOf('then is not a function') < 0) { /* fallback */ }
        }
      }
      if (WPP.chat && typeof WPP.chat.sendTextMessage === 'function') {
        try {
          var r2 = await WPP.chat.sendTextMessage('status@broadcast', text, {
            backgroundColor: opts.backgroundColor, textColor: opts.textColor || '#FFFFFF',
          });
          return { ok: true, id: r2 && r2.id && (r2.id._serialized || r2.id), via: 'chat-broadcast' };
        } catch (e2) {
          if (String(e2 && e2.message || e2).indexOf('then is not a function') >= 0)
            return { ok: true, id: null, via: 'chat-broadcast-soft' };
          throw e2;
        }
      }
      throw new Error('Status API yok');
    },
    /**
     * Mevcut storylerimi listele — son 24 saat icindeki kendi statulerimiz.
     * Thumbnail icin: 1) protobuf jpegThumbnail field'lari, 2) fallback downloadMedia (full).
     */
    getMyStories: async function () {
      if (!window.WPP || !WPP.status) throw new Error('WPP.status hazir degil');
      var result = null;
      try {
        if (typeof WPP.status.getMyStatus === 'function') {
          result = await WPP.status.getMyStatus();
        }
      } catch (e) { /* alternatif yola gec */ }

      var msgs = [];
      if (result && result.msgs) {
        msgs = Array.isArray(result.msgs) ? result.msgs : (result.msgs.toArray ? result.msgs.toArray() : []);
      }
      if (msgs.length === 0) {
        // Fallback: chat olarak status@broadcast
        try {
          if (WPP.chat && typeof WPP.chat.getMessages === 'function') {
            var raw = await WPP.chat.getMessages('status@broadcast', { count: 50, fromMe: true });
            msgs = (raw || []).filter(function(m){ return m.fromMe; });
          }
        } catch (e2) {}
      }
      // En yeniden eskiye sirala, max 12 (full image MB cinsinden, payload sismasin)
      msgs.sort(function (a, b) { return (b.t || 0) - (a.t || 0); });
      if (msgs.length > 12) msgs = msgs.slice(0, 12);

      // Tam görsel fetch (limit 4 concurrent — yuksek MB cunku full image)
      function blobToDataUrl(blob) {
        return new Promise(function (resolve) {
          try {
            var fr = new FileReader();
            fr.onload = function () { resolve(fr.result || null); };
            fr.onerror = function () { resolve(null); };
            fr.readAsDataURL(blob);
          } catch (e) { resolve(null); }
        });
      }

      async function downloadFullImage(m) {
        var msgId = m.id && (m.id._serialized || m.id);
        var attempts = [
          { name: 'm.downloadMedia()',          fn: function () { return m.downloadMedia && m.downloadMedia(); } },
          { name: 'WPP.chat.downloadMedia(id)', fn: function () { return WPP.chat && WPP.chat.downloadMedia && WPP.chat.downloadMedia(msgId); } },
          { name: 'WPP.chat.downloadMedia(m)',  fn: function () { return WPP.chat && WPP.chat.downloadMedia && WPP.chat.downloadMedia(m); } },
          { name: 'WPP.status.downloadMedia',   fn: function () { return WPP.status && WPP.status.downloadMedia && WPP.status.downloadMedia(msgId); } },
          // Direkt encrypted URL fetch (deprecatedMms3Url + mediaKey ile decrypt)
          { name: 'fetchAndDecrypt',            fn: async function () {
              if (!m.deprecatedMms3Url) return null;
              if (!WPP.util || !WPP.util.decryptFile) return null;
              try {
                var resp = await fetch(m.deprecatedMms3Url);
                var encBuf = await resp.arrayBuffer();
                return await WPP.util.decryptFile(new Uint8Array(encBuf), m.mediaKey, m.type);
              } catch (e) { return null; }
            }
          },
          // Bazi versiyonlarda WPP.media.downloadMedia
          { name: 'WPP.media.downloadMedia',    fn: function () { return WPP.media && WPP.media.downloadMedia && WPP.media.downloadMedia(m); } },
        ];

        var lastErr = null;
        for (var i = 0; i < attempts.length; i++) {
          var a = attempts[i];
          try {
            var blob = await a.fn();
            if (blob && (blob.size > 0 || blob.byteLength > 0)) {
              // Eger Uint8Array ise Blob'a sar
              if (blob instanceof Uint8Array) {
                blob = new Blob([blob], { type: m.mimetype || 'image/jpeg' });
              }
              return await blobToDataUrl(blob);
            }
          } catch (e) {
            lastErr = a.name + ': ' + (e && e.message ? e.message : String(e));
          }
        }
        // Hicbir yol calismadi - DTO'ya hata bilgisi koy (debug icin)
        m.__downloadError = lastErr || 'tum yollar null dondu';
        return null;
      }

      function pickColor(c) {
        if (!c && c !== 0) return null;
        // wa-js bazi field'lari int (0xAARRGGBB) olarak tutuyor, bazilari hex string
        if (typeof c === 'number') {
          // Genelde 0xAARRGGBB - alfa drop edip RRGGBB don
          var rgb = c & 0xFFFFFF;
          var hex = '#' + ('000000' + rgb.toString(16)).slice(-6);
          return hex;
        }
        if (typeof c === 'string') {
          if (c.startsWith('#') || c.startsWith('rgb')) return c;
          // 6/8 char hex without # ?
          if (/^[0-9a-fA-F]{6,8}$/.test(c)) return '#' + c.slice(-6);
        }
        return null;
      }

      function pickAttr(m, names) {
        for (var i = 0; i < names.length; i++) {
          var n = names[i];
          if (m && m[n] !== undefined && m[n] !== null) return m[n];
          if (m && m.attrs && m.attrs[n] !== undefined && m.attrs[n] !== null) return m.attrs[n];
          if (m && m.mediaData && m.mediaData[n] !== undefined && m.mediaData[n] !== null) return m.mediaData[n];
        }
        return null;
      }

      async function toStoryDto(m) {
        // Image/video icin tam goruntu indir (downloadMedia)
        var fullImage = null;
        var downloadError = null;
        if (m.type === 'image' || m.type === 'video') {
          fullImage = await downloadFullImage(m);
          if (!fullImage) downloadError = m.__downloadError || 'unknown';
        }
        // Text status icin arkaplan + yazi rengi
        var bg = null, fg = null, font = null;
        if (m.type === 'chat') {
          bg = pickColor(pickAttr(m, ['backgroundColor', 'background_color', 'bg', 'backgroundArgb']));
          fg = pickColor(pickAttr(m, ['textColor', 'text_color', 'fg', 'textArgb']));
          font = pickAttr(m, ['font', 'fontStyle']);
          if (typeof font === 'number') font = String(font);
        }
        return {
          id: (m.id && (m.id._serialized || m.id)) || '',
          type: m.type || 'unknown',
          caption: m.caption || (m.type === 'chat' ? (m.body || '') : '') || '',
          timestamp: m.t || m.timestamp || 0,
          thumbnail: fullImage, // artik tam goruntu (legacy field name)
          backgroundColor: bg,
          textColor: fg,
          font: font,
          downloadError: downloadError,
          // Debug: hangi field'lar var?
          mimeType: m.mimetype || null,
          hasMediaKey: !!m.mediaKey,
          hasMms3Url: !!m.deprecatedMms3Url,
          fromMe: !!m.fromMe,
        };
      }

      // Paralel ama 4'den fazla concurrent download yapma (full image, MB-level)
      var dtos = [];
      for (var i = 0; i < msgs.length; i += 4) {
        var batch = msgs.slice(i, i + 4);
        var results = await Promise.all(batch.map(toStoryDto));
        dtos.push.apply(dtos, results);
      }
      return dtos;
    },

    /**
     * Image status (story) gönder — wa-js sendImageStatus + Network/Notification watcher.
     * Windows tarafında CDP ile WS frame izleniyor; Linux'ta CDP API olgunluğu farkı
     * nedeniyle bu legacy fallback default. Network interceptor (fetch/XHR patch)
     * + Notification API patch (yukarıda kuruldu) sayesinde 90s içinde upload tespit
     * edilirse success kabul edilir. wa-js promise resolve ederse o da yarisi kazanir.
     */
    sendImageStatus: async function (dataUrl, options, progressFn) {
      if (!window.WPP) throw new Error('WPP henuz hazir degil');
      var opts = options || {};
      function progress(stage, msg) {
        try { if (typeof progressFn === 'function') progressFn(stage, msg); } catch (e) {}
      }

      var msgIdFromEvent = null;
      var sigResolve;
      var sigPromise = new Promise(function (res) { sigResolve = res; });
      function cleanup() {
        try { if (typeof off1 === 'function') off1(); } catch (e) {}
        try { if (typeof off2 === 'function') off2(); } catch (e) {}
      }

      var off1 = WPP.on && WPP.on('chat.msg_create', function (m) {
        try {
          if (m && m.fromMe && m.id) {
            var jid = (m.to && m.to._serialized) || m.to || '';
            if (jid.indexOf('status') >= 0) {
              msgIdFromEvent = m.id._serialized || m.id;
              progress('created', 'Mesaj olusturuldu (event)');
              cleanup();
              sigResolve({ from: 'event-create', id: msgIdFromEvent });
            }
          }
        } catch (e) {}
      });
      var off2 = WPP.on && WPP.on('msg.ack', function (m) {
        try {
          if (m && m.fromMe && m.ack >= 1) {
            var jid = (m.to && m.to._serialized) || m.to || '';
            if (jid.indexOf('status') >= 0) {
              progress('acked', 'Sunucu kabul etti (ack=' + m.ack + ')');
              cleanup();
              sigResolve({ from: 'event-ack', id: msgIdFromEvent || (m.id && (m.id._serialized || m.id)) });
            }
          }
        } catch (e) {}
      });

      var elapsed = 0;
      var heartbeat = setInterval(function () {
        elapsed += 5;
        progress('waiting', 'Bekleniyor... (' + elapsed + 's)');
      }, 5000);

      progress('uploading', 'Resim WhatsApp sunucularina yukleniyor');
      var sendPromise;
      if (WPP.status && typeof WPP.status.sendImageStatus === 'function') {
        sendPromise = WPP.status.sendImageStatus(dataUrl, opts);
      } else if (WPP.chat && typeof WPP.chat.sendFileMessage === 'function') {
        sendPromise = WPP.chat.sendFileMessage('status@broadcast', dataUrl, { type: 'image', caption: opts.caption || '' });
      } else {
        cleanup(); clearInterval(heartbeat);
        throw new Error('Image status API yok');
      }

      Promise.resolve(sendPromise).then(
        function (r) {
          cleanup();
          progress('promise-resolved', 'Promise resolve etti');
          sigResolve({ from: 'promise', id: r && r.id && (r.id._serialized || r.id) });
        },
        function (e) {
          var em = (e && e.message) ? e.message : String(e);
          if (em.indexOf('then is not a function') >= 0) return; // wa-js bug, polling'e guven
          cleanup();
          progress('error', 'Yukleme hatasi: ' + em);
          sigResolve({ from: 'promise-err', error: em });
        }
      );

      var startMs = Date.now();
      var netSub = function (req) {
        try {
          if (req.t < startMs - 1000) return;
          if (req.kind === 'notification' || req.kind === 'sw-notification') {
            progress('notification', 'Bildirim: ' + (req.title || '(basliksiz)') + (req.body ? ' — ' + req.body : ''));
            cleanup();
            sigResolve({ from: 'notification', id: null, kind: req.kind });
            return;
          }
          if (req.method !== 'POST') return;
          if (req.kind === 'fetch-err' || !(req.status >= 200 && req.status < 300)) return;
          var u = (req.url || '').toLowerCase();
          var isUploadLike = /(\/upload|\/mms|\/mmg|t62|\/media\/|status)/.test(u);
          if (!isUploadLike) return;
          progress('upload-200', 'Upload tamamlandi: ' + req.url.substring(0, 80));
          cleanup();
          sigResolve({ from: 'net', id: null, url: req.url });
        } catch (e) {}
      };
      window.__BrivitecNetSubs = window.__BrivitecNetSubs || [];
      window.__BrivitecNetSubs.push(netSub);
      function unsubNet() {
        try {
          var idx = window.__BrivitecNetSubs.indexOf(netSub);
          if (idx >= 0) window.__BrivitecNetSubs.splice(idx, 1);
        } catch (e) {}
      }

      var timeoutP = new Promise(function (_, rej) {
        setTimeout(function () { rej(new Error('90s timeout - story tespit edilemedi')); }, 90000);
      });

      try {
        var winner = await Promise.race([sigPromise, timeoutP]);
        cleanup(); unsubNet(); clearInterval(heartbeat);
        if (winner.from === 'promise-err') throw new Error(winner.error);
        progress('done', 'Tamamlandi (' + winner.from + ')');
        return { ok: true, id: winner.id || msgIdFromEvent, via: winner.from };
      } catch (e) {
        cleanup(); unsubNet(); clearInterval(heartbeat);
        progress('error', e.message);
        throw e;
      }
    },

    /**
     * Bir story'yi sil. wa-js iki API exposes ediyor; ikisini de dene.
     */
    deleteStory: async function (msgId) {
      if (!window.WPP) throw new Error('WPP hazir degil');
      // 1. WPP.status.deleteStatus (yeni API)
      if (WPP.status && typeof WPP.status.deleteStatus === 'function') {
        try {
          await WPP.status.deleteStatus(msgId);
          return { ok: true, via: 'status.deleteStatus' };
        } catch (e1) { /* fallback */ }
      }
      // 2. WPP.chat.deleteMessage('status@broadcast', msgId, true) - revoke=true global delete
      if (WPP.chat && typeof WPP.chat.deleteMessage === 'function') {
        try {
          await WPP.chat.deleteMessage('status@broadcast', msgId, true, true);
          return { ok: true, via: 'chat.deleteMessage' };
        } catch (e2) {
          throw new Error('Silme basarisiz: ' + (e2 && e2.message ? e2.message : String(e2)));
        }
      }
      throw new Error('Silme API yok');
    },
  };

  loadWaJs().then(function () {
    postToHost({ type: 'wajs_loaded' });
    return waitChatReady(15 * 60 * 1000);
  }).then(function () {
    postToHost({ type: 'authenticated' });
    if (window.WPP && typeof WPP.on === 'function') {
      WPP.on('chat.new_message', async function (msg) {
        try {
          if (!msg || msg.fromMe) return;
          var displayText = msg.body || msg.caption || '';
          var mediaType = msg.type || 'unknown';
          var payload = {
            type: 'incoming_message',
            id: msg.id && msg.id._serialized,
            from: msg.from && msg.from._serialized,
            chat: msg.chatId && msg.chatId._serialized,
            senderName: msg.notifyName || msg.pushname || (msg.sender && msg.sender.formattedName) || '',
            isGroup: !!(msg.isGroupMsg || msg.isGroup),
            timestamp: msg.t,
            body: displayText, caption: msg.caption || '',
            mediaType: mediaType,
            hasMedia: ['image','video','audio','ptt','document','sticker'].indexOf(mediaType) >= 0,
            imageDataUrl: null,
          };
          if (mediaType === 'image' || mediaType === 'sticker') {
            try {
              var blob = null;
              if (WPP.chat && typeof WPP.chat.downloadMedia === 'function') {
                try { blob = await WPP.chat.downloadMedia(payload.id); } catch (e) {}
                if (!blob) try { blob = await WPP.chat.downloadMedia(msg); } catch (e) {}
              }
              if (!blob && msg && typeof msg.downloadMedia === 'function') {
                try { blob = await msg.downloadMedia(); } catch (e) {}
              }
              if (blob) {
                payload.imageDataUrl = await new Promise(function (resolve) {
                  var reader = new FileReader();
                  reader.onloadend = function () { resolve(reader.result); };
                  reader.onerror = function () { resolve(null); };
                  reader.readAsDataURL(blob);
                });
              }
            } catch (de) {}
          }
          postToHost(payload);
        } catch (e) {}
      });
    }
  }).catch(function (err) {
    postToHost({ type: 'diag', step: 'bridge_error', message: err && err.message || String(err) });
  });
})();
";

            // A context-level init script runs in every page and frame before the page's own
            // scripts, on every navigation, including the reload in LogoutAsync.
            await _ctx.AddInitScriptAsync(waJsCode + bridgeJs);

            // Waits only for DOMContentLoaded; login and wa-js readiness arrive later as bridge
            // messages.
            await _page.GotoAsync("https://web.whatsapp.com/", new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            IsInitialized = true;
            // Completing here releases InitializeAsync callers, while RPC methods still wait
            // separately for IsBridgeReady.
            _initTcs?.TrySetResult(true);
            LogEvent?.Invoke("WhatsAppService başlatıldı (headless Chromium)");
            Logger.Info("[WAService] Chromium başlatıldı, web.whatsapp.com yükleniyor");
        }
        catch (Exception ex)
        {
            Logger.Error("[WAService] Init: " + ex.Message);
            // Tears down whatever was created so a retry starts from a fresh Playwright instance.
            try { if (_ctx is not null) await _ctx.CloseAsync(); } catch { }
            _pw?.Dispose();
            _ctx = null; _page = null; _pw = null;
            // The task is captured before the field is cleared so current waiters get this
            // exception while the next InitializeAsync creates a new attempt.
            var failed = _initTcs;
            lock (_initLock) _initTcs = null;
            failed?.TrySetException(ex);
        }
    }

    /// <summary>
    /// Waits for a successful start and then polls every 500 ms until the page has reported
    /// "authenticated", failing after timeoutMs (30 seconds by default) with
    /// InvalidOperationException.
    /// </summary>
    private async Task EnsureBridgeReady(int timeoutMs = 30000)
    {
        await InitializeAsync();
        // Environment.TickCount wraps, but the int subtraction below still gives the right elapsed
        // time across the wrap as long as the wait is far shorter than about 24 days.
        int t0 = Environment.TickCount;
        while (!IsBridgeReady)
        {
            if (Environment.TickCount - t0 > timeoutMs)
                throw new InvalidOperationException("WhatsApp bridge timeout — login yapılmadı veya wa-js yüklenmedi");
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Yields "rpc-1", "rpc-2" and so on within the process.
    /// </summary>
    private string NextRequestId() => "rpc-" + System.Threading.Interlocked.Increment(ref _seq);

    /// <summary>
    /// Runs one request script and returns the JSON object the page posts back with the same id, or
    /// throws TimeoutException when no reply comes within timeoutMs.
    /// </summary>
    private async Task<JObject> ExecuteRpcAsync(string rid, string script, int timeoutMs)
    {
        if (_page is null) throw new InvalidOperationException("Page hazır değil");
        var tcs = new TaskCompletionSource<JObject>();
        // Registered before evaluation, so a reply that arrives very quickly already has a waiting
        // task to complete.
        _pending[rid] = tcs;
        try
        {
            // The evaluation result is never read; it is awaited only so a script error surfaces
            // as an exception from this method.
            var evaluation = _page.EvaluateAsync<object>(script);
            // One timer covers the whole call, so the second wait below uses the time left rather
            // than a fresh timeoutMs.
            var timeout = Task.Delay(timeoutMs);
            var done = await Task.WhenAny(tcs.Task, evaluation, timeout);
            // If evaluation finishes first, awaiting it rethrows any script error, then the method
            // keeps waiting for the reply or the same timer; for example with 60000 ms and
            // evaluation done at 2 s, the reply may still arrive up to 58 s later.
            if (done == evaluation) { await evaluation; done = await Task.WhenAny(tcs.Task, timeout); }
            // Reached only when the timer wins, because evaluation has already been taken out of
            // the race.
            if (done != tcs.Task)
                throw new TimeoutException("RPC timeout: " + rid);
            // Completed tasks return their object directly; a page-side failure is still a normal
            // reply with ok set to false.
            return await tcs.Task;
        }
        finally { _pending.TryRemove(rid, out _); }
    }

    /// <summary>
    /// Entry point for every string the page sends through __waBridge, routed by its "type" field;
    /// unknown types are ignored, and malformed JSON or handler exceptions are only logged.
    /// </summary>
    private void OnBridgeMessage(string json)
    {
        try
        {
            var jObj = JObject.Parse(json);
            var type = jObj["type"]?.ToString() ?? "";
            switch (type)
            {
                case "rpc_result":
                {
                    var rid = jObj["rid"]?.ToString();
                    // TrySetResult makes a duplicate reply for the same id harmless, and ids
                    // already removed after a timeout match nothing.
                    if (rid is not null && _pending.TryGetValue(rid, out var tcs))
                        tcs.TrySetResult(jObj);
                    break;
                }
                case "rpc_progress":
                {
                    var rid = jObj["rid"]?.ToString();
                    // Callback errors are swallowed so a faulty progress handler cannot stop the
                    // RPC from finishing.
                    if (rid is not null && _progressSubscribers.TryGetValue(rid, out var cb))
                        try { cb(jObj["stage"]?.ToString() ?? "", jObj["message"]?.ToString() ?? ""); } catch { }
                    break;
                }
                case "wajs_loaded":
                    // wa-js also loads on the QR screen; ready and logged in wait for "authenticated".
                    break;
                case "authenticated":
                {
                    // Also reached after a repeated "authenticated", for example after the reload
                    // in LogoutAsync; the events below fire only on the logged-out to logged-in
                    // change.
                    IsBridgeReady = true;
                    if (!IsLoggedIn)
                    {
                        IsLoggedIn = true;
                        LoginStateChanged?.Invoke(true);
                        LastQrDataUrl = null;
                        QrUpdated?.Invoke(null);
                    }
                    break;
                }
                case "qr_update":
                {
                    // Empty values and a repeat of the current image are skipped, so QrUpdated
                    // fires only for a new picture; while posted, a new image also marks the
                    // session logged out.
                    var dataUrl = jObj["dataUrl"]?.ToString();
                    if (!string.IsNullOrEmpty(dataUrl) && dataUrl != LastQrDataUrl)
                    {
                        LastQrDataUrl = dataUrl;
                        if (IsLoggedIn) { IsLoggedIn = false; LoginStateChanged?.Invoke(false); }
                        QrUpdated?.Invoke(dataUrl);
                    }
                    break;
                }
                case "incoming_message":
                {
                    // Maps the page's incoming message payload into the DTO; ImageDataUrl is
                    // filled only for image and sticker messages whose media the page could
                    // download, and messages sent by this account never arrive here.
                    IncomingMessage?.Invoke(new IncomingMessage
                    {
                        Id = jObj["id"]?.ToString(),
                        From = jObj["from"]?.ToString(),
                        ChatId = jObj["chat"]?.ToString(),
                        SenderName = jObj["senderName"]?.ToString(),
                        IsGroup = jObj.Value<bool?>("isGroup") ?? false,
                        Body = jObj["body"]?.ToString() ?? "",
                        Caption = jObj["caption"]?.ToString() ?? "",
                        MediaType = jObj["mediaType"]?.ToString() ?? "chat",
                        HasMedia = jObj.Value<bool?>("hasMedia") ?? false,
                        ImageDataUrl = jObj["imageDataUrl"]?.ToString(),
                        Timestamp = jObj.Value<long?>("timestamp") ?? 0,
                    });
                    break;
                }
                case "diag":
                    // Diagnostics from the page, such as a timeout waiting for chat readiness, are
                    // passed through as raw JSON.
                    LogEvent?.Invoke($"DIAG: {jObj}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[WAService] OnBridgeMessage: " + ex.Message);
        }
    }

    /// <summary>
    /// Picks the profile folder in this order: a WhatsAppWeb folder under the system data directory
    /// if it exists or can be created and accepts a test write, otherwise under XDG_DATA_HOME,
    /// otherwise under $HOME/.local/share, with /tmp used when HOME is unset.
    /// </summary>
    private static string GetUserDataDir()
    {
        // Once /var/lib/brivitec (yazilabilirse), yoksa XDG_DATA_HOME ya da ~/.local/share altindaki brivitec/.
        const string systemDir = "/var/lib/brivitec";
        if (System.IO.Directory.Exists(systemDir) && IsWritable(systemDir))
            return System.IO.Path.Combine(systemDir, "WhatsAppWeb");

        try
        {
            // Creating the directory throws without permission, which falls through to the
            // per-user location.
            System.IO.Directory.CreateDirectory(systemDir);
            if (IsWritable(systemDir))
                return System.IO.Path.Combine(systemDir, "WhatsAppWeb");
        }
        catch { /* permission yok, fallback */ }

        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var fallback = !string.IsNullOrWhiteSpace(xdg)
            ? xdg
            : System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".local", "share");
        // For example with HOME=/home/u and no XDG_DATA_HOME, this yields
        // /home/u/.local/share/brivitec/WhatsAppWeb.
        return System.IO.Path.Combine(fallback, "brivitec", "WhatsAppWeb");
    }

    /// <summary>
    /// Checks real write access by writing and deleting a marker file, since permission bits alone
    /// do not cover ACLs or read-only mounts.
    /// </summary>
    private static bool IsWritable(string path)
    {
        try
        {
            var test = System.IO.Path.Combine(path, ".brivitec_write_test");
            System.IO.File.WriteAllText(test, "ok");
            System.IO.File.Delete(test);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sets owner read, write and execute only; errors, including on platforms without Unix modes,
    /// are ignored.
    /// </summary>
    private static void EnsureChmod0700(string path)
    {
        try
        {
            System.IO.File.SetUnixFileMode(path,
                System.IO.UnixFileMode.UserRead |
                System.IO.UnixFileMode.UserWrite |
                System.IO.UnixFileMode.UserExecute);
        }
        catch { }
    }

    /// <summary>
    /// Builds an image data URL whose MIME type comes only from the file extension; anything other
    /// than png, webp or gif, including a missing extension, is labelled image/jpeg.
    /// </summary>
    private static string ReadFileAsDataUrl(string path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            throw new System.IO.FileNotFoundException("Resim bulunamadı: " + path);
        var bytes = System.IO.File.ReadAllBytes(path);
        var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // For example "Photo.PNG" lowercases to "png" and gives "data:image/png;base64,...".
        string mime = ext switch { "png" => "image/png", "webp" => "image/webp", "gif" => "image/gif", _ => "image/jpeg" };
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Same as ReadFileAsDataUrl but for documents, with a wider extension table and
    /// application/octet-stream for unknown types.
    /// </summary>
    private static string ReadFileAsDocumentDataUrl(string path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            throw new System.IO.FileNotFoundException("Dosya bulunamadı: " + path);
        var bytes = System.IO.File.ReadAllBytes(path);
        var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        string mime = ext switch
        {
            "pdf" => "application/pdf",
            "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "xls" => "application/vnd.ms-excel",
            "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            "doc" => "application/msword",
            "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            "ppt" => "application/vnd.ms-powerpoint",
            "csv" => "text/csv",
            "txt" => "text/plain",
            "html" => "text/html",
            "json" => "application/json",
            "xml" => "application/xml",
            "zip" => "application/zip",
            "rar" => "application/vnd.rar",
            "png" => "image/png",
            "jpg" => "image/jpeg",
            "jpeg" => "image/jpeg",
            _ => "application/octet-stream",
        };
        // Contents are never checked against the extension; the label is what WhatsApp receives as
        // the MIME type.
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// A missing "ok" counts as failure; MessageId stays null for soft or notification-based
    /// successes that carry no id.
    /// </summary>
    private static SendResult ParseSendResult(JObject jObj) => new()
    {
        Ok = jObj.Value<bool?>("ok") ?? false,
        MessageId = jObj["id"]?.ToString(),
        Via = jObj["via"]?.ToString(),
        Error = jObj["error"]?.ToString(),
    };

    /// <summary>
    /// Returns the wa-js bundle from memory, then from a cache file younger than seven days, then
    /// from the CDN, writing the download back to the cache; returns null only when every source
    /// fails.
    /// </summary>
    private static async Task<string?> TryFetchWaJsAsync()
    {
        // Once loaded, the in-memory copy is used for the rest of the process regardless of the
        // cache file's age.
        if (!string.IsNullOrEmpty(_waJsCache)) return _waJsCache;
        var cacheFile = System.IO.Path.Combine(GetUserDataDir(), "wa-js.cached.js");
        try
        {
            // Age is measured from the file's last write time, so a download refreshes it; a read
            // error falls through to downloading.
            if (System.IO.File.Exists(cacheFile) && (DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(cacheFile)).TotalDays < 7)
            {
                _waJsCache = System.IO.File.ReadAllText(cacheFile);
                return _waJsCache;
            }
        }
        catch { }

        try
        {
            // The 30 second limit covers the whole download; a timeout is caught below like any
            // other failure.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            string src = await http.GetStringAsync("https://cdn.jsdelivr.net/npm/@wppconnect/wa-js@3/dist/wppconnect-wa.js");
            _waJsCache = src;
            try
            {
                // Failing to write the cache is ignored, since the downloaded code is already in
                // hand.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cacheFile)!);
                System.IO.File.WriteAllText(cacheFile, src);
            }
            catch { }
            return src;
        }
        catch (Exception ex)
        {
            Logger.Warn("[WAService] wa-js indirilemedi: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Static, so it is shared by everything in the process that calls TryFetchWaJsAsync.
    /// </summary>
    private static string? _waJsCache;
}
