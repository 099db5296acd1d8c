namespace AlvoVia.Linux.Config;

/// <summary>
/// Plain settings record; ConnectionProfileStore writes it only inside the encrypted profiles.dat vault.
/// </summary>
public sealed class ConnectionProfile
{
    public string Name { get; set; } = string.Empty;

    /// "mssql" | "mysql" | "odbc" | "postgres" | "mongodb"
    public string Driver { get; set; } = "mssql";

    public string ConnectionString { get; set; } = string.Empty;

    /// MSSQL sunucu versiyonu.
    public string? MssqlVersion { get; set; }

    /// Bozuk olarak işaretlenen profiller listelenmez.
    public bool IsCorrupted { get; set; }

    /// Yazma işlemleri için explicit opt-in; varsayılan false.
    public bool AllowWrites { get; set; }

    /// <summary>
    /// Set in UTC when the object is built, including when it is deserialized before the stored
    /// value overwrites it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
