using System.Data.Common;

namespace AlvoVia.Linux.Database;

/// <summary>
/// Numeric values follow declaration order, MsSql = 0 through Odbc = 3.
/// </summary>
public enum DriverKind
{
    MsSql,
    MySql,
    Postgres,
    Odbc,
}

/// <summary>
/// Sürücüye özel sorumluluklar: bağlantı açma, sunucu sürümü, paging ve sayım sorguları.
/// </summary>
public interface IQueryDialect
{
    /// <summary>
    /// This is the driver name string reported by the dialect.
    /// </summary>
    string Driver { get; }

    /// <summary>
    /// Sunucu sürüm bilgisi.
    /// </summary>
    string ServerVersion { get; }

    DbConnection OpenConnection(string connectionString);

    /// <summary>
    /// (page - 1) * pageSize satırı atla, pageSize satır getir.
    /// </summary>
    string BuildPagedQuery(string originalSql, int page, int pageSize);

    /// <summary>
    /// Sorgunun satır sayısını veren COUNT sorgusu.
    /// </summary>
    string BuildCountQuery(string originalSql);
}
