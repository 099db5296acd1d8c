using AlvoVia.Linux.Config;
using AlvoVia.Linux.Core;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace AlvoVia.Tests;

[Collection("agent")]
public sealed class QueryTests
{
    private readonly StubServer _stub;
    public QueryTests(AgentFixture f) { _stub = f.Stub; }

    private async Task<JObject> Run(string profile, string sql, object? parameters = null, int page = 1, int pageSize = 500)
    {
        var id = Guid.NewGuid().ToString("N");
        await _stub.SendAsync("query_request", new { queryId = id, queryText = sql, connectionProfile = profile, page, pageSize, parameters });
        return await TestEnv.Eventually(async () =>
        {
            var done = (await _stub.EventsAsync("agent:query_done")).FirstOrDefault(e => (string?)e["queryId"] == id);
            var err = (await _stub.EventsAsync("agent:query_error")).FirstOrDefault(e => (string?)e["queryId"] == id);
            if (done == null && err == null) return null;
            var chunks = (await _stub.EventsAsync("agent:query_chunk")).Where(e => (string?)e["queryId"] == id);
            return new JObject { ["done"] = done, ["error"] = err, ["chunks"] = new JArray(chunks) };
        }, "query " + id);
    }

    private static List<JToken> Rows(JObject r) => r["chunks"]!.SelectMany(c => c["rows"]!).ToList();

    [Fact]
    public async Task Rows_come_in_chunks_then_done_with_total()
    {
        var r = await Run("maria", "SELECT id, name, price FROM items", pageSize: 10000);
        var chunks = r["chunks"]!.ToList();
        Assert.Equal(new[] { 500, 500, 200 }, chunks.Select(c => c["rows"]!.Count()));
        Assert.Equal(new[] { false, false, true }, chunks.Select(c => (bool)c["isDone"]!));
        Assert.Equal(new[] { 0, 1, 2 }, chunks.Select(c => (int)c["chunkIndex"]!));
        Assert.Equal(1200, (int)r["done"]!["totalRows"]!);
        var row = Rows(r).Single(x => (int)x["id"]! == 7);
        Assert.Equal("item-7", (string?)row["name"]);
        Assert.Equal(1.75m, (decimal)row["price"]!);
    }

    [Fact]
    public async Task Named_parameter_is_bound_not_spliced()
    {
        var r = await Run("maria", "SELECT id FROM items WHERE name = {{NAME::text}} OR name = {{NAME::text}}",
            new { NAME = "item-42' OR '1'='1" });
        Assert.Empty(Rows(r));
        r = await Run("pg", "SELECT id FROM items WHERE name = {{NAME::text}} AND id < {{MAX::int}}", new { NAME = "item-42", MAX = 100 });
        Assert.Equal(42, (int)Rows(r).Single()["id"]!);
    }

    [Fact]
    public async Task Page_and_page_size_select_the_window()
    {
        var r = await Run("pg", "SELECT id FROM items ORDER BY id", page: 3, pageSize: 10);
        Assert.Equal(Enumerable.Range(21, 10), Rows(r).Select(x => (int)x["id"]!));
        Assert.Equal(10, (int)r["done"]!["totalRows"]!);
    }

    [Fact]
    public async Task Write_refused_without_allow_writes_and_unknown_profile_reported()
    {
        var r = await Run("maria", "/* temizlik */ DELETE FROM items");
        Assert.Equal("PERMISSION", (string?)r["error"]!["category"]);
        Assert.Equal("ERR-WRITE-NOT-ALLOWED", (string?)r["error"]!["opaqueId"]);
        Assert.Equal(1200, (int)Rows(await Run("maria", "SELECT id FROM items", pageSize: 10000)).Count);

        r = await Run("nope", "SELECT 1");
        Assert.Equal("CONNECTION", (string?)r["error"]!["category"]);
        Assert.Equal("ERR-PROFILE-NOT-FOUND", (string?)r["error"]!["opaqueId"]);

        r = await Run("pg", "SELEC id FROM items");
        Assert.Equal("SYNTAX", (string?)r["error"]!["category"]);
        Assert.StartsWith("ERR-", (string?)r["error"]!["opaqueId"]);
    }

    [Fact]
    public async Task Failed_query_closes_its_connection_when_the_reader_stops_at_the_error()
    {
        var vault = ConnectionProfileStore.Load();
        vault.AddOrReplace(new ConnectionProfile { Name = "pg_error", Driver = "postgres", ConnectionString = TestEnv.PgCs + ";Pooling=false;Application Name=alvovia-error" });
        await foreach (var item in new QueryExecutor(vault).ExecuteAsync(new QueryRequest { QueryId = "q-err", QueryText = "SELEC 1", ConnectionProfile = "pg_error" }, default))
        {
            Assert.IsType<QueryError>(item);
            break;
        }
        await using var pg = new NpgsqlConnection(TestEnv.PgCs);
        await pg.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE application_name = 'alvovia-error'", pg);
        await TestEnv.Eventually(async () => (long)(await cmd.ExecuteScalarAsync())! == 0 ? "kapandı" : null, "bağlantı kapanması", 5000);
    }

    [Theory]
    [InlineData("maria", "SELECT SLEEP(30) AS s")]
    [InlineData("pg", "SELECT pg_sleep(30)")]
    public async Task Cancel_stops_a_running_query(string profile, string sql)
    {
        var id = Guid.NewGuid().ToString("N");
        await _stub.SendAsync("query_request", new { queryId = id, queryText = sql, connectionProfile = profile });
        await Task.Delay(1500);
        await _stub.SendAsync("query_cancel", new { queryId = id });
        var err = await _stub.WaitForAsync("agent:query_error", e => (string?)e["queryId"] == id, 10000);
        Assert.Equal("CANCELLED", (string?)err["category"]);
        Assert.DoesNotContain(await _stub.EventsAsync("agent:query_done"), e => (string?)e["queryId"] == id);
    }

    [Fact]
    public async Task Odbc_profile_binds_positional_parameters()
    {
        var r = await Run("pg_odbc", "SELECT id, name FROM items WHERE id BETWEEN {{LO::int}} AND {{HI::int}} ORDER BY id",
            new { LO = 5, HI = 7 });
        Assert.Null(r["error"]!.Type == JTokenType.Null ? null : r["error"]);
        Assert.Equal(new[] { "item-5", "item-6", "item-7" }, Rows(r).Select(x => (string?)x["name"]));
    }
}
