/*
 * Maps between DriverKind, the driver strings used by the API, and the per-engine IQueryDialect.
 * Parse accepts aliases case-insensitively and throws ArgumentException on anything else. Key
 * turns the enum back into one canonical string, returning "unknown" instead of throwing. Parse
 * followed by Key normalises aliases, e.g. "MariaDB" → MySql → "mysql".
 */
using System.Data.Common;
using AlvoVia.Linux.Config;
using MySqlConnector;
using Npgsql;

namespace AlvoVia.Linux.Database;

/// <summary>
/// DriverKind'a göre uygun dialect'i döner.
/// </summary>
public static class DialectFactory
{
    /// <summary>
    /// Returns a new instance on each call, so the ServerVersion one dialect records when opening a
    /// connection is not shared with other callers.
    /// </summary>
    public static IQueryDialect Get(DriverKind kind) => kind switch
    {
        DriverKind.MsSql    => new MsSqlDialect(),
        DriverKind.MySql    => new MySqlDialect(),
        DriverKind.Postgres => new PostgresDialect(),
        DriverKind.Odbc     => new OdbcDialect(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Bilinmeyen driver"),
    };

    /// <summary>API string → DriverKind (case-insensitive).</summary>
    public static DriverKind Parse(string s) => s.ToLowerInvariant() switch
    {
        "mssql" or "sqlserver" => DriverKind.MsSql,
        "mysql" or "mariadb"   => DriverKind.MySql,
        "postgres" or "postgresql" or "pg" => DriverKind.Postgres,
        "odbc"                 => DriverKind.Odbc,
        _ => throw new ArgumentException("Tanınmayan driver: " + s, nameof(s)),
    };

    /// <summary>DriverKind → canonical string ("mssql" | "mysql" | "postgres" | "odbc").</summary>
    public static string Key(DriverKind kind) => kind switch
    {
        DriverKind.MsSql    => "mssql",
        DriverKind.MySql    => "mysql",
        DriverKind.Postgres => "postgres",
        DriverKind.Odbc     => "odbc",
        _ => "unknown",
    };
}
