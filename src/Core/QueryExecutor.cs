/*
 * Runs a query against a stored connection profile and streams the results back as a sequence of
 * error or row-chunk objects. ExecuteAsync looks up the profile and rejects write statements
 * unless the profile permits them. While holding a per-profile slot, it rewrites {{NAME::type}}
 * placeholders into @__pN tokens, pages the SQL through the dialect and forwards whatever
 * StreamQueryAsync yields. BindParameters turns those tokens into real command parameters just
 * before the reader runs.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Database;

namespace AlvoVia.Linux.Core;

/// <summary>
/// SECURITY: Only SELECT/read query patterns allowed unless the profile allows writes.
/// Write operations (INSERT/UPDATE/DELETE/DROP/TRUNCATE/ALTER/EXEC) are rejected otherwise.
/// </summary>
public sealed class QueryExecutor
{
    private readonly ConnectionProfileStore _vault;
    /// <summary>
    /// Each profile name gets its own semaphore of this size, so an eleventh simultaneous query on
    /// one profile waits until another finishes or its enumeration is disposed.
    /// </summary>
    private const int MaxConcurrentPerProfile = 10;
    private const int ChunkSize = 500;

    /// <summary>
    /// Keyed by profile name and created on first use; nothing in this class removes entries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _profileSemaphores = new();

    public QueryExecutor(ConnectionProfileStore vault) { _vault = vault; }

    /// <summary>
    /// Executes a query and streams chunks. Concurrency-limited per connection profile.
    /// </summary>
    public async IAsyncEnumerable<object> ExecuteAsync(
        QueryRequest req,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var profile = _vault.Find(req.ConnectionProfile);
        if (profile == null)
        {
            // Failures are yielded as QueryError items rather than thrown, so the caller sees one
            // error item and then the end of the stream.
            yield return new QueryError { QueryId = req.QueryId, Category = "CONNECTION", OpaqueId = "ERR-PROFILE-NOT-FOUND" };
            yield break;
        }

        // SECURITY: Reject write operations unless explicitly allowed
        if (!profile.AllowWrites && QueryClassifier.IsWrite(req.QueryText))
        {
            yield return new QueryError
            {
                QueryId = req.QueryId,
                Category = "PERMISSION",
                OpaqueId = "ERR-WRITE-NOT-ALLOWED"
            };
            yield break;
        }

        // Per-profile concurrency gate (max 10 concurrent queries)
        var semaphore = _profileSemaphores.GetOrAdd(profile.Name, _ => new SemaphoreSlim(MaxConcurrentPerProfile, MaxConcurrentPerProfile));
        // Awaited before the try, so a cancellation here throws without releasing a slot it never
        // took. The finally releases only after the caller finishes or disposes the enumeration.
        await semaphore.WaitAsync(ct);

        try
        {
            var dialect = DialectFactory.Get(DialectFactory.Parse(profile.Driver));
            var values = new List<object>();
            // values is filled in placeholder order, and the returned SQL holds matching @__p0,
            // @__p1 tokens.
            var sql = SubstituteParameters(req.QueryText, req.Parameters, values);
            var pagedSql = dialect.BuildPagedQuery(sql, req.Page, req.PageSize);

            await foreach (var chunk in StreamQueryAsync(dialect, profile.ConnectionString, pagedSql, values, req.QueryId, ct))
                yield return chunk;
        }
        finally { semaphore.Release(); }
    }

    private static async IAsyncEnumerable<object> StreamQueryAsync(
        IQueryDialect dialect,
        string connectionString,
        string sql,
        IReadOnlyList<object> values,
        string queryId,
        [EnumeratorCancellation] CancellationToken ct)
    {
        System.Data.Common.DbConnection? conn = null;
        System.Data.Common.DbCommand? cmd = null;
        System.Data.Common.DbDataReader? reader = null;
        Exception? ex = null;

        var rows = new List<Dictionary<string, object?>>(ChunkSize);
        int chunkIndex = 0, totalSent = 0;

        // Opening and executing sit in their own try because C# forbids yield return inside a
        // catch block; the exception is kept and reported afterwards.
        try
        {
            conn = dialect.OpenConnection(connectionString);
            cmd = conn.CreateCommand();
            cmd.CommandText = BindParameters(cmd, sql, values, conn is System.Data.Odbc.OdbcConnection);
            cmd.CommandTimeout = 120;
            reader = await cmd.ExecuteReaderAsync(ct);
        }
        catch (Exception e) { ex = e; }

        // The later finally is never reached on this path, so partly created objects are disposed
        // here. Only the sanitized category and opaque id leave the method.
        if (ex != null)
        {
            var safe = SqlErrorSanitizer.Sanitize(ex);
            Logger.Error($"Query {queryId} failed: {safe.LocalMessage}");
            try { reader?.Dispose(); } catch { }
            try { cmd?.Dispose(); } catch { }
            try { conn?.Dispose(); } catch { }
            yield return new QueryError { QueryId = queryId, Category = safe.Category.ToString().ToUpperInvariant(), OpaqueId = safe.OpaqueId };
            yield break;
        }

        // Exceptions thrown while reading are not turned into a QueryError; they propagate to the
        // caller after the finally disposes the reader, command and connection.
        try
        {
            while (await reader!.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // Database nulls become C# null instead of DBNull; if two columns share a
                    // name, the later value wins.
                    var val = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    row[name] = val;
                }
                rows.Add(row);

                if (rows.Count >= ChunkSize)
                {
                    // A copy is sent because the buffer is cleared and reused. With 1,201 rows,
                    // chunk 0 has 500 (TotalSent 500), chunk 1 has 500 (1000), and the done chunk
                    // 2 has 201 (1201).
                    yield return new QueryChunk { QueryId = queryId, ChunkIndex = chunkIndex++, IsDone = false, Rows = new List<Dictionary<string, object?>>(rows), TotalSent = totalSent + rows.Count };
                    totalSent += rows.Count;
                    rows.Clear();
                }
            }

            // Sent even with zero rows, so an empty result is one done chunk with an empty list
            // and TotalSent 0.
            yield return new QueryChunk { QueryId = queryId, ChunkIndex = chunkIndex, IsDone = true, Rows = rows, TotalSent = totalSent + rows.Count };
        }
        finally
        {
            try { reader?.Dispose(); } catch { }
            try { cmd?.Dispose(); } catch { }
            try { conn?.Dispose(); } catch { }
        }
    }

    private static string SubstituteParameters(string sql, Dictionary<string, object>? parameters, List<object> values)
    {
        // Without parameters, every {{...}} placeholder becomes an empty SQL string literal and
        // values stays empty.
        if (parameters == null || parameters.Count == 0)
            return Regex.Replace(sql, @"\{\{[^}]+\}\}", "''");

        return Regex.Replace(sql, @"\{\{([A-Z_][A-Z0-9_]*)::[^}]+\}\}", m =>
        {
            var name = m.Groups[1].Value;
            // A missing or null value binds as an empty string. A repeated name gets a new index
            // each time, so {{ID::int}} used twice yields @__p0 and @__p1.
            values.Add(parameters.TryGetValue(name, out var val) && val != null ? ParameterValue(val) : "");
            return "@__p" + (values.Count - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }, RegexOptions.IgnoreCase);
    }

    private static string BindParameters(System.Data.Common.DbCommand cmd, string sql, IReadOnlyList<object> values, bool positional)
    {
        if (values.Count == 0)
            return sql;

        return Regex.Replace(sql, @"@__p(\d+)\b", m =>
        {
            // An unparsable or out-of-range index leaves the token in the SQL unchanged.
            if (!int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var index) || index >= values.Count)
                return m.Value;
            // With named parameters, a token that appears twice reuses the parameter already
            // added.
            if (!positional && cmd.Parameters.Contains(m.Value))
                return m.Value;

            var p = cmd.CreateParameter();
            // ODBC binds by position, so each occurrence gets its own parameter in text order and
            // the token becomes ?. Names are renumbered from the current parameter count.
            p.ParameterName = positional ? "@__p" + cmd.Parameters.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : m.Value;
            p.Value = values[index];
            if (p is Npgsql.NpgsqlParameter np && values[index] is string)
                np.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown;
            cmd.Parameters.Add(p);
            return positional ? "?" : m.Value;
        });
    }

    /// <summary>
    /// Numbers and DateTime pass through unchanged, bool becomes 1 or 0, and anything else is sent
    /// as its ToString text.
    /// </summary>
    private static object ParameterValue(object value) => value switch
    {
        int or long or double or decimal or float => value,
        bool b => b ? 1 : 0,
        DateTime dt => dt,
        _ => value.ToString() ?? ""
    };
}
