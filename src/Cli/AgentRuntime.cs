/*
 * Runs the agent as a long-lived process. It loads settings and stops early if no active licence
 * limits are found. Otherwise it wires the relay socket's events to handlers for paged queries,
 * query cancellation, schema extraction, backups, WhatsApp Web actions and revocation. The query
 * request and cancel handlers share a concurrent dictionary of token sources keyed by query id.
 * Every handler is attached before ConnectAsync, and a background capability scan starts after it.
 * The method then waits for Ctrl+C, process exit or the external token, and disconnects.
 */
using System.Collections.Concurrent;
using AlvoVia.Linux.Backup;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Core;
using AlvoVia.Linux.Database;
using AlvoVia.Linux.License;
using AlvoVia.Linux.WhatsAppWeb;
using Newtonsoft.Json;

namespace AlvoVia.Linux.Cli;

/// <summary>
/// Headless agent loop. Used by `alvovia run` and systemd ExecStart.
/// Shuts down on SIGTERM/SIGINT.
/// </summary>
public static class AgentRuntime
{
    /// <summary>
    /// Applies the licence gate, then hands off to ServeAsync. On failure it sets exit code 1 and
    /// returns rather than throwing, so the caller ends normally with a failing status.
    /// </summary>
    public static async Task RunAsync(CancellationToken externalCt, Action<bool>? onConnectionChanged = null)
    {
        var settings = AgentSettings.Load();

        // Lisans/aktivasyon kontrolü — sessizce kapanma yerine eyleme dönük hata ver.
        var licCheck = new LicenseManager(settings);
        // A null result means no valid licence or activation. The vault and socket are never
        // touched in that case.
        if (licCheck.GetActiveLimits() == null)
        {
            Logger.Error("Geçerli bir lisans/aktivasyon bulunamadı.");
            Logger.Error("Çözüm: interaktif kurulumu çalıştırın → sudo alvovia setup");
            Environment.ExitCode = 1;
            return;
        }

        await ServeAsync(settings, externalCt, onConnectionChanged);
    }

