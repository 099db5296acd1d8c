/*
 * Runs an external dump tool, passing the password in an environment variable, and reports
 * progress by polling the output file size against an estimate. Dialects first set the estimate
 * through EstimateSize and then call RunAsync. A nonzero exit code becomes an exception that
 * carries the scrubbed stderr.
 */
using System.Diagnostics;
using AlvoVia.Linux.Core;
using AlvoVia.Linux.Database;

namespace AlvoVia.Linux.Backup;

/// <summary>
/// mysqldump / pg_dump çalıştırıcı. Parola komut satırına değil, çocuk sürecin ortamına yazılır.
/// İlerleme, büyüyen çıktı dosyasının EstimatedSizeBytes'a oranıdır.
/// </summary>
internal static class DumpProcess
{
    public static async Task RunAsync(string tool, IEnumerable<string> args, string passwordEnv, string? password,
        BackupContext ctx, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(tool)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (!string.IsNullOrEmpty(password)) psi.Environment[passwordEnv] = password;

        using var p = Process.Start(psi) ?? throw new InvalidOperationException(tool + " başlatılamadı");
        // Cancelling kills the whole process tree. The registration is disposed before the
        // process, so a late cancel cannot reach a disposed process.
        using var kill = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
        // Both output streams are drained so the child never blocks on a full pipe.
        var stderr = p.StandardError.ReadToEndAsync();
        _ = p.StandardOutput.ReadToEndAsync();

        var exited = p.WaitForExitAsync();
        while (await Task.WhenAny(exited, Task.Delay(500)) != exited)
        {
            if (ctx.EstimatedSizeBytes > 0 && File.Exists(ctx.OutputPath))
                ctx.ProgressCallback?.Invoke((int)Math.Min(99, new FileInfo(ctx.OutputPath).Length * 100 / ctx.EstimatedSizeBytes));
        }

        // A killed process also has a nonzero exit code, so cancellation is raised first as
        // OperationCanceledException.
        ct.ThrowIfCancellationRequested();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{tool} başarısız (çıkış kodu {p.ExitCode}): {LogSanitizer.Scrub((await stderr).Trim())}");
        ctx.ProgressCallback?.Invoke(100);
    }

    /// <summary>Best-effort size of the database for progress; 0 when it cannot be read.</summary>
    public static long EstimateSize(IQueryDialect dialect, string connectionString, string sql)
    {
        try
        {
            using var conn = dialect.OpenConnection(connectionString);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
        catch { return 0; }
    }
}
