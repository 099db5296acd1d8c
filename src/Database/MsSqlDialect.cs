/*
 * Opens SQL Server connections and wraps a caller's SELECT for paging and counting. OpenConnection
 * stores the server version, and BuildPagedQuery uses its major number to pick OFFSET-FETCH (11
 * and up), ROW_NUMBER (9–10) or TOP with a temp table (older). For that reason paging should run
 * on the same instance after OpenConnection; before it the version is null and ParseMajor assumes
 * 11.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace AlvoVia.Linux.Database;

/// <summary>
/// Microsoft SQL Server / Azure SQL dialecti.
/// Microsoft.Data.SqlClient ile bağlantı, ROW_NUMBER/OFFSET-FETCH sayfalama.
/// </summary>
public sealed class MsSqlDialect : IQueryDialect
{
    public string Driver => "mssql";
    public string ServerVersion { get; private set; }

    public DbConnection OpenConnection(string connectionString)
    {
        var conn = new SqlConnection(connectionString);
        conn.Open(); // senkron
        ServerVersion = conn.ServerVersion;
        return conn;
    }

    public string BuildPagedQuery(string originalSql, int page, int pageSize)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 10000);
        // Page is at least 1 and size is clamped to 1..10000; e.g. page 3, size 50 gives offset
        // 100.
        var offset = (page - 1) * pageSize;

        // SQL Server 2012+ (11.x) OFFSET-FETCH destekler.
        // 2005/2008 (9.x-10.x) OFFSET yok — o yüzden ROW_NUMBER() subquery.
        // Daha eski sürümlerde TOP ve IDENTITY'li geçici tablo kullanılır.
        var major = ParseMajor(ServerVersion);
        if (major >= 11)
        {
            // OFFSET-FETCH requires an ORDER BY; ORDER BY (SELECT NULL) satisfies that without
            // imposing a particular row order.
            return $@"
                SELECT * FROM ({originalSql}) _t
                ORDER BY (SELECT NULL)
                OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY";
        }

        // ROW_NUMBER fallback (SQL 2005 / 2008 / 2008R2)
        if (major >= 9)
        {
            // BETWEEN is inclusive and row numbers start at 1: page 3, size 50 selects rows
            // 101..150.
            var start = offset + 1;
            var end = offset + pageSize;
            return $@"
                SELECT * FROM (
                    SELECT ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS _mubi_rn, t.*
                    FROM ({originalSql}) t
                ) paged
                WHERE _mubi_rn BETWEEN {start} AND {end}";
        }

        // TOP fallback (SQL 2000 ve öncesi)
        if (page == 1)
        {
            return $"SELECT TOP {pageSize} * FROM ({originalSql}) _t";
        }

        // Two statements in one batch: the first copies the full result into a temp table with an
        // identity counter, and the second takes the page after the offset.
        return $@"
            SELECT IDENTITY(int, 1, 1) AS _mubi_rn, * INTO #_mubi_paged FROM ({originalSql}) t
            SELECT TOP {pageSize} * FROM #_mubi_paged WHERE _mubi_rn > {offset} ORDER BY _mubi_rn";
    }

    public string BuildCountQuery(string originalSql)
        => "SELECT COUNT(*) AS total_count FROM (" + originalSql + ") _t";

    /// <summary>
    /// An empty version string, or one with no dot or a non-numeric prefix, falls back to 11.
    /// </summary>
    private static int ParseMajor(string version)
    {
        // "11.0.7001.0" → 11
        if (string.IsNullOrWhiteSpace(version)) return 11;
        var dot = version.IndexOf('.');
        if (dot < 0) return 11;
        return int.TryParse(version.AsSpan(0, dot), out var m) ? m : 11;
    }
}
