/*
 * ODBC query dialect that opens a connection and records the server version when the driver
 * reports one. It pages or counts any SQL by wrapping it in a derived table aliased _t, using
 * LIMIT/OFFSET.
 */
using System.Data.Common;
using System.Data.Odbc;

namespace AlvoVia.Linux.Database;

public sealed class OdbcDialect : IQueryDialect
{
    public string Driver => "odbc";
    public string ServerVersion { get; private set; } = null!;

    public DbConnection OpenConnection(string connectionString)
    {
        var conn = new OdbcConnection(connectionString);
        conn.Open();

        // If the driver throws here, ServerVersion keeps its previous value.
        try { ServerVersion = conn.ServerVersion; }
        catch { /* sürücü bazıları bu property'i desteklemeyebilir */ }

        return conn;
    }

    public string BuildPagedQuery(string originalSql, int page, int pageSize)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 10000);

        // Worked example: page 3 with size 50 gives offset 100. Page 0 becomes 1, and size 20000
        // is clamped to 10000.
        int offset = (page - 1) * pageSize;

        return $"SELECT * FROM ({originalSql}) _t LIMIT {pageSize} OFFSET {offset}";
    }

    public string BuildCountQuery(string originalSql)
        => $"SELECT COUNT(*) AS total_count FROM ({originalSql}) _t";
}
