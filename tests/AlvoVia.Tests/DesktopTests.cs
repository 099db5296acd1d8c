using System.Diagnostics;
using AlvoVia.Linux.Config;
using AlvoVia.Mac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(AlvoVia.Tests.DesktopTestApp))]

namespace AlvoVia.Tests;

public static class DesktopTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The desktop window as App builds it, driven through its own controls.</summary>
public sealed class DesktopTests : IClassFixture<StubServer>
{
    private readonly StubServer _stub;
    public DesktopTests(StubServer stub) { _stub = stub; }

    private static Control Tab(int index)
    {
        var w = ((App)Application.Current!).ShowTab(index);
        return (Control)((TabItem)((TabControl)w.Content!).Items[index]!).Content!;
    }

    private static T Find<T>(Control root, Func<T, bool> match) => root.GetLogicalDescendants().OfType<T>().First(match);
    private static TextBlock Cell(Control root, int row) =>
        Find<TextBlock>(root, t => Grid.GetRow(t) == row && Grid.GetColumn(t) == 1);
    private static TextBox Field(Control root, string watermarkStart) =>
        Find<TextBox>(root, t => t.Watermark?.StartsWith(watermarkStart) == true);

    private static void Click(Control root, string text) =>
        Find<Button>(root, b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task Until(Func<bool> condition, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public async Task Start_runs_the_agent_which_stops_at_the_licence_gate()
    {
        var status = Tab(0);
        using var log = new LogCapture();
        try
        {
            Assert.Equal("durduruldu", Cell(status, 0).Text);
            Click(status, "Başlat");
            await Until(() => log.Has("Geçerli bir lisans/aktivasyon bulunamadı") && Cell(status, 0).Text == "durduruldu", "gate");
            Assert.Equal("Başlat", Find<Button>(status, _ => true).Content);
        }
        finally { Environment.ExitCode = 0; }
    }

    [AvaloniaFact]
    public async Task Guided_profile_is_saved_tested_and_removed()
    {
        var tab = Tab(1);
        var list = Find<ListBox>(tab, _ => true);
        var status = (TextBlock)((StackPanel)Find<Button>(tab, b => b.Content as string == "Profili Kaydet").Parent!).Children.Last();

        Field(tab, "accounting_db").Text = "x";
        Click(tab, "Profili Kaydet");
        Assert.Equal("Profil adı en az 2 karakter olmalı.", status.Text);

        Find<ComboBox>(tab, _ => true).SelectedItem = "postgres";
        Field(tab, "accounting_db").Text = "pgdesk";
        Field(tab, "veritabanı adı").Text = "alvovia_test";
        Click(tab, "Profili Kaydet");
        Assert.StartsWith("Sunucu ve veritabanı zorunlu", status.Text);

        Field(tab, "10.0.0.5").Text = "127.0.0.1";
        Field(tab, "5432").Text = "5432";
        Field(tab, "veritabanı adı").Text = "alvovia_test";
        Field(tab, "kullanıcı").Text = "alvovia";
        Find<TextBox>(tab, t => t.PasswordChar == '•').Text = "alvovia";
        Click(tab, "Profili Kaydet");
        Assert.StartsWith("Profil kaydedildi: pgdesk", status.Text);
        Assert.Contains("pgdesk  (postgres)", list.Items.Cast<string>());
        Assert.Equal("Host=127.0.0.1;Port=5432;Database=alvovia_test;Username=alvovia;Password=alvovia;SslMode=Prefer",
            ConnectionProfileStore.Load().Find("pgdesk")!.ConnectionString);

        list.SelectedItem = "pgdesk  (postgres)";
        Click(tab, "Bağlantıyı Test Et");
        Assert.StartsWith("Bağlantı başarılı: pgdesk", status.Text);

        Click(tab, "Sil");
        Assert.Equal("Silindi: pgdesk", status.Text);
        Assert.Null(ConnectionProfileStore.Load().Find("pgdesk"));
        Assert.DoesNotContain("pgdesk  (postgres)", list.Items.Cast<string>());
    }

    [AvaloniaFact]
    public void Server_settings_are_saved_to_agent_json()
    {
        var tab = Tab(2);
        var boxes = tab.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "kasa-2";
        boxes[1].Text = "ws://127.0.0.1:4999";
        boxes[2].Text = "http://127.0.0.1:4999/api";
        Click(tab, "Ayarları Kaydet");
        var s = AgentSettings.Load();
        Assert.Equal(("kasa-2", "ws://127.0.0.1:4999", "http://127.0.0.1:4999/api"), (s.AgentName, s.RelayUrl, s.ApiUrl));
        Assert.StartsWith("Kaydedildi.", Cell(tab, 5).Text);
    }

    [AvaloniaFact]
    public async Task Activation_shows_the_licence_servers_refusal()
    {
        var s = AgentSettings.Load();
        s.ApiUrl = _stub.Url + "/api";
        s.Save();
        var tab = Tab(3);
        var status = Cell(tab, 3);

        Field(tab, "Web panel").Text = "kısa";
        Click(tab, "Etkinleştir");
        Assert.Equal("Geçerli bir agent anahtarı girin.", status.Text);

        Field(tab, "Web panel").Text = "AGENT-KEY-1234567890";
        Click(tab, "Etkinleştir");
        await Until(() => status.Text!.StartsWith("Aktivasyon"), "activation");
        Assert.Equal("Aktivasyon başarısız: Lisans sunucusu (stand-in) aktivasyonu reddetti", status.Text);
    }

    [AvaloniaFact]
    public async Task Launch_lines_reach_the_log_tab_and_clear_empties_it()
    {
        Environment.SetEnvironmentVariable("ALVOVIA_UPDATE_URL", _stub.Url + "/update");
        var app = new App { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };
        app.OnFrameworkInitializationCompleted();
        var window = app.ShowTab(5);
        try
        {
            var tab = (Control)((TabItem)((TabControl)window.Content!).Items[5]!).Content!;
            var box = Find<TextBox>(tab, t => t.IsReadOnly);
            await Until(() => box.Text?.Contains("[ERROR] Çözüm: interaktif kurulumu çalıştırın") == true, "launch lines");
            Assert.Contains("[ERROR] Geçerli bir lisans/aktivasyon bulunamadı.", box.Text);
            Click(tab, "Temizle");
            Assert.Equal("", box.Text);
        }
        finally { window.Close(); Environment.ExitCode = 0; }
    }

    [AvaloniaFact]
    public async Task Update_check_reads_latest_from_the_update_server()
    {
        Environment.SetEnvironmentVariable("ALVOVIA_UPDATE_URL", _stub.Url + "/update");
        var version = Cell(Tab(0), 5);
        var window = ((App)Application.Current!).ShowTab(0);

        await _stub.Http.PostAsync(_stub.Url + "/update/latest", StubServer.Json(new { version = "v" + Updater.CurrentVersion }));
        window.RunUpdateCheck();
        await Until(() => version.Text!.EndsWith(")"), "current");
        Assert.Equal($"v{Updater.CurrentVersion} (güncel)", version.Text);

        await _stub.Http.PostAsync(_stub.Url + "/update/latest", StubServer.Json(new { version = "999.0.0" }));
        window.RunUpdateCheck();
        await Until(() => version.Text!.EndsWith("atlandı)."), "dev mode");
        Assert.Equal("Güncelleme yalnız .app olarak kuruluyken çalışır (geliştirme modunda atlandı).", version.Text);
    }
}
