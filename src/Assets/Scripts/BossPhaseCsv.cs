/*
 * Reads boss phase definitions from CSV text and turns each valid data row into a PhaseRow.
 * TryLoad fetches the text asset through Resources and passes its text to TryParse. TryParse
 * splits the lines and takes the first non-blank line not starting with # as the header. It maps
 * column names to indexes, then reads every later row through the field helpers. A row with a bad
 * value is logged and skipped rather than failing the whole load, so the result is true only when
 * at least one row survives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// ボスのフェーズ定義CSVを Resources から読み込む。
/// 想定: Resources/BossPhases/{bossId}.csv
/// </summary>
public static class BossPhaseCsv
{
    /// <summary>
    /// Enum.TryParse also accepts numeric text, so "1" becomes Spell, while "5" parses but is
    /// rejected by the IsDefined check.
    /// </summary>
    public enum PhaseType
    {
        NonSpell = 0,
        Spell = 1,
    }

    public sealed class PhaseRow
    {
        /// <summary>
        /// Set to the 1-based position in the source text, with blank and comment lines counted, so
        /// warnings point at the line as seen in an editor.
        /// </summary>
        public int lineNumber;
        public PhaseType phaseType;
        public string name;
        public int hp;
        public float timeLimit;
        public bool invincible;
        public string patternId;
        public string movePatternId;
        public int score;
    }

    public static bool TryLoad(string bossId, out List<PhaseRow> rows)
    {
        // On these early failures rows stays null, whereas a failure inside TryParse leaves an
        // empty list, so callers that see false may get either.
        rows = null;
        if (string.IsNullOrWhiteSpace(bossId)) return false;

        // Resources/BossPhases/{bossId}.csv
        var ta = Resources.Load<TextAsset>("BossPhases/" + bossId);
        // Null when no asset exists at that path under any Resources folder.
        if (ta == null) return false;

        return TryParse(ta.text, out rows);
    }

    public static bool TryParse(string csvText, out List<PhaseRow> rows)
    {
        rows = new List<PhaseRow>();
        if (string.IsNullOrWhiteSpace(csvText)) return false;

        // 改行正規化
        var lines = SplitLines(csvText);
        if (lines.Count == 0) return false;

        // ヘッダ探し（最初の非空・非コメント行）
        int headerIndex = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            string raw = lines[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (raw.TrimStart().StartsWith("#")) continue;
            headerIndex = i;
            break;
        }
        if (headerIndex < 0) return false;

        // The header goes through the same quote-aware splitter as data rows, so a quoted header
        // name is unquoted before lookup.
        var header = ParseCsvLine(lines[headerIndex]);
        var col = BuildHeaderMap(header);

        // 必須列
        if (!(col.ContainsKey("phaseType") && col.ContainsKey("hp") && col.ContainsKey("timeLimit")
            && col.ContainsKey("invincible") && col.ContainsKey("patternId") && col.ContainsKey("score") && col.ContainsKey("name")))
        {
            // The timeLimit and score columns must exist in the header even though an empty cell
            // in them later defaults to 0.
            Debug.LogError("[BossCSV] Missing required columns. Required: phaseType,name,hp,timeLimit,invincible,patternId,score");
            return false;
        }

        // 行（ヘッダの次からデータ）
        for (int i = headerIndex + 1; i < lines.Count; i++)
        {
            string raw = lines[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (raw.TrimStart().StartsWith("#")) continue;

            var fields = ParseCsvLine(raw);
            // i is 0-based, so the first line of the text reports as 1.
            int lineNo = i + 1;

            if (!TryGetString(fields, col, "phaseType", out string phaseTypeStr))
            {
                LogSkip(lineNo, "phaseType");
                continue;
            }

            if (!TryParsePhaseType(phaseTypeStr, out PhaseType phaseType))
            {
                LogSkip(lineNo, "phaseType");
                continue;
            }

            // Zero and negative values are rejected, so "0" or "-5" skips the row.
            if (!TryGetInt(fields, col, "hp", out int hp) || hp <= 0)
            {
                LogSkip(lineNo, "hp");
                continue;
            }

            // timeLimit（省略時は 0、ただし指定時は float としてパース確認は行う）
            float timeLimit = GetFloatOrDefault(fields, col, "timeLimit", 0f, out bool timeLimitOk);
            // An empty cell gives 0 and passes, while text such as "abc" or "NaN" fails and skips
            // the row.
            if (!timeLimitOk)
            {
                LogSkip(lineNo, "timeLimit");
                continue;
            }

            if (!TryGetBool(fields, col, "invincible", out bool invincible))
            {
                LogSkip(lineNo, "invincible");
                continue;
            }
            if (!TryGetString(fields, col, "patternId", out string patternId))
            {
                LogSkip(lineNo, "patternId");
                continue;
            }
            // This column is optional: when it is absent from the header or the row is short, the
            // value is an empty string.
            string movePatternId = GetStringOrEmpty(fields, col, "movePatternId");

            // score は省略時 0
            int score = GetIntOrDefault(fields, col, "score", 0, out bool scoreOk);
            if (!scoreOk)
            {
                LogSkip(lineNo, "score");
                continue;
            }

            // The name column must exist, but an empty value is kept as "".
            string nameStr = GetStringOrEmpty(fields, col, "name");

            rows.Add(new PhaseRow
            {
                lineNumber = lineNo,
                phaseType = phaseType,
                name = nameStr,
                hp = hp,
                timeLimit = timeLimit,
                invincible = invincible,
                patternId = patternId,
                movePatternId = movePatternId,
                score = score,
            });
        }

        // If every data row was skipped, this returns false with an empty list.
        return rows.Count > 0;
    }

    private static bool TryParsePhaseType(string s, out PhaseType t)
    {
        t = PhaseType.NonSpell;
        if (string.IsNullOrWhiteSpace(s)) return false;

        // Leading and trailing spaces are removed first, so " spell " matches Spell.
        s = s.Trim();
        // 大文字小文字を区別せずに列挙値として解釈する
        return Enum.TryParse(s, true, out t) && Enum.IsDefined(typeof(PhaseType), t);
    }

    private static void LogSkip(int lineNo, string colName)
    {
        Debug.LogWarning($"[BossCSV] Skip line={lineNo}. Invalid or missing value for '{colName}'.");
    }

    /// <summary>
    /// 行数をできるだけ多く取り出すための軽量正規化（CRLF/CRを改行に）。
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        // 複数改行コードを想定
        var list = new List<string>();
        // ReadLine splits on \n, \r and \r\n alike, and a trailing line break adds no extra empty
        // line.
        using (var sr = new StringReader(text))
        {
            string line;
            while ((line = sr.ReadLine()) != null) list.Add(line);
            return list;
        }
    }

    /// <summary>
    /// 最小CSVパーサ（カンマ区切り + ダブルクォートで文字列内カンマを許可）。
    /// 対応: quotes="" (2つ重ねで1つのダブルクォート)。
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        // An empty line yields one empty field, never zero fields.
        var fields = new List<string>();
        if (line == null) return fields;

        bool inQuotes = false;
        var sb = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // ""（dq2つ）はエスケープとして1つの文字出力
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++; // skip
                    continue;
                }
                // A quote anywhere in a field only toggles the state. An unclosed quote makes the
                // rest of the line one field.
                inQuotes = !inQuotes;
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                // Trimming happens after unquoting, so spaces inside quotes at the field edges are
                // lost: `" a "` gives "a".
                fields.Add(sb.ToString().Trim());
                sb.Length = 0;
                continue;
            }

            sb.Append(c);
        }

        fields.Add(sb.ToString().Trim());
        return fields;
    }

    private static Dictionary<string, int> BuildHeaderMap(List<string> header)
    {
        // Lookups ignore case, so a header "HP" satisfies the "hp" column.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < header.Count; i++)
        {
            string h = (header[i] ?? "").Trim();
            if (string.IsNullOrEmpty(h)) continue;
            // When a name repeats, the first column wins and later ones are ignored.
            if (!map.ContainsKey(h)) map.Add(h, i);
        }
        return map;
    }

    private static bool TryGetString(List<string> fields, Dictionary<string, int> col, string name, out string value)
    {
        value = null;
        if (!col.TryGetValue(name, out int idx)) return false;
        // A row shorter than the header counts as a missing value for trailing columns.
        if (idx < 0 || idx >= fields.Count) return false;
        value = (fields[idx] ?? "").Trim();
        // Fields are already trimmed by the parser, so a whitespace-only cell counts as missing
        // here.
        return !string.IsNullOrEmpty(value);
    }

    private static string GetStringOrEmpty(List<string> fields, Dictionary<string, int> col, string name)
    {
        if (!col.TryGetValue(name, out int idx)) return "";
        if (idx < 0 || idx >= fields.Count) return "";
        return (fields[idx] ?? "").Trim();
    }

    private static bool TryGetInt(List<string> fields, Dictionary<string, int> col, string name, out int value)
    {
        value = 0;
        if (!col.TryGetValue(name, out int idx)) return false;
        if (idx < 0 || idx >= fields.Count) return false;

        string s = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(s)) return false;

        // Integer style allows surrounding spaces and a leading sign, but "1.0" or "1,000" fail.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return false;
        return true;
    }

    private static int GetIntOrDefault(List<string> fields, Dictionary<string, int> col, string name, int defaultValue, out bool ok)
    {
        ok = true;
        // A missing column or empty cell is not an error: ok stays true and the default is
        // returned.
        if (!col.TryGetValue(name, out int idx)) return defaultValue;
        if (idx < 0 || idx >= fields.Count) return defaultValue;

        string s = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(s)) return defaultValue;

        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
        {
            ok = false;
            return defaultValue;
        }
        return v;
    }

    private static float GetFloatOrDefault(List<string> fields, Dictionary<string, int> col, string name, float defaultValue, out bool ok)
    {
        ok = true;
        if (!col.TryGetValue(name, out int idx)) return defaultValue;
        if (idx < 0 || idx >= fields.Count) return defaultValue;

        string s = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(s)) return defaultValue;

        // Invariant culture means '.' is always the decimal separator whatever the device locale,
        // and Float style also accepts exponents such as "1e2".
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
        {
            ok = false;
            return defaultValue;
        }
        // Text such as "NaN" or "Infinity" parses successfully, so it is rejected here instead.
        if (float.IsNaN(v) || float.IsInfinity(v))
        {
            ok = false;
            return defaultValue;
        }
        return v;
    }

    private static bool TryGetBool(List<string> fields, Dictionary<string, int> col, string name, out bool value)
    {
        value = false;
        if (!col.TryGetValue(name, out int idx)) return false;
        if (idx < 0 || idx >= fields.Count) return false;

        string s = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(s)) return false;

        // 受理は 1 / 0 / true / false（大文字小文字を区別しない）
        if (s.Equals("1", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            // Any other text, such as "yes", falls through to false and causes the row to be
            // skipped.
            value = true;
            return true;
        }
        if (s.Equals("0", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            value = false;
            return true;
        }
        return false;
    }
}