    /// <summary>
    /// Everything behind the licence gate: the vault, the relay socket and its handlers.
    /// </summary>
    internal static async Task ServeAsync(AgentSettings settings, CancellationToken externalCt, Action<bool>? onConnectionChanged)
    {
        Logger.Info($"Brivitec Linux Agent başlıyor (agent={settings.AgentId})");

        // This vault is loaded once and shared by the query executor, the schema handler and the
        // backup executor. The capability scan below reloads the store separately.
        var vault = ConnectionProfileStore.Load();
        Logger.Info($"  • {vault.Profiles.Count} bağlantı profili yüklendi");

        var executor = new QueryExecutor(vault);

        var socket = new SocketClient(settings);
        // Maps each running query id to its token source so OnQueryCancel can find and cancel it.
        // A second request with the same id overwrites the earlier entry.
        var activeQueries = new ConcurrentDictionary<string, CancellationTokenSource>();

        if (onConnectionChanged != null)
        {
            socket.OnConnect += _ => onConnectionChanged(true);
            socket.OnDisconnect += _ => onConnectionChanged(false);
        }

        socket.OnQueryRequest += async payload =>
        {
            // A missing or null queryId becomes an empty string, and that string is still used as
            // the dictionary key and in emitted events.
            var queryId = payload.TryGetValue("queryId", out var q) ? q?.ToString() ?? "" : "";
            try
            {
                // A missing or non-integer page or pageSize falls back to 1 and 500. For example,
                // pageSize "200" gives 200, while "abc" or an absent key gives 500.
                var req = new QueryRequest
                {
                    QueryId = queryId,
                    QueryText = payload.TryGetValue("queryText", out var t) ? t?.ToString() ?? "" : "",
                    ConnectionProfile = payload.TryGetValue("connectionProfile", out var p) ? p?.ToString() ?? "" : "",
                    Page = payload.TryGetValue("page", out var pg) && int.TryParse(pg?.ToString(), out var pgN) ? pgN : 1,
                    PageSize = payload.TryGetValue("pageSize", out var ps) && int.TryParse(ps?.ToString(), out var psN) ? psN : 500,
                    Parameters = ExtractParameters(payload)
                };

                // The source is linked to externalCt, so agent shutdown also cancels running
                // queries. The using disposes it once the stream ends or throws.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
                activeQueries[queryId] = cts;

                Logger.Debug($"Query {queryId} starting (profile={req.ConnectionProfile})");

                // Each QueryChunk is forwarded as it arrives. When a chunk reports IsDone, a done
                // event follows with TotalSent as totalRows. Items that are neither a chunk nor an
                // error are dropped.
                await foreach (var chunk in executor.ExecuteAsync(req, cts.Token))
                {
                    if (chunk is QueryChunk qc)
                    {
                        await socket.EmitAsync("agent:query_chunk", qc);
                        if (qc.IsDone)
                        {
                            await socket.EmitAsync("agent:query_done", new { queryId, totalRows = qc.TotalSent });
                        }
                    }
                    else if (chunk is QueryError err)
                    {
                        await socket.EmitAsync("agent:query_error", err);
                    }
                }

                // A query that runs to the end of its stream is removed here, one that throws in the
                // catch below. A cancelled query was already removed by OnQueryCancel.
                activeQueries.TryRemove(queryId, out _);
            }
            catch (Exception ex)
            {
                // Removing the entry here keeps a failed query from staying cancellable. The
                // client gets only a fixed category and opaque id; the exception message stays in
                // the local log.
                activeQueries.TryRemove(queryId, out _);
                Logger.Error($"Query {queryId} dispatch failed: {ex.Message}");
                await socket.EmitAsync("agent:query_error", new QueryError
                {
                    QueryId = queryId,
                    Category = "UNKNOWN",
                    OpaqueId = "ERR-DISPATCH"
                });
            }
        };

        socket.OnQueryCancel += queryId =>
        {
            // The entry is removed before Cancel is called. An id that is not running, or has
            // already finished, is ignored without a reply.
            if (activeQueries.TryRemove(queryId, out var cts))
            {
                Logger.Info($"Query {queryId} cancelled by client");
                cts.Cancel();
            }
            return Task.CompletedTask;
        };

        // ─── Schema introspection ──────────────────────────────
        // Web app, bir profilin tam şemasını ister.
        socket.OnSchemaRequest += async profileName =>
        {
            try
            {
                var profile = vault.Find(profileName);
                // An unknown profile name is answered with PROFILE_NOT_FOUND instead of reaching
                // the extractor.
                if (profile == null)
                {
                    await socket.EmitAsync("agent:schema_error", new { profileName, code = "PROFILE_NOT_FOUND" });
                    return;
                }
                var tables = await SchemaExtractor.ExtractAsync(profile);
                await socket.EmitAsync("agent:schema", new { profileName, tables });
            }
            catch (Exception ex)
            {
                Logger.Error($"Schema extract failed: {ex.Message}");
                // The error code is the exception's type name, for example "TimeoutException".
                await socket.EmitAsync("agent:schema_error", new { profileName, code = ex.GetType().Name });
            }
        };

        // Hesap silindi: ayarlardaki JWT ve lisans anahtarını sil, sonra çık.
        socket.OnAgentDeleted += () =>
        {
            Logger.Warn("Agent revoked by admin — exiting");
            // The JWT and licence key are cleared and saved, so the stored settings no longer hold
            // them. Environment.Exit then ends the process without reaching the disconnect and
            // Logger.Shutdown steps at the end of ServeAsync.
            settings.AgentJwt = null;
            settings.LicenseKey = null;
            settings.Save();
            Environment.Exit(0);
        };

        // ─── Database backup ──────────────────────────────────
        var backupExecutor = new BackupExecutor(vault, async (evt, data) =>
            await socket.EmitAsync(evt, data));

        // Web app'in gönderdiği backup passphrase'i saklanır ve onaylanır.
        socket.OnBackupPassphraseSet += async (jobId, passphrase) =>
        {
            try
            {
                // The passphrase is stored under its job id. The ack is sent only if storing
                // succeeds; on failure nothing is sent back and the error is only logged.
                PassphraseStore.Set(jobId, passphrase);
                await socket.EmitAsync("agent:db_backup_passphrase_ack", new { jobId });
            }
            catch (Exception ex)
            {
                Logger.Error($"backup passphrase store failed: {ex.Message}");
            }
        };

        socket.OnBackupCancel += runId =>
        {
            try
            {
                // CancelRun returns false when no run with this id is active.
                var ok = backupExecutor.CancelRun(runId);
                Logger.Info($"db_backup_cancel runId={runId} → {(ok ? "CTS triggered" : "no active run")}");
            }
            catch (Exception ex)
            {
                Logger.Error($"db_backup_cancel: {ex.Message}");
            }
        };

        socket.OnBackupRequest += async payload =>
        {
            try
            {
                // Convert.ToInt64 accepts both numbers and numeric strings for runId. A value it
                // cannot convert throws, and the catch below logs it as a parse failure.
                var req = new BackupExecutor.BackupRequest
                {
                    RunId = payload.TryGetValue("runId", out var r) && r != null
                        ? Convert.ToInt64(r) : 0L,
                    JobId = payload.TryGetValue("jobId", out var j) ? j?.ToString() ?? "" : "",
                    ConnectionProfile = payload.TryGetValue("connectionProfile", out var p) ? p?.ToString() ?? "" : "",
                    PresignedPutUrl = payload.TryGetValue("presignedPutUrl", out var u) ? u?.ToString() ?? "" : "",
                    R2Key = payload.TryGetValue("r2Key", out var k) ? k?.ToString() ?? "" : ""
                };
                // A missing, null or non-positive runId drops the request silently.
                if (req.RunId <= 0) return;

                // The run is started without awaiting and with CancellationToken.None, so the
                // handler returns at once. The only way to stop the run is through CancelRun.
                _ = Task.Run(() => backupExecutor.RunAsync(req, CancellationToken.None));
            }
            catch (Exception ex)
            {
                Logger.Error($"db_backup_request parse failed: {ex.Message}");
            }
        };

        // WhatsApp Web socket event'leri
        var waSvc = WhatsAppService.Instance;
        // The WhatsApp handlers emit their replies through the same relay socket.
        var waSocket = new WhatsAppSocketHandlers((evt, data) => socket.EmitAsync(evt, data));

        waSvc.QrUpdated += dataUrl =>
        {
            // The QR event is emitted even when dataUrl is null, without awaiting; only a non-null
            // code is logged.
            _ = socket.EmitAsync("agent:wa_qr", new
            {
                qrDataUrl = dataUrl,
                generatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            if (dataUrl != null) Logger.Info("[wa] QR güncellendi → relay'e push edildi");
        };
        waSvc.LoginStateChanged += loggedIn =>
        {
            _ = socket.EmitAsync("agent:wa_ready", new
            {
                loggedIn,
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            Logger.Info($"[wa] login state → {(loggedIn ? "LOGGED_IN" : "LOGGED_OUT")}");
        };
        waSvc.LogEvent += msg => Logger.Debug($"[wa] {msg}");

        // The socket's WhatsApp events are bound directly to the handler object's methods.
        socket.OnWaImageSend += waSocket.HandleImageSendAsync;
        socket.OnWaTextSend += waSocket.HandleTextSendAsync;
        socket.OnWaDocumentSend += waSocket.HandleDocumentSendAsync;
        socket.OnWaChatListRequest += waSocket.HandleChatListRequestAsync;
        socket.OnWaMyStoriesRequest += waSocket.HandleMyStoriesRequestAsync;
        socket.OnWaDeleteStoryRequest += waSocket.HandleDeleteStoryRequestAsync;
        socket.OnWaStatusRequest += waSocket.HandleStatusRequestAsync;
        // WhatsApp Web starts in the background, so a slow or failed start does not delay the
        // relay connection. A failure is only logged as a warning.
        _ = Task.Run(async () =>
        {
            try { await waSvc.InitializeAsync(); }
            catch (Exception ex)
            {
                Logger.Warn($"[wa] WhatsApp Web başlatılamadı (ignore): {ex.Message}");
                Logger.Warn("[wa] Chromium binary eksikse: `playwright install chromium` çalıştırın");
            }
        });

        socket.OnUpdateRequired += minVer =>
        {
            // Only logs the minimum version; the agent keeps running.
            Logger.Warn($"Update required: minimum version {minVer}. The service manager (systemd/launchd) will restart the agent if a newer build is installed.");
        };

        // Every handler above is attached before connecting.
        await socket.ConnectAsync(externalCt);

        // ─── Per-profile capability reporting ─────────
        // Her profil için okuma/yazma yetkisi tespit edilip web app'e
        // bildirilir. Hata durumunda sadece log, agent durmaz.
        _ = Task.Run(async () =>
        {
            try
            {
                // Profiles are reloaded from the store for this scan. The outer catch covers a
                // failed load, and the inner per-profile catch lets one bad profile fail without
                // skipping the rest.
                var profilesNow = ConnectionProfileStore.Load();
                foreach (var profile in profilesNow.Profiles)
                {
                    try
                    {
                        var driver = DialectFactory.Parse(profile.Driver);
                        var dialect = DialectFactory.Get(driver);
                        // Each probe opens its own connection, which is disposed after the caps
                        // are emitted.
                        using var conn = dialect.OpenConnection(profile.ConnectionString);
                        var caps = CapabilityProber.Probe(driver, conn);
                        await socket.EmitAsync("agent:profile_caps", new
                        {
                            profileName = profile.Name,
                            caps = new
                            {
                                canRead = caps.CanRead,
                                canWrite = caps.CanWrite,
                                driver = caps.Driver,
                                detail = caps.Detail,
                            },
                        });
                        Logger.Info($"[caps] {profile.Name}: {(caps.CanWrite ? "yazma yetkili" : "sadece okuma")}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"[caps] {profile.Name} tespit edilemedi: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[caps] yetki tarama hatası: {ex.Message}");
            }
        });

        // Completed by whichever of the three shutdown sources fires first. TrySetResult makes the
        // later calls harmless.
        var tcs = new TaskCompletionSource<bool>();
        // Setting e.Cancel stops Ctrl+C from ending the process at once, so the disconnect below
        // can run.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; tcs.TrySetResult(true); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => tcs.TrySetResult(true);
        externalCt.Register(() => tcs.TrySetResult(true));

        await tcs.Task;

        Logger.Info("Shutdown sinyali alındı, kapatılıyor...");
        await socket.DisconnectAsync();
        // The logger is shut down last, so the shutdown and disconnect messages above can still be
        // written.
        Logger.Shutdown();
    }

    /// <summary>
    /// Returns the request parameters as a dictionary, taking whichever of three paths fits the raw
    /// value. A missing or null value gives an empty dictionary. A dictionary is returned as the
    /// same instance. Anything else goes through a JSON round-trip.
    /// </summary>
    private static Dictionary<string, object> ExtractParameters(Dictionary<string, object> payload)
    {
        if (!payload.TryGetValue("parameters", out var raw) || raw == null)
            return new Dictionary<string, object>();

        if (raw is Dictionary<string, object> d) return d;

        // Newtonsoft JToken or dynamic object — best-effort
        try
        {
            // The round-trip turns a JObject or similar object into a dictionary. Nested objects
            // stay as Newtonsoft tokens, and whole numbers come back as long, for example {"id":5}
            // gives id = 5L.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(
                JsonConvert.SerializeObject(raw)) ?? new Dictionary<string, object>();
        }
        catch
        {
            // A value that is not a JSON object, such as an array, fails to deserialize and yields
            // an empty dictionary.
            return new Dictionary<string, object>();
        }
    }
}
