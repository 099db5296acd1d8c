/*
 * Registers the agent with the backend and keeps the resulting license state in AgentSettings.
 * ActivateAsync posts the key, agent id, name, machine fingerprint and platform to
 * /auth/agent-jwt, copies the returned JWT and plan limits into settings, and saves them. Errors
 * are returned inside ActivationResult rather than thrown. GetActiveLimits later reads limits from
 * the stored JWT through TokenValidator and returns null when no token can be read or when expiry
 * plus grace days has passed.
 */
using System.Net.Http.Json;
using AlvoVia.Linux.Config;
using AlvoVia.Linux.Core;

namespace AlvoVia.Linux.License;

/// <summary>
/// Brivitec'a agent kaydı + JWT yönetimi. Windows PlanLimitManager'ın
/// Linux dengi. SQLite yerine AgentSettings üzerinden state tutar.
/// </summary>
public sealed class LicenseManager
{
    private readonly AgentSettings _settings;
    private readonly HttpClient _http;

    public LicenseManager(AgentSettings settings, HttpClient? http = null)
    {
        _settings = settings;
        // An injected client can be shared; otherwise a private one with a 30-second timeout is
        // created.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Agent aktivasyonu. Backend bu key'le bu agent_id için bir JWT döner.
    /// Agent key tek başına yetkilidir; JWT auth gerekmez.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string agentKey, string agentName)
    {
        // A blank key is rejected before any network call.
        if (string.IsNullOrWhiteSpace(agentKey))
            return new ActivationResult(false, null, null, "Agent anahtarı boş olamaz");

        try
        {
            var fingerprint = FingerprintGenerator.Generate();
            // The anonymous object is serialised with the snake_case property names written here;
            // fingerprint takes its name from the local variable.
            var body = new { agent_key = agentKey, agent_id = _settings.AgentId, agent_name = agentName, fingerprint, platform = "linux" };

            using var resp = await _http.PostAsJsonAsync(BuildUrl("/auth/agent-jwt"), body);
            if (!resp.IsSuccessStatusCode)
            {
                var raw = await resp.Content.ReadAsStringAsync();
                // Prefers an "error" field, then a "message" field from a JSON body; otherwise
                // reports the status and raw body, e.g. "HTTP 401: ...".
                var err = TryExtractError(raw) ?? $"HTTP {(int)resp.StatusCode}: {raw}";
                return new ActivationResult(false, null, null, err);
            }

            var res = await resp.Content.ReadFromJsonAsync<ActivationResponse>();
            // Nothing is written to settings unless the response carries a JWT.
            if (string.IsNullOrEmpty(res?.AgentJwt))
                return new ActivationResult(false, null, null, "Sunucu cevabında JWT yok");

            // Save state
            if (!string.IsNullOrEmpty(res.AgentId)) _settings.AgentId = res.AgentId;
            // Unlike AgentId, these fields are overwritten even when the response leaves them
            // null; missing booleans become false and a missing GraceDays becomes 7.
            _settings.AgentJwt            = res.AgentJwt;
            _settings.AgentName           = agentName;
            _settings.Fingerprint         = fingerprint;
            _settings.LicenseActivatedAt  = DateTime.UtcNow;
            _settings.FirmName            = res.FirmName;
            _settings.PackageName         = res.PackageName;
            _settings.MaxUsers            = res.MaxUsers;
            _settings.MaxAgents           = res.MaxAgents;
            _settings.MaxReports          = res.MaxReports;
            _settings.MaxAiRequestsMonthly = res.MaxAiRequestsMonthly;
            _settings.AiEnabled           = res.AiEnabled ?? false;
            _settings.IsTrial             = res.IsTrial ?? false;
            _settings.LicenseExpiresAt    = ParseDate(res.LicenseExpiresAt);
            _settings.GraceDays           = res.GraceDays ?? 7;
            _settings.Save();

            Logger.Info($"Agent kaydı tamamlandı. Firm: {res.FirmName ?? "(?)"} · Paket: {res.PackageName ?? "(?)"} · Agent ID: {_settings.AgentId}");

            return new ActivationResult(true, res.AgentJwt, res.FirmName, null);
        }
        catch (Exception ex)
        {
            // Network, JSON and save failures all end here as a failed result carrying the
            // exception message.
            return new ActivationResult(false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// JWT'den limit okumaya çalışır. İmza doğrulanmaz, sadece claim
    /// parse edilir; gerçek doğrulama server-side'da zorunlu kalır.
    /// </summary>
    public LicenseLimits? GetActiveLimits()
    {
        // Limits come from the stored JWT claims, not from the Max* values saved during
        // activation.
        var lim = TokenValidator.Parse(_settings.AgentJwt);
        if (lim is null) return null;

        // Süre dolduysa ve grace bitmişse limitleri kilitle (de-facto)
        if (TokenValidator.IsExpired(lim) && !TokenValidator.IsWithinGracePeriod(lim))
        {
            Logger.Warn("Lisans süresi doldu, grace period bitti");
            return null;
        }

        // A token with no expiry, or one that has expired but is still within its grace days, is
        // returned unchanged.
        return lim;
    }

    /// <summary>
    /// Trimming joins an ApiUrl ending in '/' and a path starting with '/' with exactly one slash.
    /// </summary>
    private string BuildUrl(string path) =>
        $"{_settings.ApiUrl.TrimEnd('/')}/{path.TrimStart('/')}";

    private static string? TryExtractError(string body)
    {
        try
        {
            var jo = Newtonsoft.Json.Linq.JObject.Parse(body);
            // Parsing a body that is not a JSON object throws, and the catch turns that into null.
            return jo["error"]?.ToString() ?? jo["message"]?.ToString();
        }
        catch { return null; }
    }

    private static DateTime? ParseDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A timestamp without an offset is taken as UTC and one with an offset is converted, so
        // the result is always UTC; unparseable text gives null.
        return DateTime.TryParse(raw,
            null,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var dt) ? dt : null;
    }

    /// <summary>
    /// Every field is nullable so that missing response fields deserialise without error.
    /// </summary>
    private sealed class ActivationResponse
    {
        public string? AgentJwt { get; set; }
        public string? AgentId { get; set; }
        public string? FirmName { get; set; }
        public string? PackageName { get; set; }
        public int? MaxUsers { get; set; }
        public int? MaxAgents { get; set; }
        public int? MaxReports { get; set; }
        public int? MaxAiRequestsMonthly { get; set; }
        public bool? AiEnabled { get; set; }
        public bool? IsTrial { get; set; }
        public string? LicenseExpiresAt { get; set; }
        public int? GraceDays { get; set; }
    }
}
