/*
 * Runs one database backup requested by the relay. It looks up the connection profile and has the
 * matching dialect dump to a temp file. It then gzips that file or, when a passphrase is stored
 * for the job, passes it to the encryptor, and PUTs the result to the presigned URL. Progress,
 * completion and failure are reported through the emit callback. Each run's cancellation source is
 * kept in a shared map by run id, so CancelRun can stop it from another thread.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Core;

namespace AlvoVia.Linux.Backup;

/// <summary>
/// Bir yedek çalışması: döküm → GZip (passphrase varsa GZip + AES-GCM) → presigned URL'e PUT.
/// Her aşama agent:db_backup_progress ile bildirilir; sonunda done ya da error gider.
/// Geçici dosyalar her durumda silinir.
/// </summary>
public sealed class BackupExecutor
{
    public sealed class BackupRequest
    {
        public long RunId { get; set; }
        public string JobId { get; set; } = string.Empty;
        public string ConnectionProfile { get; set; } = string.Empty;
        public string PresignedPutUrl { get; set; } = string.Empty;
        public string R2Key { get; set; } = string.Empty;
    }

    /// <summary>
    /// One client is shared by all uploads; the two-hour timeout leaves room for large files.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromHours(2) };

    private readonly ConnectionProfileStore _vault;
    private readonly Func<string, object, Task> _emit;
    /// <summary>
    /// Cancellation sources of runs in progress, keyed by run id; an entry is added at the start of
    /// RunAsync and removed in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _runs = new();

    public BackupExecutor(ConnectionProfileStore vault, Func<string, object, Task> emit)
    {
        _vault = vault;
        _emit = emit;
    }

    public bool CancelRun(long runId)
    {
        // Returns false for an unknown or already finished run id; the run itself reports the
        // cancellation through its error event.
        if (!_runs.TryGetValue(runId, out var cts)) return false;
        cts.Cancel();
        return true;
    }

    public async Task RunAsync(BackupRequest req, CancellationToken ct)
    {
        var runId = req.RunId;
        // Linked to the caller's token, so either agent shutdown or CancelRun stops the run.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _runs[runId] = cts;
        // Both temp paths come from the run id: run 101 gives a .dump file and a .dump.out file in
        // the temp directory, which is the pattern the tests check for.
        var rawPath = Path.Combine(Path.GetTempPath(), $"brivitec-backup-{runId}.dump");
        var outPath = rawPath + ".out";
        var lastProgress = "";
        Task Progress(string stage, int percent)
        {
            var key = stage + ":" + percent;
            // Skips a report identical to the previous one, so many callbacks with the same
            // percentage emit once; Interlocked keeps the comparison consistent when callbacks
            // arrive from other threads.
            if (Interlocked.Exchange(ref lastProgress, key) == key) return Task.CompletedTask;
            return _emit("agent:db_backup_progress", new { runId, stage, percent });
        }

        try
        {
            var token = cts.Token;
            var profile = _vault.Find(req.ConnectionProfile)
                ?? throw new InvalidOperationException("Bağlantı profili bulunamadı: " + req.ConnectionProfile);
            var dialect = BackupDialectFactory.Create(profile);
            Logger.Info($"[backup] run={runId} başladı ({dialect.DriverName}, profil={profile.Name})");

            await Progress("dump", 0);
            await dialect.DumpAsync(new BackupContext
            {
                Profile = profile,
                OutputPath = rawPath,
                ProgressCallback = p => _ = Progress("dump", p),
            }, token);

            var passphrase = PassphraseStore.Get(req.JobId);
            var encrypted = passphrase != null;
            await Progress(encrypted ? "encrypt" : "compress", 0);
            if (encrypted)
            {
                await BackupEncryptor.EncryptFileAsync(rawPath, outPath, passphrase!, token,
                    (read, total) => _ = Progress("encrypt", total > 0 ? (int)(read * 100 / total) : 100));
            }
            else
            {
                await using var input = File.OpenRead(rawPath);
                await using var output = File.Create(outPath);
                // The using scope ends with the else block, so the gzip trailer is written and the
                // file is complete before its length is read.
                await using var gzip = new GZipStream(output, CompressionLevel.Fastest);
                await input.CopyToAsync(gzip, token);
            }

            // Cancellation is checked once more before any upload starts.
            token.ThrowIfCancellationRequested();
            await Progress("upload", 0);
            // The size comes from the finished output file, which is exactly what is uploaded and
            // reported in the done event.
            var sizeBytes = new FileInfo(outPath).Length;
            await using (var body = File.OpenRead(outPath))
            {
                using var content = new StreamContent(body);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using var resp = await Http.PutAsync(req.PresignedPutUrl, content, token);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Yükleme başarısız: HTTP {(int)resp.StatusCode}");
            }
            await Progress("upload", 100);

            await _emit("agent:db_backup_done", new { runId, r2Key = req.R2Key, sizeBytes, encrypted });
            Logger.Info($"[backup] run={runId} tamamlandı ({sizeBytes} bayt, şifreli={encrypted})");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported with a fixed message rather than the exception text.
            Logger.Warn($"[backup] run={runId} iptal edildi");
            await _emit("agent:db_backup_error", new { runId, error = "Yedekleme iptal edildi" });
        }
        catch (Exception ex)
        {
            Logger.Error($"[backup] run={runId} hata: {ex.Message}");
            // Only the scrubbed message leaves the agent; the unscrubbed text goes to the local
            // log above.
            await _emit("agent:db_backup_error", new { runId, error = LogSanitizer.Scrub(ex.Message) });
        }
        finally
        {
            // Runs on every outcome, so the run id stops being cancellable and neither temp file
            // is left behind; delete failures are ignored.
            _runs.TryRemove(runId, out _);
            try { File.Delete(rawPath); } catch { }
            try { File.Delete(outPath); } catch { }
        }
    }
}
