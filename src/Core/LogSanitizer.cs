using System.Text.RegularExpressions;

namespace AlvoVia.Linux.Core;

/// <summary>
/// Sensitive verilerin log'lara sızmasını engeller.
/// Hem connection string password'lerini, hem JWT token'ları, hem API key'leri maskeler.
/// </summary>
public static class LogSanitizer
{
    private static readonly Regex ConnStrPasswordRx = new(
        @"(?i)(password|pwd|pass)\s*=\s*[^;\s]+",
        RegexOptions.Compiled);

    private static readonly Regex JwtRx = new(
        @"(?i)bearer\s+eyJ[a-z0-9_\-]+\.eyJ[a-z0-9_\-]+\.[a-z0-9_\-]+|eyJ[a-z0-9_\-]{10,}\.eyJ[a-z0-9_\-]{10,}\.[a-z0-9_\-]{10,}",
        RegexOptions.Compiled);

    private static readonly Regex ApiKeyRx = new(
        @"(sk-(?:ant-)?[a-zA-Z0-9_\-]{20,})|(pk_(?:test|live)_[a-zA-Z0-9]{20,})",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs a value of at least 16 characters, so short values pass through unmasked.
    /// </summary>
    private static readonly Regex KeyValueSecretRx = new(
        @"(?i)\b(token|secret|api[_\-]?key|access[_\-]?key)\s*[:=]\s*['""]?([a-zA-Z0-9_\-\.+/=]{16,})['""]?",
        RegexOptions.Compiled);

    public static string? Scrub(string? input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // 1. Connection string passwords
        input = ConnStrPasswordRx.Replace(input, m =>
        {
            var equalIdx = m.Value.IndexOf('=');
            // The pattern always contains '=', so this branch is only a guard.
            if (equalIdx <= 0) return "***";
            return m.Value[..(equalIdx + 1)] + "***";
        });

        // 2. JWT (Bearer xxx veya raw xxx.yyy.zzz)
        input = JwtRx.Replace(input, "***JWT***");

        // 3. Known API key patterns
        input = ApiKeyRx.Replace(input, "***API_KEY***");

        // 4. Generic key=value secrets
        input = KeyValueSecretRx.Replace(input, m => $"{m.Groups[1].Value}=***");

        return input;
    }
}
