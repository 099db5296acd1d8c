/*
 * Sets up the tray application: on start it creates the agent host, builds the tray menu, opens
 * the first tab with an update check and starts the agent. ShowTab creates the window only when
 * needed and forgets it once it is closed, so the next menu click builds a new one. Quitting stops
 * the agent and ends the desktop lifetime explicitly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;

namespace AlvoVia.Mac;

/// <summary>
/// Tepsi (tray) programı: agent'ı başlatır, menüden MainWindow'un sekmelerini açar.
/// Kapatılan pencere bir sonraki açılışta yeniden kurulur.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// Order matters: an item's position in this array is the tab index its tray menu item passes
    /// to ShowTab.
    /// </summary>
    private static readonly string[] TabNames =
        { "Durum", "Bağlantı Profilleri", "Sunucu Ayarları", "Firma Değiştir", "WhatsApp Web", "Loglar" };

    private AgentHost _host;
    private MainWindow _window;

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        _host = new AgentHost();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the last window must not end the program, because the tray keeps it alive;
            // only Quit shuts it down.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            SetupTray();
            ShowTab(0).RunUpdateCheck();
            _host.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    public MainWindow ShowTab(int index)
    {
        if (_window == null)
        {
            var window = new MainWindow(_host) { QuitRequested = Quit };
            // Clears the field only if it still points at this window, so a stale window that
            // closes later cannot drop a newer one.
            window.Closed += (_, _) => { if (_window == window) _window = null; };
            _window = window;
        }
        _window.ShowTab(index);
        return _window;
    }

    private void SetupTray()
    {
        var menu = new NativeMenu();
        for (int i = 0; i < TabNames.Length; i++)
        {
            // Copies the loop variable so each click handler captures its own index instead of the
            // final value of i.
            int index = i;
            var item = new NativeMenuItem(TabNames[i]);
            item.Click += (_, _) => ShowTab(index);
            menu.Items.Add(item);
        }
        menu.Items.Add(new NativeMenuItemSeparator());
        var update = new NativeMenuItem("Güncellemeleri Denetle");
        update.Click += (_, _) => ShowTab(0).RunUpdateCheck();
        menu.Items.Add(update);
        var quit = new NativeMenuItem("Çıkış");
        quit.Click += (_, _) => Quit();
        menu.Items.Add(quit);

        var tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AlvoVia.Mac/Assets/tray.png"))),
            ToolTipText = "AlvoVia",
            Menu = menu,
        };
        TrayIcon.SetIcons(this, new TrayIcons { tray });
    }

    private void Quit()
    {
        _host.Stop();
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
