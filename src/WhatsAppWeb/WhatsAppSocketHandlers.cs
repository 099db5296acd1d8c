/*
 * Serves WhatsApp commands that arrive as key/value payloads. Each handler reads fields through
 * GetString, checks the required ones, calls the WhatsAppService singleton, and emits exactly one
 * result event that echoes the payload's requestId. Failures are logged and reported through the
 * same event with ok=false. A failure of that final emit is swallowed, so handlers do not throw
 * from their catch blocks. Image and document sends first decode base64 into a temp file named
 * after requestId, and a finally block deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AlvoVia.Linux.Core;

namespace AlvoVia.Linux.WhatsAppWeb
{
    /// <summary>
    /// Send outcome that handlers copy field by field into their result events. Ok=false with Error
    /// is a reported failure, not an exception.
    /// </summary>
    public sealed class SendResult
    {
        public bool Ok { get; set; }
        public string? MessageId { get; set; }
        public string? Via { get; set; }
        public string? Error { get; set; }
    }

    public sealed class IncomingMessage
    {
        /// <summary>
        /// String members default to "" rather than null. MediaType defaults to "chat".
        /// </summary>
        public string Id { get; set; } = "";
        public string From { get; set; } = "";
        public string ChatId { get; set; } = "";
        public string Body { get; set; } = "";
        public string? SenderName { get; set; }
        public bool IsGroup { get; set; }
        public bool HasMedia { get; set; }
        public string? ImageDataUrl { get; set; }
        public string Caption { get; set; } = "";
        public string MediaType { get; set; } = "chat";
        public long Timestamp { get; set; }
    }

    public sealed class StoryItem
    {
        /// <summary>
        /// The JsonProperty attributes bind these members to camelCase JSON names when
        /// Newtonsoft.Json serializes or deserializes them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")] public string? Id { get; set; }
        [Newtonsoft.Json.JsonProperty("type")] public string? Type { get; set; }
        [Newtonsoft.Json.JsonProperty("caption")] public string? Caption { get; set; }
        [Newtonsoft.Json.JsonProperty("timestamp")] public long Timestamp { get; set; }
        [Newtonsoft.Json.JsonProperty("thumbnail")] public string? Thumbnail { get; set; }
        [Newtonsoft.Json.JsonProperty("backgroundColor")] public string? BackgroundColor { get; set; }
        [Newtonsoft.Json.JsonProperty("textColor")] public string? TextColor { get; set; }
        [Newtonsoft.Json.JsonProperty("font")] public string? Font { get; set; }
        [Newtonsoft.Json.JsonProperty("downloadError")] public string? DownloadError { get; set; }
        [Newtonsoft.Json.JsonProperty("mimeType")] public string? MimeType { get; set; }
        [Newtonsoft.Json.JsonProperty("hasMediaKey")] public bool HasMediaKey { get; set; }
        [Newtonsoft.Json.JsonProperty("hasMms3Url")] public bool HasMms3Url { get; set; }
        [Newtonsoft.Json.JsonProperty("fromMe")] public bool FromMe { get; set; }
    }

    public sealed class ChatItem
    {
        /// <summary>
        /// The chat list handler forwards only Id, Name and IsGroup. Unread and Ts are not sent.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")] public string Id { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("name")] public string? Name { get; set; }
        [Newtonsoft.Json.JsonProperty("isGroup")] public bool IsGroup { get; set; }
        [Newtonsoft.Json.JsonProperty("unread")] public int Unread { get; set; }
        [Newtonsoft.Json.JsonProperty("ts")] public long Ts { get; set; }
    }

    /// <summary>
    /// WhatsApp WebSocket komutlarını işler; her biri için servisi çağırıp sonucu emit eder.
    /// </summary>
    public sealed class WhatsAppSocketHandlers
    {
        /// <summary>
        /// Receives the event name and an anonymous payload object. Every result and progress event
        /// goes out through this delegate.
        /// </summary>
        private readonly Func<string, object, Task> _emit;

        public WhatsAppSocketHandlers(Func<string, object, Task> emit)
        {
            _emit = emit;
        }

        public async Task HandleImageSendAsync(Dictionary<string, object?> payload)
        {
            // Read before the try block so the catch can still echo it. A missing key becomes "".
            var requestId = GetString(payload, "requestId") ?? "";
            string? tempPath = null;
            try
            {
                // Only the exact, case-sensitive value "status" posts to status. Anything else,
                // including a missing target, is sent as a chat message.
                var target = GetString(payload, "target") ?? "chat";
                var jid = GetString(payload, "jid") ?? "";
                var imageBase64 = GetString(payload, "imageBase64") ?? "";
                var caption = GetString(payload, "caption") ?? "";
                // Checked before any temp file exists, so this early return leaves nothing to
                // clean up.
                if (string.IsNullOrEmpty(imageBase64))
                {
                    await _emit("agent:wa_image_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = "imageBase64 boş",
                    });
                    return;
                }
                // The name depends only on requestId, sanitized so that separators cannot create
                // subfolders: requestId "a/b" gives brivitec-ai-a_b.png. The extension is always
                // .png.
                tempPath = Path.Combine(Path.GetTempPath(),
                    SanitizeFileName("brivitec-ai-" + requestId + ".png"));
                // Invalid base64 throws FormatException, which reaches the catch below as an
                // ok=false result. No file has been written yet, so the File.Exists check in
                // finally covers this case.
                var bytes = Convert.FromBase64String(imageBase64);
                System.IO.File.WriteAllBytes(tempPath, bytes);
                // Progress is sent fire-and-forget: the emit task is discarded and not awaited.
                // The try only catches exceptions thrown while starting the emit.
                Action<string, string> onProgress = (stage, msg) =>
                {
                    try
                    {
                        _ = _emit("agent:wa_image_progress", new
                        {
                            requestId = requestId,
                            stage = stage,
                            msg = msg,
                            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        });
                    }
                    catch { }
                };
                SendResult result;
                if (target == "status")
                {
                    // Only status posts receive progress callbacks. Chat sends get none.
                    result = await WhatsAppService.Instance.SendImageStatusAsync(tempPath, caption, onProgress);
                }
                else
                {
                    // This check runs after the temp file was written. The finally block removes
                    // the file on this return too.
                    if (string.IsNullOrEmpty(jid))
                    {
                        await _emit("agent:wa_image_result", new
                        {
                            requestId = requestId,
                            ok = false,
                            error = "Alıcı (JID/numara) boş",
                        });
                        return;
                    }
                    result = await WhatsAppService.Instance.SendImageMessageAsync(jid, tempPath, caption);
                }
                // Result values come straight from SendResult, so a service-side failure arrives
                // here as ok=false with the service's own error text.
                await _emit("agent:wa_image_result", new
                {
                    requestId = requestId,
                    ok = result.Ok,
                    messageId = result.MessageId,
                    via = result.Via,
                    error = result.Error,
                });
                Logger.Info($"[wa-image] {(result.Ok ? "✓" : "✗")} target={target} jid={jid} via={result.Via}");
            }
            catch (Exception ex)
            {
                // Logs first, then tries to report. A failing emit is ignored, so an exception
                // never leaves the handler.
                Logger.Error("[wa-image] failed: " + ex.Message);
                try
                {
                    await _emit("agent:wa_image_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions. Delete errors are
                // ignored.
                try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        public async Task HandleTextSendAsync(Dictionary<string, object?> payload)
        {
            var requestId = GetString(payload, "requestId") ?? "";
            try
            {
                var target = GetString(payload, "target") ?? "chat";
                var jid = GetString(payload, "jid") ?? "";
                var text = GetString(payload, "text") ?? "";
                var bg = GetString(payload, "backgroundColor");
                // Text that is only whitespace is rejected here. The image handler checks its data
                // only for null or empty.
                if (string.IsNullOrWhiteSpace(text))
                {
                    await _emit("agent:wa_text_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = "text alanı boş",
                    });
                    return;
                }
                SendResult result;
                if (target == "status")
                {
                    // A null or empty backgroundColor falls back to #075E54. A whitespace-only
                    // value is passed through unchanged.
                    result = await WhatsAppService.Instance.SendTextStatusAsync(text, string.IsNullOrEmpty(bg) ? "#075E54" : bg);
                }
                else
                {
                    if (string.IsNullOrEmpty(jid))
                    {
                        await _emit("agent:wa_text_result", new
                        {
                            requestId = requestId,
                            ok = false,
                            error = "Alıcı (JID/numara) boş",
                        });
                        return;
                    }
                    result = await WhatsAppService.Instance.SendTextMessageAsync(jid, text);
                }
                await _emit("agent:wa_text_result", new
                {
                    requestId = requestId,
                    ok = result.Ok,
                    messageId = result.MessageId,
                    via = result.Via,
                    error = result.Error,
                });
                Logger.Info($"[wa-text] {(result.Ok ? "✓" : "✗")} target={target} jid={jid} via={result.Via}");
            }
            catch (Exception ex)
            {
                Logger.Error("[wa-text] failed: " + ex.Message);
                try
                {
                    await _emit("agent:wa_text_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
        }

        public async Task HandleDocumentSendAsync(Dictionary<string, object?> payload)
        {
            var requestId = GetString(payload, "requestId") ?? "";
            string? tempPath = null;
            try
            {
                var jid = GetString(payload, "jid") ?? "";
                var fileName = GetString(payload, "fileName") ?? "document";
                var dataBase64 = GetString(payload, "dataBase64") ?? "";
                var caption = GetString(payload, "caption") ?? "";
                // The recipient is checked before the data. This handler has no status target, so
                // a jid is always required.
                if (string.IsNullOrEmpty(jid))
                {
                    await _emit("agent:wa_document_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = "Alıcı (JID/numara) boş",
                    });
                    return;
                }
                if (string.IsNullOrEmpty(dataBase64))
                {
                    await _emit("agent:wa_document_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = "dataBase64 boş",
                    });
                    return;
                }
                // The temp path uses the sanitized name, but the original fileName is passed to
                // the service. After the second sanitize the whole name keeps only its last 100
                // characters, so a long file name can push the prefix out while keeping the
                // extension.
                var safeName = SanitizeFileName(fileName);
                tempPath = Path.Combine(Path.GetTempPath(),
                    SanitizeFileName("brivitec-doc-" + requestId + "-" + safeName));
                var bytes = Convert.FromBase64String(dataBase64);
                System.IO.File.WriteAllBytes(tempPath, bytes);
                var result = await WhatsAppService.Instance.SendDocumentMessageAsync(jid, tempPath, fileName, caption);
                await _emit("agent:wa_document_result", new
                {
                    requestId = requestId,
                    ok = result.Ok,
                    messageId = result.MessageId,
                    via = result.Via,
                    error = result.Error,
                });
                Logger.Info($"[wa-doc] {(result.Ok ? "✓" : "✗")} jid={jid} file={fileName} via={result.Via}");
            }
            catch (Exception ex)
            {
                Logger.Error("[wa-doc] failed: " + ex.Message);
                try
                {
                    await _emit("agent:wa_document_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
            finally
            {
                try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        public async Task HandleChatListRequestAsync(Dictionary<string, object?> payload)
        {
            var requestId = GetString(payload, "requestId") ?? "";
            // Lowercased so that "GROUP" and "group" match. Any value other than "group",
            // including "all" or an unknown word, returns every chat.
            var filter = (GetString(payload, "filter") ?? "all").ToLowerInvariant();
            try
            {
                var all = await WhatsAppService.Instance.GetChatListAsync();
                var filtered = filter == "group" ? all.FindAll(c => c.IsGroup) : all;
                // Only id, name and isGroup are sent. A null name becomes "".
                var chats = filtered.ConvertAll(c => new
                {
                    id = c.Id,
                    name = c.Name ?? "",
                    isGroup = c.IsGroup,
                });
                await _emit("agent:wa_chat_list_result", new
                {
                    requestId = requestId,
                    ok = true,
                    chats = chats,
                });
                Logger.Info($"[wa-chat-list] sent {chats.Count} ({filter})");
            }
            catch (Exception ex)
            {
                Logger.Error("[wa-chat-list] failed: " + ex.Message);
                try
                {
                    await _emit("agent:wa_chat_list_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
        }

        public async Task HandleMyStoriesRequestAsync(Dictionary<string, object?> payload)
        {
            var requestId = GetString(payload, "requestId") ?? "";
            try
            {
                var stories = await WhatsAppService.Instance.GetMyStoriesAsync();
                await _emit("agent:wa_my_stories_result", new
                {
                    requestId = requestId,
                    ok = true,
                    stories = stories.ConvertAll(s => new
                    {
                        id = s.Id,
                        type = s.Type,
                        caption = s.Caption ?? "",
                        timestamp = s.Timestamp,
                        thumbnail = s.Thumbnail,
                        backgroundColor = s.BackgroundColor,
                        textColor = s.TextColor,
                        font = s.Font,
                        downloadError = s.DownloadError,
                        mimeType = s.MimeType,
                        hasMediaKey = s.HasMediaKey,
                        hasMms3Url = s.HasMms3Url,
                        fromMe = s.FromMe,
                    }),
                });
                Logger.Info($"[wa-stories] sent {stories.Count} stories");
            }
            catch (Exception ex)
            {
                Logger.Error("[wa-stories] failed: " + ex.Message);
                try
                {
                    await _emit("agent:wa_my_stories_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
        }

        public async Task HandleDeleteStoryRequestAsync(Dictionary<string, object?> payload)
        {
            var requestId = GetString(payload, "requestId") ?? "";
            var storyId = GetString(payload, "storyId") ?? "";
            try
            {
                // A missing storyId is thrown as an exception so it takes the shared catch path
                // and is reported as ok=false with this message. Only the success event echoes
                // storyId.
                if (string.IsNullOrEmpty(storyId)) throw new Exception("storyId bos");
                await WhatsAppService.Instance.DeleteStoryAsync(storyId);
                await _emit("agent:wa_delete_story_result", new
                {
                    requestId = requestId,
                    ok = true,
                    storyId = storyId,
                });
                Logger.Info("[wa-delete-story] deleted " + storyId);
            }
            catch (Exception ex)
            {
                Logger.Error("[wa-delete-story] failed: " + ex.Message);
                try
                {
                    await _emit("agent:wa_delete_story_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
        }

        public async Task HandleStatusRequestAsync(Dictionary<string, object?> payload)
        {
            var requestId = GetString(payload, "requestId") ?? "";
            try
            {
                var inst = WhatsAppService.Instance;
                var loggedIn = inst.IsLoggedIn;
                var bridgeReady = inst.IsBridgeReady;
                var bridgeInit = inst.IsInitialized;
                // ready needs both login and bridge readiness. IsInitialized is reported but does
                // not affect ready.
                var ready = loggedIn && bridgeReady;
                await _emit("agent:wa_status_result", new
                {
                    requestId = requestId,
                    ok = true,
                    ready = ready,
                    isLoggedIn = loggedIn,
                    isBridgeReady = bridgeReady,
                    isBridgeInitialized = bridgeInit,
                });
            }
            catch (Exception ex)
            {
                Logger.Error("[wa-status] failed: " + ex.Message);
                try
                {
                    // The failure event sets ready=false explicitly, so the client does not read a
                    // missing field as a status.
                    await _emit("agent:wa_status_result", new
                    {
                        requestId = requestId,
                        ok = false,
                        ready = false,
                        error = ex.Message,
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// A missing key and a null value both give null. Other values are turned into text with
        /// ToString: a boxed 5 becomes "5".
        /// </summary>
        private static string? GetString(Dictionary<string, object?> payload, string key)
        {
            return payload.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        /// <summary>
        /// Empty input becomes "document". Each invalid file name character, plus both slash kinds,
        /// is replaced by '_': "../x.pdf" becomes ".._x.pdf".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "document";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder();
            foreach (var c in name)
            {
                if (Array.IndexOf(invalid, c) < 0 && c != '/' && c != '\\') sb.Append(c);
                else sb.Append('_');
            }
            var result = sb.ToString();
            // Keeps the last 100 characters rather than the first, so a long name keeps its
            // extension.
            return result.Length > 100 ? result.Substring(result.Length - 100) : result;
        }
    }
}
