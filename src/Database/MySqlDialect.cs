/*
 * Opens MySqlConnector connections and wraps a caller's SELECT in LIMIT/OFFSET paging or COUNT(*).
 * OpenConnection appends Pooling=false unless the word "Pooling" appears anywhere in the string,
 * and records the server version. Paging clamps input the same way the SQL Server dialect does.
 */
using System.Data.Common;
using MySqlConnector;

namespace AlvoVia.Linux.Database;

/// <summary>
/// Oracle MySQL / MariaDB dialecti. MySqlConnector sync API kullanıyoruz.
/// </summary>
public sealed class MySqlDialect : IQueryDialect
{
    public string Driver => "mysql";
    public string ServerVersion { get; private set; }

    public DbConnection OpenConnection(string connectionString)
    {
        // Bağlantı cümlesinde Pooling belirtilmemişse "Pooling=false" eklenir.
        if (!connectionString.Contains("Pooling", System.StringComparison.OrdinalIgnoreCase))
        {
            connectionString += ";Pooling=false";
        }
        var conn = new MySqlConnection(connectionString);
        conn.Open(); // senkron
        ServerVersion = conn.ServerVersion;
        return conn;
    }

    public string BuildPagedQuery(string originalSql, int page, int pageSize)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 10000);
        var offset = (page - 1) * pageSize;
        // Example: page 2, size 25 gives LIMIT 25 OFFSET 25; page 0 is raised to 1 and becomes
        // OFFSET 0.
        return $"SELECT * FROM ({originalSql}) _t LIMIT {pageSize} OFFSET {offset}";
    }

    public string BuildCountQuery(string originalSql)
        => "SELECT COUNT(*) AS total_count FROM (" + originalSql + ") _t";
}
