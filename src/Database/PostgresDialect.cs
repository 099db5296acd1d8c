/*
 * PostgreSQL query dialect using Npgsql. It records the server version on open and wraps SQL in a
 * derived table aliased _t for LIMIT/OFFSET paging and for COUNT(*).
 */
using System.Data.Common;
using Npgsql;

namespace AlvoVia.Linux.Database;

public sealed class PostgresDialect : IQueryDialect
{
    public string Driver => "postgres";
    public string ServerVersion { get; private set; } = null!;

    public DbConnection OpenConnection(string connectionString)
    {
        var conn = new NpgsqlConnection(connectionString);
        conn.Open();
        // PostgreSqlVersion is a System.Version, so this yields text such as "16.2".
        ServerVersion = conn.PostgreSqlVersion.ToString();
        return conn;
    }

    public string BuildPagedQuery(string originalSql, int page, int pageSize)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 10000);

        int offset = (page - 1) * pageSize;

        // Worked example: page 2 with size 100 produces LIMIT 100 OFFSET 100, and a negative page
        // is treated as page 1.
        return $"SELECT * FROM ({originalSql}) _t LIMIT {pageSize} OFFSET {offset}";
    }

    public string BuildCountQuery(string originalSql)
        => $"SELECT COUNT(*) AS total_count FROM ({originalSql}) _t";
}
