/*
 * Turns a CSV text asset from Resources into a list of dialogue rows. TryLoad fetches the asset
 * and hands its text to TryParse. TryParse splits the text into lines and takes the first line
 * that is neither blank nor starting with # as the header. It maps the header's column names to
 * indexes, then splits each later line into cells and resolves the character alias. Rows with an
 * unknown character or two empty texts are logged and skipped, and parsing succeeds only when at
 * least one row survives.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Stage dialogue CSV (Resources) loader.
/// Format: character,face,textJa,textEn
/// </summary>
public static class StageDialogueCsv
{
    /// <summary>
    /// One parsed row; lineNumber is the 1-based position in the whole text, counting blank and
    /// comment lines, so it matches the file as seen in an editor.
    /// </summary>
    [Serializable]
    public sealed class Line
    {
        public int lineNumber;
        public Character character;
        public string face;
        public string textJa;
        public string textEn;
    }

    public enum Character
    {
        Boss,
        Alice
    }

    /// <summary>
    /// Returns false with lines left null when the path is blank or no TextAsset exists there;
    /// otherwise the result is TryParse's, whose list is never null.
    /// </summary>
    public static bool TryLoad(string resourcesPathWithoutExt, out List<Line> lines)
    {
        lines = null;
        if (string.IsNullOrWhiteSpace(resourcesPathWithoutExt))
            return false;

        var asset = Resources.Load<TextAsset>(resourcesPathWithoutExt);
        if (asset == null)
            return false;

        return TryParse(asset.text, out lines);
    }

    public static bool TryParse(string csvText, out List<Line> lines)
    {
        lines = new List<Line>();
        if (string.IsNullOrWhiteSpace(csvText))
            return false;

        var raw = SplitLines(csvText);
        if (raw.Count == 0)
            return false;

        int headerIndex = -1;
        for (int i = 0; i < raw.Count; i++)
        {
            var l = raw[i];
            if (string.IsNullOrWhiteSpace(l))
                continue;
            if (l.TrimStart().StartsWith("#"))
                continue;
            headerIndex = i;
            break;
        }
        if (headerIndex < 0)
            return false;

        var header = SplitCsvLine(raw[headerIndex]);
        // Column order in the file is free; names match case-insensitively and extra columns are
        // ignored.
        var col = BuildColumnMap(header);

        int colChar = GetCol(col, "character");
        int colFace = GetCol(col, "face");
        int colJa = GetCol(col, "textJa");
        int colEn = GetCol(col, "textEn");

        if (colChar < 0 || colFace < 0 || colJa < 0 || colEn < 0)
        {
            Debug.LogError("[DialogueCSV] Required columns missing. required=character,face,textJa,textEn");
            return false;
        }

        for (int i = headerIndex + 1; i < raw.Count; i++)
        {
            var line = raw[i];
            if (string.IsNullOrWhiteSpace(line))
                continue;
            if (line.TrimStart().StartsWith("#"))
                continue;

            var cells = SplitCsvLine(line);
            string charS = GetCell(cells, colChar);
            string faceS = GetCell(cells, colFace);
            string jaS = GetCell(cells, colJa);
            string enS = GetCell(cells, colEn);

            if (!TryParseCharacter(charS, out var ch))
            {
                Debug.LogWarning($"[DialogueCSV] Unknown character '{charS}' line={i + 1}. skip");
                continue;
            }

            if (string.IsNullOrWhiteSpace(jaS) && string.IsNullOrWhiteSpace(enS))
            {
                Debug.LogWarning($"[DialogueCSV] both texts empty line={i + 1}. skip");
                continue;
            }

            // Only face is trimmed; the texts keep their spacing, and a row with one language
            // filled is kept with the other as an empty string.
            lines.Add(new Line
            {
                lineNumber = i + 1,
                character = ch,
                face = (faceS ?? "").Trim(),
                textJa = jaS ?? "",
                textEn = enS ?? ""
            });
        }

        // A valid header with no usable rows still reports failure, with lines as an empty list.
        return lines.Count > 0;
    }

    /// <summary>
    /// Compares the trimmed, lower-cased value against fixed aliases; the player aliases also
    /// resolve to Alice. On false, c is left as Alice and should be ignored.
    /// </summary>
    private static bool TryParseCharacter(string s, out Character c)
    {
        c = Character.Alice;
        if (string.IsNullOrWhiteSpace(s))
            return false;
        var t = s.Trim().ToLowerInvariant();
        if (t == "boss" || t == "b" || t == "ボス")
        {
            c = Character.Boss;
            return true;
        }
        if (t == "alice" || t == "アリス")
        {
            c = Character.Alice;
            return true;
        }
        if (t == "player" || t == "p" || t == "自機")
        {
            c = Character.Alice;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Blank header cells are skipped and a repeated name keeps its first column, e.g. header
    /// text,TextJa,textja maps textJa to index 1.
    /// </summary>
    private static Dictionary<string, int> BuildColumnMap(List<string> headerCells)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headerCells.Count; i++)
        {
            var k = (headerCells[i] ?? "").Trim();
            if (string.IsNullOrWhiteSpace(k))
                continue;
            if (!map.ContainsKey(k))
                map.Add(k, i);
        }
        return map;
    }

    private static int GetCol(Dictionary<string, int> col, string name)
    {
        if (col == null) return -1;
        return col.TryGetValue(name, out int idx) ? idx : -1;
    }

    private static string GetCell(List<string> cells, int idx)
    {
        if (cells == null) return "";
        if (idx < 0 || idx >= cells.Count) return "";
        return cells[idx];
    }

    private static List<string> SplitLines(string text)
    {
        var list = new List<string>();
        if (text == null)
            return list;
        // Turning CRLF and lone CR into LF lets one split handle any line ending while keeping one
        // entry per line.
        text = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var arr = text.Split('\n');
        for (int i = 0; i < arr.Length; i++)
            list.Add(arr[i]);
        return list;
    }

    /// <summary>
    /// Splits on commas outside double quotes, dropping the quote characters and turning a doubled
    /// quote inside quotes into one; e.g. Boss,"a, ""b""",x gives Boss, then a, "b", then x. A
    /// trailing comma adds a final empty cell, and since lines are split first a quoted cell cannot
    /// hold a line break.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var cells = new List<string>();
        if (line == null)
        {
            cells.Add("");
            return cells;
        }

        bool inQuotes = false;
        var cur = new StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];

            if (ch == '\"')
            {
                bool isEscaped = inQuotes && (i + 1) < line.Length && line[i + 1] == '\"';
                if (isEscaped)
                {
                    cur.Append('\"');
                    i++;
                    continue;
                }
                inQuotes = !inQuotes;
                continue;
            }

            if (!inQuotes && ch == ',')
            {
                cells.Add(cur.ToString());
                cur.Length = 0;
                continue;
            }

            cur.Append(ch);
        }

        cells.Add(cur.ToString());
        return cells;
    }
}
