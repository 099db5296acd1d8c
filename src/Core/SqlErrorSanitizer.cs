/*
 * Turns a database driver exception into a coarse category plus a random id, so the client sees
 * only those two. The scrubbed detail goes to the local log under the same id. Classification
 * matches the exception type first, then maps SQLSTATE codes or vendor error numbers, and falls
 * back to the inner exception when the outer one gives Unknown.
 */
using System.Data.Odbc;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace AlvoVia.Linux.Core;

/// <summary>
/// OpaqueId is what the client sees; LocalMessage carries the same id and the scrubbed detail.
/// </summary>
public sealed record SanitizedSqlError(SqlErrorCategory Category, string OpaqueId, string LocalMessage);

/// <summary>
/// Sürücü hatasını kategoriye indirger. Ayrıntı yalnız yerel log'a gider (şifre/JWT maskeli).
/// </summary>
public static class SqlErrorSanitizer
{
    public static SanitizedSqlError Sanitize(Exception ex)
    {
        var category = Classify(ex);
        // Four random bytes give eight hex characters, such as ERR-1A2B3C4D, enough to match a
        // client report to its log line.
        var opaqueId = "ERR-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var local = $"[{opaqueId}] {category}: {ex.GetType().Name}: {LogSanitizer.Scrub(ex.Message)}";
        return new SanitizedSqlError(category, opaqueId, local);
    }

    private static SqlErrorCategory Classify(Exception ex)
    {
        var category = ex switch
        {
            OperationCanceledException => SqlErrorCategory.Cancelled,
            TimeoutException => SqlErrorCategory.Timeout,
            SocketException => SqlErrorCategory.Connection,
            PostgresException pg => FromSqlState(pg.SqlState),
            OdbcException odbc when odbc.Errors.Count > 0 => FromSqlState(odbc.Errors[0].SQLState),
            MySqlException my => FromMySql(my.Number),
            SqlException ms => FromMsSql(ms.Number),
            _ => SqlErrorCategory.Unknown,
        };
        // Wrappers such as NpgsqlException or a MySqlException with number 0 carry the real cause
        // inside.
        if (category == SqlErrorCategory.Unknown && ex.InnerException != null)
            return Classify(ex.InnerException);
        return category;
    }

    private static SqlErrorCategory FromSqlState(string? state)
    {
        if (string.IsNullOrEmpty(state)) return SqlErrorCategory.Unknown;
        // 57014 is the SQLSTATE for a cancelled query and 42501 for insufficient privilege, so
        // both are checked before the broader class prefixes.
        if (state == "57014") return SqlErrorCategory.Cancelled;
        if (state == "42501") return SqlErrorCategory.Permission;
        // Class 08 is connection exceptions and class 28 is invalid authorization. 3D000 (invalid
        // catalog name) is counted with them, so a wrong database name is treated as a connection
        // problem.
        if (state == "3D000" || state.StartsWith("08") || state.StartsWith("28")) return SqlErrorCategory.Connection;
        // Any remaining class 42 code counts as Syntax: 42P01, a missing table, lands here.
        if (state.StartsWith("42")) return SqlErrorCategory.Syntax;
        if (state.StartsWith("HYT")) return SqlErrorCategory.Timeout;
        return SqlErrorCategory.Unknown;
    }

    private static SqlErrorCategory FromMySql(int number) => number switch
    {
        1317 => SqlErrorCategory.Cancelled,
        1205 or 3024 => SqlErrorCategory.Timeout,
        1042 or 1045 or 1049 or 2002 or 2003 or 2006 or 2013 => SqlErrorCategory.Connection,
        1064 or 1146 or 1054 or 1149 or 1305 => SqlErrorCategory.Syntax,
        1044 or 1142 or 1143 or 1227 or 1370 => SqlErrorCategory.Permission,
        _ => SqlErrorCategory.Unknown,
    };

    private static SqlErrorCategory FromMsSql(int number) => number switch
    {
        -2 => SqlErrorCategory.Timeout,
        3980 => SqlErrorCategory.Cancelled,
        -1 or 2 or 53 or 233 or 4060 or 10054 or 10060 or 18456 or 40613 => SqlErrorCategory.Connection,
        102 or 105 or 156 or 207 or 208 or 2812 => SqlErrorCategory.Syntax,
        229 or 230 or 262 or 297 or 300 or 916 => SqlErrorCategory.Permission,
        _ => SqlErrorCategory.Unknown,
    };
}
