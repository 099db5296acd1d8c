using System.Text.RegularExpressions;
using AlvoVia.Linux.Config;
using Microsoft.Data.SqlClient;

namespace AlvoVia.Linux.Backup;

/// <summary>
/// SQL Server: BACKUP DATABASE, veritabanı adı ve yol parametre olarak. Dosyayı sunucu yazar,
/// bu yüzden agent ile SQL Server aynı makinede olmalı. STATS mesajları ilerleme olur.
/// </summary>
public sealed class MsSqlBackupDialect : IBackupDialect
{
    private readonly ConnectionProfile _profile;
    public MsSqlBackupDialect(ConnectionProfile profile) { _profile = profile; }

    public string DriverName => "mssql";
    public bool IsBackupSupported => true;

    public async Task DumpAsync(BackupContext ctx, CancellationToken ct)
    {
        await using var conn = new SqlConnection(_profile.ConnectionString);
        conn.InfoMessage += (_, e) =>
        {
            var m = Regex.Match(e.Message, @"(\d+) percent");
            if (m.Success) ctx.ProgressCallback?.Invoke(int.Parse(m.Groups[1].Value));
        };
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, INIT, STATS = 10";
        cmd.Parameters.AddWithValue("@db", conn.Database);
        cmd.Parameters.AddWithValue("@path", ctx.OutputPath);
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
