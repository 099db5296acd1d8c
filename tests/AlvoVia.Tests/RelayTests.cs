
namespace AlvoVia.Tests;

[Collection("agent")]
public sealed class RelayTests
{
    private readonly StubServer _stub;
    public RelayTests(AgentFixture f) { _stub = f.Stub; }

    [Fact]
    public async Task Schema_lists_tables_and_columns_or_reports_unknown_profile()
    {
        await _stub.SendAsync("schema_request", "maria");
        var schema = await _stub.WaitForAsync("agent:schema", e => (string?)e["profileName"] == "maria");
        var items = Assert.Single(schema["tables"]!);
        Assert.Equal("items", (string?)items["name"]);
        Assert.Equal(new[] { "id", "name", "price" }, items["columns"]!.Select(c => (string?)c["name"]).OrderBy(n => n));
        Assert.False((bool)items["columns"]!.Single(c => (string?)c["name"] == "name")["nullable"]!);
        Assert.True((bool)items["columns"]!.Single(c => (string?)c["name"] == "price")["nullable"]!);

        await _stub.SendAsync("schema_request", new { profileName = "missing" });
        var err = await _stub.WaitForAsync("agent:schema_error", e => (string?)e["profileName"] == "missing");
        Assert.Equal("PROFILE_NOT_FOUND", (string?)err["code"]);
    }

    [Fact]
    public async Task Profile_caps_reported_per_profile_on_connect()
    {
        async Task<(bool, bool, string?)> Caps(string name)
        {
            var c = (await _stub.WaitForAsync("agent:profile_caps", e => (string?)e["profileName"] == name))["caps"]!;
            return ((bool)c["canRead"]!, (bool)c["canWrite"]!, (string?)c["driver"]);
        }
        Assert.Equal((true, true, "mysql"), await Caps("maria"));
        Assert.Equal((true, false, "mysql"), await Caps("maria_ro"));
        Assert.Equal((true, true, "postgres"), await Caps("pg"));
    }

    [Fact]
    public async Task Update_required_logs_a_warning()
    {
        using var log = new LogCapture();
        await _stub.SendAsync("update_required", new { minVersion = "9.9.9" });
        await TestEnv.Eventually(() =>
            Task.FromResult(log.Has("[WARN] Update required: minimum version 9.9.9") ? "" : null), "update warning");
    }
}
