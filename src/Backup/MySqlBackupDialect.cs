/*
 * Backs up a MySQL or MariaDB profile with mysqldump. Host, port, user and database come from the
 * connection string, an information_schema size estimate drives progress, and the password goes in
 * MYSQL_PWD.
 */
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Database;
using MySqlConnector;

namespace AlvoVia.Linux.Backup;

/// <summary>MySQL / MariaDB: mysqldump, tek transaction içinde tutarlı döküm.</summary>
public sealed class MySqlBackupDialect : IBackupDialect
{
    private readonly ConnectionProfile _profile;
    public MySqlBackupDialect(ConnectionProfile profile) { _profile = profile; }

    public string DriverName => "mysql";
    public bool IsBackupSupported => true;

    public Task DumpAsync(BackupContext ctx, CancellationToken ct)
    {
        var cs = new MySqlConnectionStringBuilder(_profile.ConnectionString);
        ctx.EstimatedSizeBytes = DumpProcess.EstimateSize(new MySqlDialect(), _profile.ConnectionString,
            "SELECT COALESCE(SUM(data_length + index_length), 0) FROM information_schema.tables WHERE table_schema = DATABASE()");
        // --protocol=TCP makes the tool use the given host and port; --single-transaction takes a
        // consistent snapshot, with routines and triggers included.
        return DumpProcess.RunAsync("mysqldump", new[]
        {
            "--host=" + cs.Server, "--port=" + cs.Port, "--protocol=TCP", "--user=" + cs.UserID,
            "--single-transaction", "--routines", "--triggers",
            "--result-file=" + ctx.OutputPath, cs.Database,
        }, "MYSQL_PWD", cs.Password, ctx, ct);
    }
}
