/*
 * Loads one stage's enemy spawn schedule from a CSV text asset and turns it into a list of Row
 * records. TryLoadStage fetches the asset and passes its text to TryParse. TryParse takes the
 * first line that is neither blank nor starting with # as the header, maps column names to
 * indices, and requires six named columns before it reads any data. Each later line is split by
 * ParseCsvLine and read through the Try/Get helpers. A required field that is missing or
 * unparseable, or an optional field that is present but unparseable, logs a warning and drops only
 * that line, and the surviving rows are sorted by SpawnAt with ties broken by line number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Stage{n}.csv（1ファイルだけ）を読む
/// </summary>
public static class StageCsvEnemyWave
{
    // ====== Public data ======
    public sealed class Row
    {
        /// <summary>
        /// This is the loop index over all text lines plus one, so blank and # lines are counted
        /// too; it appears in log messages and breaks ties when sorting.
        /// </summary>
        public int lineNumber;          // 1-based (ヘッダ行は 1)
        public float time;              // 開始からの絶対時刻[s]
        public float spawnDelay;        // 相対遅延[s]
        public float spawnX;
        public float spawnY;
        public float spawnJitterX;
        public float spawnJitterY;
        public string enemyId;          // e.g., Zako_Diver
        public string moveType;         // e.g., Downward
        public float moveSpeed;         // e.g., 5 （単位はMove側）
        public string moveArgsRaw;      // e.g., "0.6,0.35,90,130"
        /// <summary>
        /// Null means the column was absent or the cell blank, which lets callers tell "no
        /// override" apart from an explicit value.
        /// </summary>
        public int? hpOverride;
        public int? scoreOnKillOverride;

        // 射撃設定
        // shotType（空なら撃たない）
        public string shotType;
        // shotType別に決められた文字列（カンマ区切り）
        public string shotArgsRaw;
        // 任意
        public float? shotIntervalOverride;
        public float? bulletSpeedOverride;

        /// <summary>
        /// For example, time 12 and spawnDelay 1.5 give 13.5; parsing clamps spawnDelay to zero or
        /// more, so SpawnAt is never earlier than time.
        /// </summary>
        public float SpawnAt => time + spawnDelay;

    }

    /// <summary>
    /// Returns false with rows null when the resource is missing; otherwise both the result and
    /// rows come from TryParse.
    /// </summary>
    public static bool TryLoadStage(int stage, out List<Row> rows)
    {
        rows = null;

        // This is a Resources path without an extension, so stage 3 loads Stages/Stage3 from a
        // Resources folder.
        string path =
            $"Stages/Stage{stage}";

        var ta = Resources.Load<TextAsset>(path);
        if (ta == null)
        {
            return false;
        }

        return TryParse(ta.text, out rows);
    }

    /// <summary>
    /// rows is a non-null list on every return, even false; false means empty text, no header,
    /// missing required columns, or no data line that survived.
    /// </summary>
    public static bool TryParse(string csvText, out List<Row> rows)
    {
        rows = new List<Row>();
        if (string.IsNullOrWhiteSpace(csvText))
        {
            return false;
        }

        var lines = SplitLines(csvText);

        //　１行もないならfalse
        if (lines.Count <= 0)
        {
            return false;
        }

        // 先頭のヘッダ行を探す（空行/コメント行は除外）
        int headerIndex = -1;
        // Leading blank and # lines are skipped so notes can sit above the header; a # counts only
        // as the first non-space character.
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            if (line.TrimStart().StartsWith("#"))
            {
                continue;
            }
            headerIndex = i;
            break;
        }
        if (headerIndex < 0)
        {
            return false;
        }

        var header = ParseCsvLine(lines[headerIndex]);
        // Values are looked up by header name, so columns may appear in any order and extra
        // columns are ignored.
        var col = BuildHeaderMap(header);

        // 推奨列チェック（最低限これがないと動かない）
        if (!col.ContainsKey("time") 
            || !col.ContainsKey("enemyId") 
            || !col.ContainsKey("spawnX") 
            || !col.ContainsKey("spawnY") 
            || !col.ContainsKey("moveType") 
            || !col.ContainsKey("moveSpeed"))
        {
            // ★ミス検知しやすくする：ここで明示的にログ
            Debug.LogError($"[CSV] Missing required columns. Required: time,enemyId,spawnX,spawnY,moveType,moveSpeed");
            return false;
        }

        // Each line is checked on its own, and a bad line is skipped with a warning without
        // aborting the rest of the file.
        for (int i = headerIndex + 1; i < lines.Count; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (line.TrimStart().StartsWith("#")) continue;

            var f = ParseCsvLine(line);
            int lineNo = i + 1;

            // ---- 必須列 ----
            if (!TryGetFloat(f, col, "time", out float time))
            {
                LogSkip(lineNo, "time");
                continue;
            }
            if (!TryGetString(f, col, "enemyId", out string enemyId))
            {
                LogSkip(lineNo, "enemyId");
                continue;
            }
            if (!TryGetFloat(f, col, "spawnX", out float spawnX))
            {
                LogSkip(lineNo, "spawnX");
                continue;
            }
            if (!TryGetFloat(f, col, "spawnY", out float spawnY))
            {
                LogSkip(lineNo, "spawnY");
                continue;
            }
            if (!TryGetString(f, col, "moveType", out string moveType))
            {
                LogSkip(lineNo, "moveType");
                continue;
            }
            if (!TryGetFloat(f, col, "moveSpeed", out float moveSpeed))
            {
                LogSkip(lineNo, "moveSpeed");
                continue;
            }

            // ---- 任意列 ----
            float spawnDelay = GetFloatOrDefault(f, col, "spawnDelay", 0f, out bool okD);
            // An absent column or a blank cell gives 0; only a present value that does not parse,
            // such as "abc", sets okD false and drops the line.
            if (!okD)
            {
                LogSkip(lineNo, "spawnDelay");
                continue;
            }
            // A negative delay is clamped instead of rejected, so -2 becomes 0 and SpawnAt equals
            // time.
            if (spawnDelay < 0f)
            {
                Debug.LogWarning($"[CSV] line={lineNo} spawnDelay is negative. Clamped to 0. value={spawnDelay}");
                spawnDelay = 0f;
            }

            // ---- 任意列に対する確定値処理 ----
            float spawnJitterX = GetFloatOrDefault(f, col, "spawnJitterX", 0f, out bool okSX);
            if (!okSX)
            {
                LogSkip(lineNo, "spawnJitterX");
                continue; 
            }

            float spawnJitterY = GetFloatOrDefault(f, col, "spawnJitterY", 0f, out bool okSY);
            if (!okSY)
            {
                LogSkip(lineNo, "spawnJitterY");
                continue;
            }

            int? hpOverride = GetIntOrNull(f, col, "hpOverride", out bool okHP);
            if (!okHP)
            {
                LogSkip(lineNo, "hpOverride");
                continue;
            }

            int? scoreOnKillOverride = GetIntOrNull(f, col, "scoreOnKillOverride", out bool okSC);
            if (!okSC)
            {
                LogSkip(lineNo, "scoreOnKillOverride");
                continue;
            }

            // 射撃関連
            string shotType = GetStringOrEmpty(f, col, "shotType");
            string shotArgsRaw = GetStringOrEmpty(f, col, "shotArgs");
            float? shotIntervalOverride = GetFloatOrNull(f, col, "shotInterval", out bool okSI);
            if (!okSI)
            {
                LogSkip(lineNo, "shotInterval");
                continue;
            }
            float? bulletSpeedOverride = GetFloatOrNull(f, col, "bulletSpeed", out bool okBS);
            if (!okBS)
            {
                LogSkip(lineNo, "bulletSpeed");
                continue;
            }

            // A blank or absent moveArgs gives an empty string, never null.
            string moveArgsRaw = GetStringOrEmpty(f, col, "moveArgs"); // 空文字列(argsが一切ない場合)なら空文字

            rows.Add(new Row
            {
                lineNumber = lineNo,
                time = time,
                spawnDelay = spawnDelay,
                spawnX = spawnX,
                spawnY = spawnY,
                spawnJitterX = spawnJitterX,
                spawnJitterY = spawnJitterY,
                enemyId = enemyId,
                moveType = moveType,
                moveSpeed = moveSpeed,
                moveArgsRaw = moveArgsRaw,
                hpOverride = hpOverride,
                scoreOnKillOverride = scoreOnKillOverride,
                shotType = shotType,
                shotArgsRaw = shotArgsRaw,
                shotIntervalOverride = shotIntervalOverride,
                bulletSpeedOverride = bulletSpeedOverride
            });
        }

        // time + spawnDelayで整列（安定ソート）
        rows.Sort((a, b) =>
        {
            int c = a.SpawnAt.CompareTo(b.SpawnAt);
            if (c != 0) return c;
            return a.lineNumber.CompareTo(b.lineNumber);
        });

        // A valid header with no usable data rows still returns false.
        return rows.Count > 0;
    }

    private static void LogSkip(int lineNo, string colName)
    {
        Debug.LogWarning($"[CSV] Skip line={lineNo}. Invalid or missing value for '{colName}'.");
    }

    // ====== CSV helpers (最低限：カンマ区切り/クォート対応) ======

    private static List<string> SplitLines(string text)
    {
        // StringReader.ReadLine splits on \n, \r or \r\n and drops the terminators, so any
        // line-ending style yields the same lines.
        var list = new List<string>();
        using (var reader = new StringReader(text))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                list.Add(line);
            }
        }
        return list;
    }

    /// <summary>
    /// Splits on commas outside quotes and trims every field; quote characters delimit but are not
    /// stored, so Downward,"0.6,0.35",x gives Downward, 0.6,0.35 and x. A quoted field cannot span
    /// lines because lines are already split.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        if (line == null) return result;

        bool inQuotes = false;
        var sb = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // "" はエスケープされた "
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                result.Add(sb.ToString().Trim());
                sb.Length = 0;
                continue;
            }

            sb.Append(c);
        }

        // The last field is always added, so n commas outside quotes give n+1 fields and a
        // trailing comma gives an empty last field.
        result.Add(sb.ToString().Trim());
        return result;
    }

    private static Dictionary<string, int> BuildHeaderMap(List<string> header)
    {
        // Matching ignores case, so TIME or EnemyID still match; empty header cells are ignored
        // and, on duplicate names, the first column wins.
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < header.Count; i++)
        {
            string h = (header[i] ?? "").Trim();
            if (!string.IsNullOrEmpty(h) && !col.ContainsKey(h))
            {
                col.Add(h, i);
            }
        }
        return col;
    }

    /// <summary>
    /// A missing column, a row shorter than the header, or a blank cell all return false; the value
    /// is trimmed.
    /// </summary>
    private static bool TryGetString(List<string> fields, Dictionary<string, int> col, string name, out string value)
    {
        value = null;
        if (!col.TryGetValue(name, out int idx)) return false;
        if (idx < 0 || idx >= fields.Count) return false;
        value = (fields[idx] ?? "").Trim();
        return !string.IsNullOrEmpty(value);
    }

    private static string GetStringOrEmpty(List<string> fields, Dictionary<string, int> col, string name)
    {
        if (!col.TryGetValue(name, out int idx)) return "";
        if (idx < 0 || idx >= fields.Count) return "";
        return (fields[idx] ?? "").Trim();
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on any device locale; NaN and infinity are
    /// rejected so they cannot reach spawn times or positions.
    /// </summary>
    private static bool TryGetFloat(List<string> fields, Dictionary<string, int> col, string name, out float value)
    {
        value = 0f;
        if (!col.TryGetValue(name, out int idx)) return false;
        if (idx < 0 || idx >= fields.Count) return false;

        string s = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(s)) return false;

        if (!float.TryParse(s,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out value))
        {
            return false;
        }

        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// ok stays true when the value is only absent (no column, short row, blank cell) and the
    /// default is returned; ok becomes false only for text that is present but not a finite float.
    /// </summary>
    private static float GetFloatOrDefault(List<string> fields, Dictionary<string, int> col, string name, float defaultValue, out bool ok)
    {
        ok = true;

        if (!col.TryGetValue(name, out int idx))
        {
            return defaultValue;
        }
        if (idx < 0 || idx >= fields.Count)
        {
            return defaultValue;
        }

        string s = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(s))
        {
            return defaultValue;
        }

        if (!float.TryParse(s,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out float v))
        {
            ok = false;
            return defaultValue;
        }

        if (float.IsNaN(v) || float.IsInfinity(v))
        {
            ok = false;
            return defaultValue;
        }

        return v;
    }

    /// <summary>
    /// Same contract as GetFloatOrDefault, but absence gives null; NumberStyles.Integer allows a
    /// sign and surrounding spaces but no decimal point, so "10.0" or an out-of-range number sets
    /// ok false.
    /// </summary>
    private static int? GetIntOrNull(List<string> fields, Dictionary<string, int> col, string name, out bool ok)
    {
        ok = true; // あとから更新
        if (!col.TryGetValue(name, out int idx))
        {
            return null;
        }
        if (idx < 0 || idx >= fields.Count)
        {
            return null;
        }

        string raw = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        if (!int.TryParse(raw,
                             NumberStyles.Integer,
                             CultureInfo.InvariantCulture,
                             out int v))
        {
            ok = false;
            return null;
        }
        return v;
    }

    /// <summary>
    /// Same contract for finite floats, keeping null for absent values so optional overrides stay
    /// unset.
    /// </summary>
    private static float? GetFloatOrNull(List<string> fields, Dictionary<string, int> col, string name, out bool ok)
    {
        ok = true;
        if (!col.TryGetValue(name, out int idx))
        {
            return null;
        }
        if (idx < 0 || idx >= fields.Count)
        {
            return null;
        }

        string raw = (fields[idx] ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        if (!float.TryParse(raw,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out float v))
        {
            ok = false;
            return null;
        }

        if (float.IsNaN(v) || float.IsInfinity(v))
        {
            ok = false;
            return null;
        }

        return v;
    }
}
