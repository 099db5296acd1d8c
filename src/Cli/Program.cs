/*
 * Command-line entry point. run starts the agent loop until SIGTERM arrives. setup reads an agent
 * key and a name from the console and activates through the licence manager. Any other input
 * prints usage.
 */
using System.Runtime.InteropServices;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.License;

namespace AlvoVia.Linux.Cli;

/// <summary>
/// alvovia run   → agent döngüsü (SIGINT/SIGTERM ile kapanır)
/// alvovia setup → interaktif aktivasyon
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "run":
            {
                using var cts = new CancellationTokenSource();
                using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
                {
                    // Suppresses the default termination so the loop can shut down on its own
                    // through the token.
                    ctx.Cancel = true;
                    cts.Cancel();
                });
                await AgentRuntime.RunAsync(cts.Token);
                // Returns Environment.ExitCode as it stands once the loop ends.
                return Environment.ExitCode;
            }
            case "setup":
                return await SetupAsync();
            default:
                Console.WriteLine("Kullanım:");
                Console.WriteLine("  alvovia run     agent'ı başlatır (relay'e bağlanır, komutları işler)");
                Console.WriteLine("  alvovia setup   agent anahtarı ile aktivasyon yapar");
                // No arguments is not an error (exit 0); an unknown command exits with 1.
                return args.Length == 0 ? 0 : 1;
        }
    }

    private static async Task<int> SetupAsync()
    {
        var settings = AgentSettings.Load();
        Console.Write("Agent anahtarı: ");
        var key = Console.ReadLine()?.Trim() ?? "";
        Console.Write($"Agent adı [{Environment.MachineName}]: ");
        var name = Console.ReadLine()?.Trim();
        // An empty answer accepts the machine name shown in brackets.
        if (string.IsNullOrEmpty(name)) name = Environment.MachineName;

        var result = await new LicenseManager(settings).ActivateAsync(key, name);
        if (!result.Ok)
        {
            Console.Error.WriteLine("Aktivasyon başarısız: " + result.Error);
            return 1;
        }
        Console.WriteLine("Etkinleştirildi. Firma: " + (result.FirmName ?? "(?)"));
        Console.WriteLine("Agent'ı başlatmak için: alvovia run");
        return 0;
    }
}
