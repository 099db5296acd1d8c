using System.Diagnostics;
using AlvoVia.Linux.Cli;
using Newtonsoft.Json;

namespace AlvoVia.Tests;

[Collection("agent")]
public sealed class GateTests
{
    private readonly StubServer _stub;
    public GateTests(AgentFixture f) { _stub = f.Stub; }

    [Fact]
    public async Task Run_without_activation_stops_at_the_gate_with_exit_code_1()
    {
        using var log = new LogCapture();
        try
        {
            await AgentRuntime.RunAsync(CancellationToken.None);
            Assert.Equal(1, Environment.ExitCode);
        }
        finally { Environment.ExitCode = 0; }
        Assert.True(log.Has("[ERROR] Geçerli bir lisans/aktivasyon bulunamadı."));
        Assert.True(log.Has("[ERROR] Çözüm: interaktif kurulumu çalıştırın → sudo alvovia setup"));
    }

    private async Task<(int code, string output)> Setup(string input)
    {
        var home = Directory.CreateTempSubdirectory("alvovia-setup-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "brivitec"));
        File.WriteAllText(Path.Combine(home, "brivitec", "agent.json"),
            JsonConvert.SerializeObject(new { ApiUrl = _stub.Url + "/api" }));
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "alvovia"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["XDG_CONFIG_HOME"] = home },
        };
        psi.ArgumentList.Add("setup");
        using var p = Process.Start(psi)!;
        await p.StandardInput.WriteAsync(input);
        p.StandardInput.Close();
        var output = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, output);
    }

    [Fact]
    public async Task Setup_refuses_an_empty_key_and_prints_the_licence_servers_refusal()
    {
        var (code, output) = await Setup("\n\n");
        Assert.Equal(1, code);
        Assert.Contains("Aktivasyon başarısız: Agent anahtarı boş olamaz", output);

        (code, output) = await Setup("AGENT-KEY-1234567890\nkasa-1\n");
        Assert.Equal(1, code);
        Assert.Contains("Aktivasyon başarısız: Lisans sunucusu (stand-in) aktivasyonu reddetti", output);
    }
}
