/*
 * Shared xUnit fixture for the agent collection. It recreates an items table with 1200 rows on
 * MariaDB and PostgreSQL, saves four connection profiles and installs browsers through a setup
 * script. It then starts the agent against the stub relay and waits until the relay lists a
 * client. DisposeAsync cancels the agent, waits up to ten seconds for it and disposes the stub.
 */
using AlvoVia.Linux.Cli;
using AlvoVia.Linux.Config;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace AlvoVia.Tests;

/// <summary>
/// Starts the agent behind the licence gate (AgentRuntime.ServeAsync) against the stub relay,
/// with profiles on the real MariaDB and PostgreSQL (table items holds 1200 rows in both) and
/// WhatsApp Web on the stand-in page and wa-js.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public readonly StubServer Stub = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _run;

    public async Task InitializeAsync()
    {
        using (var my = new MySqlConnection(TestEnv.MariaCs))
        {
            my.Open();
            // seq_1_to_1200 is a MariaDB sequence table, so this script needs MariaDB. Prices are
            // id / 4: id 6 gives 1.50.
            Exec(my, "DROP TABLE IF EXISTS items",
                "CREATE TABLE items (id INT PRIMARY KEY, name VARCHAR(50) NOT NULL, price DECIMAL(10,2) NULL)",
                "INSERT INTO items SELECT seq, CONCAT('item-', seq), seq / 4 FROM seq_1_to_1200");
        }
        using (var pg = new NpgsqlConnection(TestEnv.PgCs))
        {
            pg.Open();
            // generate_series yields ids 1 to 1200; dividing by 4.0 keeps the fraction, so id 6
            // gives 1.50 here too.
            Exec(pg, "DROP TABLE IF EXISTS items",
                "CREATE TABLE items (id INT PRIMARY KEY, name TEXT NOT NULL, price NUMERIC(10,2))",
                "INSERT INTO items SELECT g, 'item-' || g, g / 4.0 FROM generate_series(1, 1200) g");
        }

        var vault = ConnectionProfileStore.Load();
        vault.AddOrReplace(new ConnectionProfile { Name = "maria", Driver = "mysql", ConnectionString = TestEnv.MariaCs });
        // A second MySQL-family profile, with read-only credentials and the mariadb driver name.
        vault.AddOrReplace(new ConnectionProfile { Name = "maria_ro", Driver = "mariadb", ConnectionString = TestEnv.MariaReadOnlyCs });
        vault.AddOrReplace(new ConnectionProfile { Name = "pg", Driver = "postgres", ConnectionString = TestEnv.PgCs });
        vault.AddOrReplace(new ConnectionProfile { Name = "pg_odbc", Driver = "odbc", ConnectionString = TestEnv.PgOdbcCs });
        vault.Save();

        var browsers = Directory.CreateTempSubdirectory("alvovia-pw-").FullName;
        System.Diagnostics.Process.Start("bash", new[] { Path.Combine(TestEnv.Root, "stubs", "whatsapp-setup.sh"), Stub.WaPort, browsers })
            .WaitForExit();
        // Set in the process environment so the agent started below finds the browsers installed
        // there.
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", browsers);

        var settings = new AgentSettings { RelayUrl = Stub.Url, ApiUrl = Stub.Url + "/api" };
        _run = AgentRuntime.ServeAsync(settings, _cts.Token, null);
        // Start-up counts as complete only once the stub relay reports a connected client.
        await TestEnv.Eventually(async () =>
            JArray.Parse(await Stub.Http.GetStringAsync(Stub.Url + "/relay/clients")).FirstOrDefault(), "relay bağlantısı");
    }

    public static void Exec(System.Data.Common.DbConnection conn, params string[] sqls)
    {
        foreach (var sql in sqls)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    public async Task DisposeAsync()
    {
        _cts.Cancel();
        if (_run != null) await Task.WhenAny(_run, Task.Delay(10000));
        Stub.Dispose();
    }
}

[CollectionDefinition("agent")]
public sealed class AgentCollection : ICollectionFixture<AgentFixture> { }
