/*
 * Parses a bracketed, comma-separated string such as "[a, b]" into trimmed parts, and returns
 * false only when non-blank input lacks the surrounding brackets.
 */
using System;

public static class CsvArgs
{
    // [a,b,c] を string[] {"a","b","c"} に落とす
    public static bool TryParseArray(string raw, out string[] args)
    {
        args = Array.Empty<string>();
        // Null or blank input counts as success with an empty array.
        if (string.IsNullOrWhiteSpace(raw)) return true;

        string s = raw.Trim();
        if (!s.StartsWith("[") || !s.EndsWith("]")) return false;

        s = s.Substring(1, s.Length - 2);
        if (s.Length == 0)
        {
            args = Array.Empty<string>();
            return true;
        }

        // カンマ分割（今回の運用範囲なら十分）
        var parts = s.Split(',');
        for (int i = 0; i < parts.Length; i++)
            parts[i] = (parts[i] ?? "").Trim();

        args = parts;
        return true;
    }
}
