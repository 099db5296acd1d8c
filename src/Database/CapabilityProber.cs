/*
 * Builds a DbCapabilities record for a connection the caller has already opened, by asking the
 * server what the current user may do. Probe picks one query per engine: MySQL grant text,
 * PostgreSQL table grants plus a superuser check, and SQL Server HAS_PERMS_BY_NAME. Each probe
 * creates and disposes its own command but leaves the connection open. A driver with no probe, and
 * any exception thrown while probing, yields read true and write false with an explanatory
 * message, so callers always receive a record and never an exception.
 */
using System.Data.Common;
using MySqlConnector;
using Npgsql;
using Microsoft.Data.SqlClient;

namespace AlvoVia.Linux.Database;

/// <summary>
/// Bağlantı kurulunca DbCapabilities üretir. Windows'taki DbCapabilityService'ın
/// Linux dengi — GRANT parse + information_schema yaklaşımı.
/// </summary>
public static class CapabilityProber
{
    /// <summary>
    /// Açık bağlantı üzerinden yetki yokla.
    /// </summary>
    public static DbCapabilities Probe(DriverKind kind, DbConnection conn)
    {
        try
        {
            // ODBC has no arm here and lands in the default case, which DialectFactory.Key labels
            // "odbc".
            return kind switch
            {
                DriverKind.MySql    => ProbeMySql(conn),
                DriverKind.Postgres => ProbePostgres(conn),
                DriverKind.MsSql    => ProbeMsSql(conn),
                _ => new DbCapabilities(true, false, DialectFactory.Key(kind), "Yetki tespiti bu driver'da desteklenmiyor"),
            };
        }
        catch (Exception ex)
        {
            // A failed probe reports read-only, so an error can never turn into write permission.
            return new DbCapabilities(true, false, DialectFactory.Key(kind), "Tespit edilemedi: " + ex.Message);
        }
    }

    private static DbCapabilities ProbeMySql(DbConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SHOW GRANTS FOR CURRENT_USER()";
        bool read = false, write = false;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Uppercasing makes the keyword checks case-insensitive. Flags are only ever set to
            // true, so one grant row is enough; with no rows both stay false. Example: "GRANT
            // SELECT, INSERT ON db.* TO ..." sets both read and write.
            var grant = rd.GetString(0).ToUpperInvariant();
            if (grant.Contains("ALL PRIVILEGES")) { write = true; read = true; }
            if (grant.Contains("SELECT")) read = true;
            if (grant.Contains("INSERT") || grant.Contains("UPDATE") || grant.Contains("DELETE")) write = true;
        }
        return new DbCapabilities(read, write, "mysql", write ? "Yazma yetkili" : "Sadece okuma");
    }

    private static DbCapabilities ProbePostgres(DbConnection conn)
    {
        // current_db için INFORMATION_SCHEMA.ROLE_TABLE_GRANTS üzerinden bak.
        // PUBLIC üzerinde de arasın — kullanıcı PUBLIC üzerinden yaz ise.
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"SELECT
                COALESCE(bool_or(privilege_type IN ('INSERT','UPDATE','DELETE')), false),
                COALESCE(bool_or(privilege_type = 'SELECT'), false)
              FROM information_schema.role_table_grants
              WHERE grantee = current_user OR grantee = 'PUBLIC'";
        // The aggregate always returns one row, and COALESCE turns "no matching grants" into false
        // for both columns; the initial read = true only survives if no row comes back.
        bool write = false, read = true;
        using (var rd = cmd.ExecuteReader())
        {
            if (rd.Read())
            {
                write = !rd.IsDBNull(0) && rd.GetBoolean(0);
                // A null in the SELECT column counts as readable, while a null in the write column
                // counts as not writable.
                read  = rd.IsDBNull(1) || rd.GetBoolean(1);
            }
        }
        // Yazma yoksa superuser kontrolü de yap — superuser INFORMATION_SCHEMA'da
        // gözükmese de current_setting('is_superuser') verir.
        if (!write)
        {
            try
            {
                using var cmd2 = conn.CreateCommand();
                // The comparison yields a boolean; the string check below covers a provider that
                // hands the result back as text such as "True".
                cmd2.CommandText = "SELECT current_setting('is_superuser') = 'on'";
                var result = cmd2.ExecuteScalar();
                if (result is bool b && b) write = true;
                else if (string.Equals(result?.ToString(), "True", StringComparison.OrdinalIgnoreCase)) write = true;
            }
            catch { /* is_superuser setting her versiyonda mevcut değil; ignore */ }
        }
        return new DbCapabilities(read, write, "postgres", write ? "Yazma yetkili" : "Sadece okuma");
    }

    private static DbCapabilities ProbeMsSql(DbConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"SELECT
            HAS_PERMS_BY_NAME(NULL,'DATABASE','INSERT'),
            HAS_PERMS_BY_NAME(NULL,'DATABASE','UPDATE'),
            HAS_PERMS_BY_NAME(NULL,'DATABASE','DELETE'),
            HAS_PERMS_BY_NAME(NULL,'DATABASE','SELECT')";
        using var rd = cmd.ExecuteReader();
        // HAS_PERMS_BY_NAME returns 1, 0 or NULL; NULL is read as 0, i.e. no permission.
        int IntAt(int i) => rd.IsDBNull(i) ? 0 : Convert.ToInt32(rd.GetValue(i));
        bool read = true, write = false;
        if (rd.Read())
        {
            // Any one of INSERT, UPDATE or DELETE on the database counts as write access.
            write = IntAt(0) == 1 || IntAt(1) == 1 || IntAt(2) == 1;
            read  = IntAt(3) == 1;
        }
        return new DbCapabilities(read, write, "mssql", write ? "Yazma yetkili" : "Sadece okuma");
    }
}
