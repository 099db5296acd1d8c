/*
 * End-to-end backup tests driven through the stub relay. Each test sends db_backup_request with
 * its own run id, then checks the events the agent emits, the bytes stored under the presigned URL
 * and that no temp files remain. The tests cover an encrypted MariaDB backup, a plain PostgreSQL
 * backup, cancellation while pg_dump waits on a lock, and the error paths for an ODBC profile and
 * an unknown profile.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using AlvoVia.Linux.Backup;
using Npgsql;

namespace AlvoVia.Tests;

[Collection("agent")]
public sealed class BackupTests
{
    private readonly StubServer _stub;
    public BackupTests(AgentFixture f) { _stub = f.Stub; }

    /// <summary>
    /// The object path has its slash URL-encoded (%2F), and Stored reads the upload back from that
    /// same path.
    /// </summary>
    private Task Request(long runId, string jobId, string profile) =>
        _stub.SendAsync("db_backup_request", new
        {
            runId, jobId, connectionProfile = profile,
            presignedPutUrl = $"{_stub.Url}/storage/backups%2F{runId}.bin?X-Amz-Signature=abc", r2Key = $"backups/{runId}.bin",
        });

    private Task<byte[]> Stored(long runId) => _stub.Http.GetByteArrayAsync($"{_stub.Url}/storage/backups%2F{runId}.bin");

    private static string Gunzip(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var r = new StreamReader(gz, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>Reads BackupEncryptor's format: magic, version, salt, nonce, iterations, ciphertext, tag.</summary>
    private static byte[] Decrypt(byte[] file, string passphrase)
    {
        // Layout by offset: four magic bytes, one version byte, salt at 5–20, nonce at 21–32, a
        // big-endian iteration count at 33–36, then the ciphertext and a 16-byte tag at the end.
        Assert.Equal(BackupEncryptor.Magic, file[..4]);
        var salt = file[5..21];
        var nonce = file[21..33];
        // Big-endian: bytes 00 01 86 A0 give 100000 iterations.
        var iter = (file[33] << 24) | (file[34] << 16) | (file[35] << 8) | file[36];
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iter, HashAlgorithmName.SHA256, 32);
        var cipher = file[37..^16];
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(nonce, cipher, file[^16..], plain);
        return plain;
    }

    [Fact]
    public async Task Encrypted_backup_uploads_a_dump_that_decrypts_and_gunzips()
    {
        await _stub.SendAsync("db_backup_passphrase_set", new { jobId = "job-enc", passphrase = "çok-gizli-parola" });
        // Waits for the acknowledgement so the passphrase is stored before the backup request
        // arrives.
        await _stub.WaitForAsync("agent:db_backup_passphrase_ack", e => (string?)e["jobId"] == "job-enc");

        await Request(101, "job-enc", "maria");
        var done = await _stub.WaitForAsync("agent:db_backup_done", e => (long)e["runId"]! == 101, 60000);
        Assert.True((bool)done["encrypted"]!);
        Assert.Equal("backups/101.bin", (string?)done["r2Key"]);
        var file = await Stored(101);
        Assert.Equal(file.Length, (long)done["sizeBytes"]!);
        var dump = Gunzip(Decrypt(file, "çok-gizli-parola"));
        Assert.Contains("CREATE TABLE `items`", dump);
        Assert.Contains("'item-1200'", dump);
        var stages = (await _stub.EventsAsync("agent:db_backup_progress")).Where(e => (long)e["runId"]! == 101).Select(e => (string?)e["stage"]);
        // Distinct collapses the repeated percentages and leaves each stage once, in order; no
        // compress stage appears when the backup is encrypted.
        Assert.Equal(new[] { "dump", "encrypt", "upload" }, stages.Distinct());
        // The run's temp files must already be gone once done has been emitted.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "brivitec-backup-101*"));
    }

    [Fact]
    public async Task Backup_without_passphrase_is_gzip_only()
    {
        await Request(102, "job-plain", "pg");
        var done = await _stub.WaitForAsync("agent:db_backup_done", e => (long)e["runId"]! == 102, 60000);
        Assert.False((bool)done["encrypted"]!);
        var dump = Gunzip(await Stored(102));
        Assert.Contains("COPY public.items", dump);
        Assert.Contains("item-1200", dump);
    }

    [Fact]
    public async Task Cancel_ends_a_running_backup_with_an_error()
    {
        // pg_dump waits on the lock held here, so the run is still going when the cancel arrives.
        using var conn = new NpgsqlConnection(TestEnv.PgCs);
        conn.Open();
        using var tx = conn.BeginTransaction();
        AgentFixture.Exec(conn, "LOCK TABLE items IN ACCESS EXCLUSIVE MODE");

        await Request(103, "job-plain", "pg");
        await _stub.WaitForAsync("agent:db_backup_progress", e => (long)e["runId"]! == 103);
        // Gives the run time to get past its first progress report and into pg_dump before the
        // cancel is sent.
        await Task.Delay(1000);
        await _stub.SendAsync("db_backup_cancel", new { runId = 103 });
        var err = await _stub.WaitForAsync("agent:db_backup_error", e => (long)e["runId"]! == 103);
        Assert.Equal("Yedekleme iptal edildi", (string?)err["error"]);
        // The lock is released only after the error arrives, which shows that the cancel ended the
        // run and pg_dump did not simply finish.
        tx.Rollback();
        Assert.Empty(await _stub.EventsAsync("agent:db_backup_done").ContinueWith(t => t.Result.Where(e => (long)e["runId"]! == 103)));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "brivitec-backup-103*"));
    }

    [Fact]
    public async Task Odbc_profile_and_unknown_profile_end_in_the_error_event()
    {
        await Request(104, "job-plain", "pg_odbc");
        var err = await _stub.WaitForAsync("agent:db_backup_error", e => (long)e["runId"]! == 104);
        // Both failures occur before any dump starts and reach the client through RunAsync's
        // general catch.
        Assert.Contains("otomatik yedek alma desteklenmiyor", (string?)err["error"]);

        await Request(105, "job-plain", "nope");
        err = await _stub.WaitForAsync("agent:db_backup_error", e => (long)e["runId"]! == 105);
        Assert.Contains("profili bulunamadı", (string?)err["error"]);
    }
}
