using System.Text.RegularExpressions;

namespace AlvoVia.Linux.Core;

/// <summary>
/// Yazma sorgusu tespiti. Yorumlar ve tırnak içi metinler atlanır, böylece
/// "SELECT 'delete'" okuma sayılır; "updated_at" gibi adlar kelime sınırıyla elenir.
/// </summary>
public static class QueryClassifier
{
    private static readonly Regex CommentsAndLiterals = new(
        @"--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|""(?:[^""]|"""")*""|`[^`]*`",
        RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex WriteKeyword = new(
        @"\b(INSERT|UPDATE|DELETE|DROP|TRUNCATE|ALTER|EXEC|EXECUTE)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool IsWrite(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return false;
        return WriteKeyword.IsMatch(CommentsAndLiterals.Replace(sql, " "));
    }
}
