/*
 * Checks a remote version line against the running assembly's version and, when the remote one is
 * higher, replaces the running .app bundle. DownloadAndApplyAsync downloads an
 * architecture-specific zip into a temp folder and extracts it with ditto. It then starts a shell
 * script with this process's id; the script waits for that id to vanish, replaces the bundle,
 * clears quarantine and reopens it. The caller must quit once it returns true.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace AlvoVia.Mac;

/// <summary>
/// Otomatik güncelleme. Sırayla:
///  1) çalışan sürüm vs. sunucudaki latest.txt (sürüm satırı, "v" ön ekli olabilir);
///  2) yeniyse paketi (.app.zip) indir, ditto ile aç;
///  3) betik: bu süreç çıkınca eski .app'i yenisiyle takas et, quarantine temizle, aç.
/// </summary>
public static class Updater
{
    /// <summary>
    /// The environment variable replaces the built-in base address whenever it is set; only an
    /// unset variable falls back.
    /// </summary>
    private static string Base =>
        Environment.GetEnvironmentVariable("ALVOVIA_UPDATE_URL") ?? "https://releases.agent-vendor.example/agent/macos/gui";
    private static string LatestUrl => Base + "/latest.txt";
    // Mimariye özel paket.
    private static string ArchLabel =>
        System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
        System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
    private static string ZipUrl => Base + "/AlvoVia-GUI-latest-" + ArchLabel + ".zip";

    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Remote sürüm satırı; boşsa null.</summary>
    public static async Task<string?> CheckLatestAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Whitespace is trimmed before leading v's are removed, so "v1.4.2\n" becomes "1.4.2";
        // TrimStart strips every leading v or V.
        string v = (await http.GetStringAsync(LatestUrl)).Trim().TrimStart('v', 'V');
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>
    /// Returns false when either side fails to parse, so a malformed remote line never triggers an
    /// update; "1.2" compares as 1.2.0 against "1.2.1".
    /// </summary>
    public static bool IsNewer(string latest, string current)
        => Version.TryParse(Normalize(latest), out var a)
           && Version.TryParse(Normalize(current), out var b)
           && a > b;

    private static string Normalize(string v)
    {
        var parts = v.Split('.');
        int count = parts.Length;
        // Appends ".0" until there are three dot-separated parts: "1" becomes "1.0.0", while three
        // or more parts stay unchanged.
        while (count < 3)
        {
            v += ".0";
            count++;
        }
        return v;
    }

    /// <summary>
    /// İndir + ditto + takas betiğini başlat. true dönünce çağıran uygulamayı KAPATMALI
    /// (betik süreç çıkınca takası yapıp yeni sürümü açar). false dönerse durum metni yazıldı.
    /// </summary>
    public static async Task<bool> DownloadAndApplyAsync(Action<string> status)
    {
        string? appBundle = CurrentAppBundle();
        if (appBundle == null)
        {
            status("Güncelleme yalnız .app olarak kuruluyken çalışır (geliştirme modunda atlandı).");
            return false;
        }

        string tmp = Path.Combine(Path.GetTempPath(), "brivitec-update");
        Directory.CreateDirectory(tmp);
        string zipPath = Path.Combine(tmp, "gui.zip");
        string extractDir = Path.Combine(tmp, "extract");

        status("İndiriliyor...");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
        using (var s = await http.GetStreamAsync(ZipUrl))
        using (var fs = File.Create(zipPath))
            await s.CopyToAsync(fs);

        status("Açılıyor...");
        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
        Directory.CreateDirectory(extractDir);
        // RunSync ignores exit codes and exceptions, so a failed extraction shows up only through
        // the bundle check that follows.
        RunSync("/usr/bin/ditto", "-x", "-k", zipPath, extractDir);

        string newApp = Path.Combine(extractDir, "AlvoVia.app");
        if (!Directory.Exists(newApp))
        {
            status("İndirilen pakette .app bulunamadı.");
            return false;
        }

        // The script polls this id with kill -0 every 0.4 seconds, so the old bundle is removed
        // only after this process has exited.
        int pid = Environment.ProcessId;
        string script = Path.Combine(tmp, "swap.sh");
        // $1 = pid, $2 = mevcut .app, $3 = yeni .app
        await File.WriteAllTextAsync(script,
            "#!/bin/sh\n" +
            "while kill -0 \"$1\" 2>/dev/null; do sleep 0.4; done\n" +
            "rm -rf \"$2\"\n" +
            "/usr/bin/ditto \"$3\" \"$2\"\n" +
            "xattr -dr com.apple.quarantine \"$2\" 2>/dev/null || true\n" +
            "open \"$2\"\n");
        RunSync("/bin/chmod", "+x", script);

        status("Güncelleme uygulanıyor, uygulama yeniden başlatılacak...");
        var swapInfo = new ProcessStartInfo
        {
            FileName = "/bin/sh",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        swapInfo.ArgumentList.Add(script);
        swapInfo.ArgumentList.Add(pid.ToString(CultureInfo.InvariantCulture));
        swapInfo.ArgumentList.Add(appBundle);
        swapInfo.ArgumentList.Add(newApp);
        // The script is started without waiting; it keeps polling until the caller actually exits.
        Process.Start(swapInfo);
        return true;
    }

    /// <summary>
    /// Çalışan süreç ".../AlvoVia.app/Contents/MacOS/..." ise
    /// .app yolunu verir; değilse (dotnet run / dist/publish) null.
    /// </summary>
    private static string? CurrentAppBundle()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return null;
        string? macos = Path.GetDirectoryName(exe);                 // Contents/MacOS
        string? contents = macos == null ? null : Path.GetDirectoryName(macos); // Contents
        // Walks three levels up from the executable: /Applications/Foo.app/Contents/MacOS/Foo
        // gives /Applications/Foo.app; only the .app suffix is checked.
        string? bundle = contents == null ? null : Path.GetDirectoryName(contents);
        return bundle != null && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? bundle : null;
    }

    private static void RunSync(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            // Waits at most 120 seconds; output is redirected but not read, and start failures are
            // swallowed.
            p?.WaitForExit(120_000);
        }
        catch { }
    }
}
