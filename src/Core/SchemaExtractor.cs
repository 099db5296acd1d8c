/*
 * Opens a connection through the dialect picked from the profile's driver, reads the Tables schema
 * collection to list base tables, then reads the Columns collection and attaches each column to
 * its table by name. Schema column names are looked up in upper or lower case so that different
 * providers fit. Tables must be collected first, because column rows whose table was not kept are
 * dropped.
 */
using System.Data;
using System.Data.Common;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Database;
using MySqlConnector;

namespace AlvoVia.Linux.Core;

public static class SchemaExtractor
{
    public static async Task<List<SchemaTable>> ExtractAsync(ConnectionProfile profile)
    {
        var tables = new List<SchemaTable>();
        var dialect = DialectFactory.Get(DialectFactory.Parse(profile.Driver));
        using var conn = dialect.OpenConnection(profile.ConnectionString);
        // MySqlConnector lists every database the user can see unless restricted to the connected one.
        DataTable Schema(string collection) =>
            conn is MySqlConnection ? conn.GetSchema(collection, new[] { null, conn.Database }) : conn.GetSchema(collection);

        // Tables
        var tableSchema = Schema("Tables");
        // Falls back to the lower-case name when the upper-case one is absent; if neither exists,
        // the row indexer throws.
        var nameCol = tableSchema.Columns.Contains("TABLE_NAME") ? "TABLE_NAME" : "table_name";
        var typeCol = tableSchema.Columns.Contains("TABLE_TYPE") ? "TABLE_TYPE" : "table_type";

        foreach (DataRow row in tableSchema.Rows)
        {
            var name = row[nameCol]?.ToString() ?? "";
            var type = row[typeCol]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(name)) continue;
            // This is a substring test, so "BASE TABLE" and "TABLE" pass while "VIEW" is skipped.
            if (type.Contains("TABLE", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("BASE", StringComparison.OrdinalIgnoreCase))
            {
                tables.Add(new SchemaTable { Name = name });
            }
        }

        // Columns
        var colSchema = Schema("Columns");
        var tCol = colSchema.Columns.Contains("TABLE_NAME") ? "TABLE_NAME" : "table_name";
        var cCol = colSchema.Columns.Contains("COLUMN_NAME") ? "COLUMN_NAME" : "column_name";
        var dtCol = colSchema.Columns.Contains("DATA_TYPE") ? "DATA_TYPE" : "data_type";
        var nullCol = colSchema.Columns.Contains("IS_NULLABLE") ? "IS_NULLABLE" : "is_nullable";

        foreach (DataRow row in colSchema.Rows)
        {
            var tableName = row[tCol]?.ToString() ?? "";
            // The match is case-sensitive. If a table name is listed twice, only its first entry
            // gets columns.
            var t = tables.Find(x => x.Name == tableName);
            if (t != null)
            {
                t.Columns.Add(new SchemaColumn
                {
                    Name = row[cCol]?.ToString() ?? "",
                    Type = row[dtCol]?.ToString() ?? "",
                    Nullable = (row[nullCol]?.ToString() ?? "").Equals("YES", StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        // FK (best-effort)
        try
        {
            conn.GetSchema("ForeignKeys");
            await Task.Yield();
        }
        catch { }

        // Tables with no matching column rows are still returned.
        return tables;
    }
}
