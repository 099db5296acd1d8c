using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Fonts.Inter;
using Avalonia.Media;
using System.IO;
using System;

namespace AlvoVia.Mac;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Playwright tarayıcı yolu açıkça set edilmemişse, tarayıcılar .app bundle'ından
        // bağımsız bir kullanıcı alanı klasörüne iner. Açıkça set edilmişse ona saygı (override).
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH")))
        {
            // Browsers go to a per-user folder outside the .app bundle, so the updater's
            // delete-and-replace of the bundle leaves downloaded browsers in place.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // ~/Library/Application Support/Brivitec/playwright-browsers
            string bdir = Path.Combine(home, "Library", "Application Support", "Brivitec",
                                       "playwright-browsers");
            // A failed create is ignored and the variable is still set to this path.
            try { Directory.CreateDirectory(bdir); } catch { /* yok say */ }
            Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", bdir);
        }
        // The variable is set before Avalonia starts, so everything the app launches sees it.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Dock ikonu gösterilmez.
            .With(new MacOSPlatformOptions { ShowInDock = false })
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
