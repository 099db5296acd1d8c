using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoVia.Tests;

/// <summary>Every test run gets its own config folder, so agent.json and the vaults start empty.</summary>
internal static class TestEnv
{
    public static readonly string Root = FindRoot();
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("alvovia-cfg-").FullName;

    public const string MariaCs = "Server=127.0.0.1;Port=3306;Database=alvovia_test;Uid=alvovia;Pwd=alvovia";
    public const string MariaReadOnlyCs = "Server=127.0.0.1;Port=3306;Database=alvovia_test;Uid=alvovia_ro;Pwd=alvovia";
    public const string PgCs = "Host=127.0.0.1;Port=5432;Database=alvovia_test;Username=alvovia;Password=alvovia";
    public const string PgOdbcCs = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=alvovia_test;Uid=alvovia;Pwd=alvovia";

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static async Task<T> Eventually<T>(Func<Task<T?>> probe, string what, int timeoutMs = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var v = await probe();
            if (v != null) return v;
            await Task.Delay(150);
        }
        throw new TimeoutException("Beklenen gelmedi: " + what);
    }
}

/// <summary>Collects the Logger lines written while it is alive.</summary>
public sealed class LogCapture : IDisposable
{
    private readonly List<string> _lines = new();
    public LogCapture() => AlvoVia.Linux.Core.Logger.OnLog += Add;
    private void Add(string line) { lock (_lines) _lines.Add(line); }
    public bool Has(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }
    public void Dispose() => AlvoVia.Linux.Core.Logger.OnLog -= Add;
}

/// <summary>Runs stubs/server.js on a free port for the tests.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _node;
    public readonly HttpClient Http = new();
    public string Url { get; }
    public string WaPort { get; }

    public StubServer()
    {
        var psi = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(TestEnv.Root, "stubs", "server.js"));
        foreach (var a in new[] { "--port", "0", "--wa-port", "0", "--data", Directory.CreateTempSubdirectory("alvovia-stub-").FullName })
            psi.ArgumentList.Add(a);
        _node = Process.Start(psi)!;
        var port = new TaskCompletionSource<string>();
        _node.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith("stub listening ") == true) port.TrySetResult(e.Data[15..]);
        };
        _node.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine("[stub] " + e.Data); };
        _node.BeginOutputReadLine();
        _node.BeginErrorReadLine();
        if (!port.Task.Wait(15000)) throw new TimeoutException("stub başlamadı");
        var ports = port.Task.Result.Split(' ');
        Url = "http://127.0.0.1:" + ports[0];
        WaPort = ports[1];
    }

    public async Task SendAsync(string evt, object data) =>
        (await Http.PostAsync(Url + "/relay/send", Json(new { @event = evt, data }))).EnsureSuccessStatusCode();

    public async Task<List<JObject>> EventsAsync(string evt) =>
        JArray.Parse(await Http.GetStringAsync(Url + "/relay/events"))
            .Where(e => (string?)e["event"] == evt).Select(e => e["data"] as JObject ?? new JObject()).ToList();

    public Task<JObject> WaitForAsync(string evt, Func<JObject, bool> match, int timeoutMs = 30000) =>
        TestEnv.Eventually(async () => (await EventsAsync(evt)).FirstOrDefault(match), evt, timeoutMs);

    public static StringContent Json(object o) =>
        new(JsonConvert.SerializeObject(o), System.Text.Encoding.UTF8, "application/json");

    public void Dispose()
    {
        try { _node.Kill(true); } catch { }
    }
}
