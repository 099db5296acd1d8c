/*
 * Reads a JWT's claims into LicenseLimits and answers expiry questions about the result. Parse
 * decodes the token with JwtSecurityTokenHandler.ReadJwtToken and fills limits from named claims,
 * returning null for blank input or on any exception. IsExpired and IsWithinGracePeriod compare
 * ExpiresAt with the current UTC time.
 */
using System.IdentityModel.Tokens.Jwt;

namespace AlvoVia.Linux.License;

/// <summary>
/// Agent JWT'yi parse eder. İmza doğrulanmaz; serverdan bağımsız bir
/// güven garantisi yok — fakat bu agent tarafında sadece DURUM göstermek amaçlı.
/// Gerçek enforcement her zaman server-side olmalı.
/// </summary>
public static class TokenValidator
{
    public static LicenseLimits? Parse(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        try
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadJwtToken(jwt);
            // If a claim type appears twice, ToDictionary throws and the catch below returns null.
            var claims = jwtToken.Claims.ToDictionary(c => c.Type, c => c.Value);

            int? IntOrNull(string key) => claims.TryGetValue(key, out var s) && int.TryParse(s, out var n) ? n : (int?)null;
            // A missing or unparseable claim counts as false.
            bool Bool(string key) => claims.TryGetValue(key, out var s) && bool.TryParse(s, out var b) && b;
            DateTime? DateOrNull(string key)
            {
                if (!claims.TryGetValue(key, out var s) || string.IsNullOrWhiteSpace(s)) return null;
                // A purely numeric value is read as Unix seconds; any other text is parsed as a
                // date and converted to UTC.
                if (long.TryParse(s, out var unix)) return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
                if (DateTime.TryParse(s, out var dt)) return dt.ToUniversalTime();
                return null;
            }

            // Missing integer claims stay null, except grace_days, which defaults to 7; expires_at
            // falls back to the token's own ValidTo.
            return new LicenseLimits(
                MaxUsers: IntOrNull("max_users"),
                MaxAgents: IntOrNull("max_agents"),
                MaxReports: IntOrNull("max_reports"),
                MaxAiRequestsMonthly: IntOrNull("max_ai_requests_monthly"),
                AiEnabled: Bool("ai_enabled"),
                ExpiresAt: DateOrNull("expires_at") ?? jwtToken.ValidTo,
                IsTrial: Bool("is_trial"),
                GraceDays: IntOrNull("grace_days") ?? 7);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null ExpiresAt never counts as expired.
    /// </summary>
    public static bool IsExpired(LicenseLimits lim) =>
        lim.ExpiresAt is { } e && e < DateTime.UtcNow;

    public static bool IsWithinGracePeriod(LicenseLimits lim)
    {
        if (lim.ExpiresAt is not { } e) return false;
        // Example: with expiry on day 10 and GraceDays 7, this is true until day 17; it is false
        // when there is no expiry.
        return e.AddDays(lim.GraceDays) > DateTime.UtcNow;
    }
}
