/*
 * Backs up a PostgreSQL profile with pg_dump as plain SQL, estimating progress from
 * pg_database_size and passing the password in PGPASSWORD.
 */
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Database;
using Npgsql;

namespace AlvoVia.Linux.Backup;

/// <summary>PostgreSQL: pg_dump düz SQL çıktısı.</summary>
public sealed class PostgresBackupDialect : IBackupDialect
{
    private readonly ConnectionProfile _profile;
    public PostgresBackupDialect(ConnectionProfile profile) { _profile = profile; }

    public string DriverName => "postgres";
    public bool IsBackupSupported => true;

    public Task DumpAsync(BackupContext ctx, CancellationToken ct)
    {
        var cs = new NpgsqlConnectionStringBuilder(_profile.ConnectionString);
        ctx.EstimatedSizeBytes = DumpProcess.EstimateSize(new PostgresDialect(), _profile.ConnectionString,
            "SELECT pg_database_size(current_database())");
        // --no-password makes pg_dump fail instead of prompting when no password is available; a
        // missing database name becomes an empty argument.
        return DumpProcess.RunAsync("pg_dump", new[]
        {
            "--host=" + cs.Host, "--port=" + cs.Port, "--username=" + cs.Username, "--no-password",
            "--file=" + ctx.OutputPath, cs.Database ?? "",
        }, "PGPASSWORD", cs.Password, ctx, ct);
    }
}
