/*
 * Runs the agent loop on a background task inside this process and tracks whether it is running
 * and whether the runtime reports a connection. Start creates a fresh cancellation source for each
 * run and Stop cancels it. RestartAsync stops the run, waits up to ten seconds for it to end, then
 * starts again. Every connection change is raised through ConnectionChanged.
 */
using AlvoVia.Linux.Cli;
using Logger = AlvoVia.Linux.Core.Logger;

namespace AlvoVia.Mac;

/// <summary>
/// Agent'ı bu süreç içinde arka planda çalıştırır (AgentRuntime.RunAsync). RunAsync dönünce
/// (ör. lisans kapısında) IsRunning false olur ve ConnectionChanged(false) ile pencere yenilenir.
/// </summary>
public sealed class AgentHost
{
    private CancellationTokenSource _cts;
    private Task _run = Task.CompletedTask;

    public bool IsRunning { get; private set; }
    public bool Connected { get; private set; }
    public event Action<bool> ConnectionChanged;

    public void Start()
    {
        if (IsRunning) return;
        var cts = _cts = new CancellationTokenSource();
        IsRunning = true;
        SetConnected(false);
        _run = Task.Run(async () =>
        {
            try { await AgentRuntime.RunAsync(cts.Token, SetConnected); }
            catch (Exception ex) { Logger.Error("Agent durdu: " + ex.Message); }
            finally
            {
                // Only the current run may clear IsRunning, so an old run that finishes after a
                // restart leaves the new run's flag alone.
                if (_cts == cts) IsRunning = false;
                SetConnected(false);
            }
        });
    }

    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        _cts?.Cancel();
    }

    public async Task RestartAsync()
    {
        var run = _run;
        Stop();
        await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10)));
        Start();
    }

    private void SetConnected(bool connected)
    {
        Connected = connected;
        ConnectionChanged?.Invoke(connected);
    }
}
