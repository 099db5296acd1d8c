/*
 * Holds the agent's identity, license details and endpoint settings as one JSON-serialized object,
 * and works out where config and log files live. ConfigDir and LogDir prefer the system-wide
 * directory when it is writable, and otherwise fall back to the XDG or HOME-based per-user
 * directory. Load returns defaults when the file is missing or unreadable, and Save writes
 * indented JSON and narrows its permissions. The path properties are recomputed on every access,
 * so each read may probe writability and create directories again.
 */
using AlvoVia.Linux.Core;
using Newtonsoft.Json;

namespace AlvoVia.Linux.Config;

public sealed class AgentSettings
{
    /// <summary>
    /// A fresh GUID is made on every construction. Load's deserialization replaces it only when the
    /// JSON holds an AgentId, and it lasts across runs only once Save has written it.
    /// </summary>
    public string AgentId { get; set; } = Guid.NewGuid().ToString();
    public string AgentName { get; set; } = Environment.MachineName;

    public string? AgentJwt { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? LicenseActivatedAt { get; set; }
    public string? Fingerprint { get; set; }

    public string? FirmName { get; set; }
    public string? PackageName { get; set; }

    public int? MaxUsers { get; set; }
    public int? MaxAgents { get; set; }
    public int? MaxReports { get; set; }
    public int? MaxAiRequestsMonthly { get; set; }
    public bool AiEnabled { get; set; }
    public bool IsTrial { get; set; }
    public DateTime? LicenseExpiresAt { get; set; }

    /// <summary>
    /// Relay sunucusunun WebSocket URL'i.
    /// </summary>
    public string RelayUrl { get; set; } = "wss://relay.brivitec.example";

    /// <summary>
    /// API base URL'i.
    /// </summary>
    public string ApiUrl { get; set; } = "https://api.brivitec.example/api";

    /// <summary>Lisans grace period bu değer kadar gün devam eder (default 7).</summary>
    public int GraceDays { get; set; } = 7;

    // === Paths ===

    public static string ConfigDir
    {
        get
        {
            // /etc/brivitec root olarak write edilebilir; aksi hâlde $HOME/.config/brivitec.
            var etcDir = "/etc/brivitec";
            // IsWritable really writes and deletes a probe file, so a directory that exists but
            // rejects this process's writes falls through to the per-user location.
            if (Directory.Exists(etcDir) && IsWritable(etcDir)) return etcDir;

            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A blank or whitespace XDG_CONFIG_HOME counts as unset. With no HOME either, the
            // result is /root/.config plus the app folder.
            var baseDir = !string.IsNullOrWhiteSpace(xdg)
                ? xdg
                : Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", ".config");

            var dir = Path.Combine(baseDir, "brivitec");
            // This call does nothing when the directory already exists. It guarantees that files
            // built on SettingsPath, ProfilesPath and KeyPath have a parent directory.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string LogDir
    {
        get
        {
            var sysLogDir = "/var/log/brivitec";
            if (Directory.Exists(sysLogDir) && IsWritable(sysLogDir)) return sysLogDir;

            // Hiç yoksa user state path'e düş
            try { Directory.CreateDirectory(sysLogDir); if (IsWritable(sysLogDir)) return sysLogDir; }
            catch { }

            var xdg = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            // Without XDG_STATE_HOME or HOME this resolves to /tmp/.local/state plus the app
            // folder.
            var baseDir = !string.IsNullOrWhiteSpace(xdg)
                ? xdg
                : Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".local", "state");

            var dir = Path.Combine(baseDir, "brivitec");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string SettingsPath => Path.Combine(ConfigDir, "agent.json");
    public static string ProfilesPath => Path.Combine(ConfigDir, "profiles.dat");
    public static string KeyPath => Path.Combine(ConfigDir, "vault.key");

    public static AgentSettings Load()
    {
        // A missing file yields defaults with a new AgentId, and nothing is written to disk here.
        if (!File.Exists(SettingsPath)) return new AgentSettings();

        try
        {
            var json = File.ReadAllText(SettingsPath);
            // JSON text "null" deserializes to null and is replaced with defaults. Parse and IO
            // errors are caught below with the same result.
            return JsonConvert.DeserializeObject<AgentSettings>(json) ?? new AgentSettings();
        }
        catch
        {
            return new AgentSettings();
        }
    }

    public void Save()
    {
        var json = JsonConvert.SerializeObject(this, Formatting.Indented);
        File.WriteAllText(SettingsPath, json);

        // agent.json sadece owner'a okuma-yazma
        try
        {
            // The mode is set after the write. If the filesystem refuses chmod, Save still
            // succeeds.
            File.SetUnixFileMode(SettingsPath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { /* Underlying FS chmod desteklemiyor olabilir, ignore */ }
    }

    private static bool IsWritable(string path)
    {
        try
        {
            var testFile = Path.Combine(path, ".brivitec_write_test");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
            return true;
        }
        catch { return false; }
    }
}
