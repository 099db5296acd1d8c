/*
 * Picks a backup dumper for a connection profile. BackupDialectFactory maps the profile's driver
 * to an IBackupDialect, and BackupContext carries what a dump needs: the profile, the raw output
 * path, an optional progress callback and a size estimate. ODBC profiles get a placeholder that
 * reports no support and throws when asked to dump.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Database;

namespace AlvoVia.Linux.Backup
{
    public class BackupContext
    {
        public ConnectionProfile Profile { get; set; } = null!;
        public string OutputPath { get; set; } = null!; // raw dump dosyası (henüz GZip değil)
        public Action<int>? ProgressCallback { get; set; }
        public long EstimatedSizeBytes { get; set; }

        public BackupContext() { }
    }

    public static class BackupDialectFactory
    {
        public static IBackupDialect Create(ConnectionProfile profile)
        {
            var kind = DialectFactory.Parse(profile.Driver);
            // ODBC gets an object rather than an exception, so callers can check IsBackupSupported
            // before dumping. Any driver kind not listed throws NotSupportedException with the raw
            // driver string in the message.
            return kind switch
            {
                DriverKind.MsSql => new MsSqlBackupDialect(profile),
                DriverKind.MySql => new MySqlBackupDialect(profile),
                DriverKind.Postgres => new PostgresBackupDialect(profile),
                DriverKind.Odbc => new UnsupportedBackupDialect("ODBC (generic)"),
                _ => throw new NotSupportedException("Bilinmeyen driver: " + profile.Driver),
            };
        }
    }

    /// <summary>ODBC / desteklenmeyen drivers için placeholder.</summary>
    public sealed class UnsupportedBackupDialect : IBackupDialect
    {
        private readonly string _label;
        public UnsupportedBackupDialect(string label) { _label = label; }
        public string DriverName { get => _label; }
        public bool IsBackupSupported { get => false; }
        /// <summary>
        /// The method is not async, so the exception is thrown at call time instead of being
        /// carried by a returned task.
        /// </summary>
        public Task DumpAsync(BackupContext ctx, CancellationToken ct)
        {
            throw new NotSupportedException(_label + " bağlantı profilleri için otomatik yedek alma desteklenmiyor. Lütfen MSSQL, MySQL veya PostgreSQL profili kullanın.");
        }
    }
}
