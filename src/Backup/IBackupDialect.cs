namespace AlvoVia.Linux.Backup;

/// <summary>
/// Bir SQL sürücüsü için yedek alım adaptörü.
/// </summary>
public interface IBackupDialect
{
    string DriverName { get; }
    /// <summary>
    /// This per-driver flag says whether this dialect can take backups.
    /// </summary>
    bool IsBackupSupported { get; }

    /// <summary>
    /// Sürücüye göre yedeği al.
    /// </summary>
    Task DumpAsync(BackupContext ctx, CancellationToken ct);
}
