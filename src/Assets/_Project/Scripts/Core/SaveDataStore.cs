/*
 * Keeps the whole save as one SaveData object, stored as JSON under a single PlayerPrefs key, with
 * a static in-memory cache that every accessor fills through EnsureLoaded before reading or
 * writing. Loading parses the JSON. On a version mismatch it replaces the save with defaults, and
 * if parsing fails it backs the text up under a timestamped key. With no usable JSON it builds
 * defaults, pulls values from older per-setting PlayerPrefs keys, and deletes those keys once the
 * new save is written. Setter helpers change the cache and call Save at once.
 * DeleteAllAndForgetCache raises a flag that turns both Save and EnsureLoaded into no-ops, and
 * nothing in this class lowers it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class SaveDataStore
{
    // =========================================================
    // Infra
    // =========================================================
    const string KeySaveJson = "GAME_SAVE_JSON";
    /// <summary>
    /// The backup key is this prefix followed by the current Unix time in seconds.
    /// </summary>
    const string KeyBrokenBackupPrefix = "GAME_SAVE_BROKEN_"; // 破損時の退避用（壊れたJSONを残しておく）

    /// <summary>
    /// A stored save whose version differs from this is thrown away and not migrated; see
    /// EnsureLoaded.
    /// </summary>
    const int CurrentVersion = 2;

    // ===== Legacy keys (for migration) =====
    const string LegacyKeyStoryDifficulty = "STORY_DIFFICULTY";
    const string LegacyKeySelectedPlayer = "SELECTED_PLAYER";
    const string LegacyKeyLanguage = "OPT_LANGUAGE";
    const string LegacyKeyBgm = "OPT_BGM";
    const string LegacyKeySe = "OPT_SE";
    const string LegacyKeyKeyPrefix = "OPT_KEY_"; // + Bind名
    const string LegacyKeyNormalClearCharPrefix = "CLEAR_NORMAL_CHAR_";
    const string LegacyKeyCgUnlockedPrefix = "CG_UNLOCKED_";

    // 既存のスコア保存キー名
    const string LegacyScoreStory = "SCORE_HISTORY_STORY_JSON";
    const string LegacyScoreEx = "SCORE_HISTORY_EX_JSON";
    const string LegacyScoreAll = "SCORE_HISTORY_JSON";

    /// <summary>
    /// The single live save object. Data and the score getters hand out this same instance, so
    /// edits made through them reach disk only on the next Save.
    /// </summary>
    static SaveData cached;
    /// <summary>
    /// Set true once cached holds a usable object. It is set before any Save made during loading,
    /// because Save calls EnsureLoaded and would otherwise re-enter the load.
    /// </summary>
    static bool loaded;
    /// <summary>
    /// Once DeleteAllAndForgetCache sets this, Save and EnsureLoaded return immediately, so the
    /// in-memory defaults are not written back over the wiped prefs.
    /// </summary>
    static bool deletionPending;

    // =========================================================
    // Bootstrap (auto load)
    // =========================================================
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Bootstrap()
    {
        // 起動時に読み込む
        // （ここで軽くロードしておくと、各所からのアクセスが安定します）
        EnsureLoaded();
    }

    // =========================================================
    // Public API (High-level)
    // =========================================================

    public static SaveData Data
    {
        get
        {
            EnsureLoaded();
            return cached;
        }
    }

    /// <summary>
    /// Stamps lastSavedUnixTime, writes the whole cache as one JSON string and flushes PlayerPrefs.
    /// It does nothing while deletion is pending.
    /// </summary>
    public static void Save()
    {
        if (deletionPending)
            return;

        EnsureLoaded();
        cached.lastSavedUnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        string json = JsonUtility.ToJson(cached);
        PlayerPrefs.SetString(KeySaveJson, json);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Replaces the cache with fresh defaults and writes them. Passing true also removes the old
    /// per-setting keys.
    /// </summary>
    public static void ResetToDefault(bool deleteLegacyKeys = false)
    {
        cached = SaveData.CreateDefault();
        loaded = true;
        Save();

        if (deleteLegacyKeys)
        {
            DeleteLegacyKeys();
        }
    }

    /// <summary>
    /// Wipes every PlayerPrefs key of the app and the Windows registry copies, then keeps defaults
    /// in memory only. The flag is raised first, so nothing this class does afterwards saves those
    /// defaults.
    /// </summary>
    public static void DeleteAllAndForgetCache()
    {
        deletionPending = true;

        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        DeleteWindowsPlayerPrefsRegistryKeys();

        cached = SaveData.CreateDefault();
        loaded = true;
    }

    /// <summary>
    /// Tries each distinct, non-blank pair of company and product names, from Application and from
    /// fixed fallbacks, under both the player and the editor registry paths. With two companies and
    /// two products, that is up to eight deletions.
    /// </summary>
    static void DeleteWindowsPlayerPrefsRegistryKeys()
    {
        // Editor PlayerPrefs keeps values under this registry location on Windows.
        var companies = new[] { Application.companyName, "Obsavia" };
        var products = new[] { Application.productName, "MagicalBreakRewrite" };

        foreach (var company in companies.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
        {
            foreach (var product in products.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            {
                DeleteRegistrySubKeyTree($@"Software\{company}\{product}");
                DeleteRegistrySubKeyTree($@"Software\Unity\UnityEditor\{company}\{product}");
            }
        }
    }

    /// <summary>
    /// Removes one HKCU subtree by running PowerShell Remove-Item. Any exception, such as
    /// powershell.exe not being found, is swallowed.
    /// </summary>
    static void DeleteRegistrySubKeyTree(string subKey)
    {
        try
        {
            // PowerShell single-quoted strings end at a straight or typographic single quote, so
            // each of these is doubled to keep the path literal.
            string literalPath = (@"HKCU:\" + subKey)
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
            string script = $"Remove-Item -LiteralPath '{literalPath}' -Recurse -Force -ErrorAction SilentlyContinue";
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no command-line quoting.
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -EncodedCommand " + encoded,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = System.Diagnostics.Process.Start(psi);
            // Waits at most five seconds. If the process takes longer, the method returns without
            // waiting further.
            process?.WaitForExit(5000);
        }
        catch
        {
            // Best-effort cleanup; Unity's in-memory cache is still cleared.
        }
    }

    /// <summary>
    /// Loads the cache once per session, in this order. It parses the stored JSON. On a version
    /// mismatch it drops the JSON and saves defaults without legacy migration. On a parse failure
    /// it backs the text up and falls through. With no usable JSON it builds defaults, migrates
    /// legacy keys, normalizes and saves.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (loaded)
            return;
        if (deletionPending)
            return;

        // 1) Try loading from JSON
        string json = PlayerPrefs.GetString(KeySaveJson, "");
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                cached = JsonUtility.FromJson<SaveData>(json);
                // A null result is sent to the backup path below, the same as a parse error.
                if (cached == null) throw new Exception("FromJson returned null.");

                // バージョン違い
                if (cached.version != CurrentVersion)
                {
                    // 今回はシンプルに、必要最低限のチェックだけ
                    PlayerPrefs.DeleteKey(KeySaveJson);
                    PlayerPrefs.Save();

                    // Legacy keys are not consulted here, unlike on the fresh-save path below.
                    cached = SaveData.CreateDefault();
                    loaded = true;
                    Save();
                    return;
                }

                // Brings the loaded lists and keybinds into canonical form before any accessor
                // uses them.
                Normalize(cached);
                loaded = true;
                return;
            }
            catch
            {
                // 破損：退避して初期化
                try
                {
                    // Any failure in the try block, including one inside Normalize, lands here.
                    // The raw text is kept under a timestamped key and the main key is removed, so
                    // the next load starts fresh instead of failing again.
                    string backupKey = KeyBrokenBackupPrefix + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    PlayerPrefs.SetString(backupKey, json);
                    PlayerPrefs.DeleteKey(KeySaveJson);
                    PlayerPrefs.Save();
                }
                catch
                {
                    // 退避失敗しても続行（ゲームが落ちないのを優先）
                }
            }
        }

        // ----- 新規作成 -----
        cached = SaveData.CreateDefault();
        // Marked loaded before Save, because Save calls EnsureLoaded and would re-enter this
        // method otherwise.
        loaded = true;

        // 旧キーからの移行（初回/JSON未保存のみ実行）
        bool migratedFromLegacy = MigrateFromLegacyKeys(cached);

        Normalize(cached);
        // The migrated values are written into the new save before their old keys are deleted.
        Save();

        // 移行した旧キーを消す
        if (migratedFromLegacy)
        {
            DeleteLegacyKeys();
        }
    }

    /// <summary>
    /// Repairs a deserialized save in place. It raises version to at least 1, replaces null
    /// sections and lists with empty ones, and sorts and de-duplicates the id lists, e.g. cleared
    /// [3, 1, 3] becomes [1, 3].
    /// </summary>
    static void Normalize(SaveData d)
    {
        d.version = Mathf.Max(d.version, 1);
        d.progress ??= new ProgressData();
        d.settings ??= new SettingsData();
        d.scoreHistory ??= new ScoreHistoryData();

        d.progress.clearedNormalCharacters ??= new List<int>();
        d.progress.clearedStoryCharactersAny ??= new List<int>();
        d.progress.cgUnlockedIndices ??= new List<int>();

        d.settings.keybinds ??= new List<KeybindData>();

        d.scoreHistory.storyEntries ??= new List<ScoreEntry>();
        d.scoreHistory.exEntries ??= new List<ScoreEntry>();

        // 重複除去・ソート（扱いを安定させる）
        d.progress.clearedNormalCharacters = d.progress.clearedNormalCharacters.Distinct().OrderBy(x => x).ToList();
        d.progress.clearedStoryCharactersAny = d.progress.clearedStoryCharactersAny.Distinct().OrderBy(x => x).ToList();
        d.progress.cgUnlockedIndices = d.progress.cgUnlockedIndices.Distinct().OrderBy(x => x).ToList();

        // keybinds も重複除去（bind でユニーク）
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kb in d.settings.keybinds)
        {
            if (kb == null || string.IsNullOrWhiteSpace(kb.bind)) continue;
            map[kb.bind] = kb.keyCode;
        }
        d.settings.keybinds = map.Select(kv => new KeybindData { bind = kv.Key, keyCode = kv.Value }).ToList();

        d.settings.inputBindingOverridesJson ??= "";
    }

    // =========================================================
    // Convenience Methods
    // =========================================================

    // ---- Progress ----
    public static bool IsCharacterClearedNormal(int characterId)
    {
        EnsureLoaded();
        return cached.progress.clearedNormalCharacters.Contains(characterId);
    }

    public static void MarkCharacterClearedNormal(int characterId)
    {
        EnsureLoaded();
        // A repeated id is not added again, though Save still runs.
        if (!cached.progress.clearedNormalCharacters.Contains(characterId))
            cached.progress.clearedNormalCharacters.Add(characterId);
        Save();
    }

    public static bool IsCharacterClearedStoryAny(int characterId)
    {
        EnsureLoaded();
        return cached.progress.clearedStoryCharactersAny.Contains(characterId);
    }

    public static void MarkCharacterClearedStoryAny(int characterId)
    {
        EnsureLoaded();
        if (!cached.progress.clearedStoryCharactersAny.Contains(characterId))
            cached.progress.clearedStoryCharactersAny.Add(characterId);
        Save();
    }

    public static bool IsExUnlocked()
    {
        EnsureLoaded();
        // EX counts as unlocked once any character has a normal clear.
        return cached.progress.clearedNormalCharacters.Count > 0;
    }

    public static bool IsCgUnlocked(int index)
    {
        EnsureLoaded();
        return cached.progress.cgUnlockedIndices.Contains(index);
    }

    /// <summary>
    /// Returns true only for a newly added index. An index that is already unlocked returns false
    /// without saving.
    /// </summary>
    public static bool UnlockCg(int index)
    {
        EnsureLoaded();
        if (cached.progress.cgUnlockedIndices.Contains(index))
            return false;

        cached.progress.cgUnlockedIndices.Add(index);
        Save();
        return true;
    }

    // ---- Settings ----
    public static int GetSelectedCharacterId()
    {
        EnsureLoaded();
        return cached.settings.selectedCharacterId;
    }

    public static void SetSelectedCharacterId(int id)
    {
        EnsureLoaded();
        cached.settings.selectedCharacterId = id;
        Save();
    }

    public static int GetStoryDifficultyRaw()
    {
        EnsureLoaded();
        return cached.settings.storyDifficultyRaw;
    }

    public static void SetStoryDifficultyRaw(int raw)
    {
        EnsureLoaded();
        // Anything but 0 is stored as 1, e.g. 5 → 1.
        cached.settings.storyDifficultyRaw = raw == 0 ? 0 : 1;
        Save();
    }

    public static float GetBgmVolume()
    {
        EnsureLoaded();
        // Clamped on read as well, so a stored value outside 0..1 still comes back within it.
        return Mathf.Clamp01(cached.settings.bgmVolume);
    }

    public static float GetSeVolume()
    {
        EnsureLoaded();
        return Mathf.Clamp01(cached.settings.seVolume);
    }

    public static void SetBgmVolume(float v)
    {
        EnsureLoaded();
        cached.settings.bgmVolume = Mathf.Clamp01(v);
        Save();
    }

    public static void SetSeVolume(float v)
    {
        EnsureLoaded();
        cached.settings.seVolume = Mathf.Clamp01(v);
        Save();
    }

    public static int GetLanguageRaw()
    {
        EnsureLoaded();
        return cached.settings.languageRaw;
    }

    public static void SetLanguageRaw(int raw)
    {
        EnsureLoaded();
        // Anything but 1 is stored as 0, e.g. 2 → 0.
        cached.settings.languageRaw = raw == 1 ? 1 : 0;
        Save();
    }

    // ---- Keybind (bind名→keyCode) ----
    public static bool TryGetKeybind(string bind, out int keyCode)
    {
        EnsureLoaded();
        // keyCode is 0 whenever the method returns false.
        keyCode = 0;
        if (string.IsNullOrWhiteSpace(bind)) return false;

        // Linear search with an ordinal, case-sensitive match.
        for (int i = 0; i < cached.settings.keybinds.Count; i++)
        {
            var kb = cached.settings.keybinds[i];
            if (kb != null && string.Equals(kb.bind, bind, StringComparison.Ordinal))
            {
                keyCode = kb.keyCode;
                return true;
            }
        }
        return false;
    }

    public static void SetKeybind(string bind, int keyCode)
    {
        EnsureLoaded();
        // Blank names are ignored without saving.
        if (string.IsNullOrWhiteSpace(bind)) return;

        for (int i = 0; i < cached.settings.keybinds.Count; i++)
        {
            var kb = cached.settings.keybinds[i];
            if (kb != null && string.Equals(kb.bind, bind, StringComparison.Ordinal))
            {
                kb.keyCode = keyCode;
                Save();
                return;
            }
        }

        // Unknown names are appended, so existing binds keep their positions.
        cached.settings.keybinds.Add(new KeybindData { bind = bind, keyCode = keyCode });
        Save();
    }

    // ---- Score ----
    public static List<ScoreEntry> GetStoryScores()
    {
        EnsureLoaded();
        // Returns the live list. Changes to it are persisted only by a later Save or
        // SetStoryScores.
        return cached.scoreHistory.storyEntries;
    }

    public static List<ScoreEntry> GetExScores()
    {
        EnsureLoaded();
        return cached.scoreHistory.exEntries;
    }

    public static void SetStoryScores(List<ScoreEntry> entries)
    {
        EnsureLoaded();
        // A null argument stores an empty list, keeping the non-null lists that Normalize sets up.
        cached.scoreHistory.storyEntries = entries ?? new List<ScoreEntry>();
        Save();
    }

    public static void SetExScores(List<ScoreEntry> entries)
    {
        EnsureLoaded();
        cached.scoreHistory.exEntries = entries ?? new List<ScoreEntry>();
        Save();
    }

    // =========================================================
    // Migration helpers
    // =========================================================

    static bool MigrateFromLegacyKeys(SaveData d)
    {
        // Becomes true when any legacy value was found, which tells EnsureLoaded to delete all
        // legacy keys afterwards.
        bool any = false;

        // 設定系
        if (PlayerPrefs.HasKey(LegacyKeyBgm))
        {
            // Clamped to 0..1, e.g. 1.4 → 1.
            d.settings.bgmVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(LegacyKeyBgm, 0.6f));
            any = true;
        }
        if (PlayerPrefs.HasKey(LegacyKeySe))
        {
            d.settings.seVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(LegacyKeySe, 0.6f));
            any = true;
        }
        if (PlayerPrefs.HasKey(LegacyKeyLanguage))
        {
            int raw = PlayerPrefs.GetInt(LegacyKeyLanguage, 0);
            d.settings.languageRaw = raw == 1 ? 1 : 0;
            any = true;
        }
        if (PlayerPrefs.HasKey(LegacyKeySelectedPlayer))
        {
            d.settings.selectedCharacterId = PlayerPrefs.GetInt(LegacyKeySelectedPlayer, 0);
            any = true;
        }
        if (PlayerPrefs.HasKey(LegacyKeyStoryDifficulty))
        {
            // Collapsed the same way as SetStoryDifficultyRaw: 0 stays 0 and anything else becomes
            // 1.
            d.settings.storyDifficultyRaw = PlayerPrefs.GetInt(LegacyKeyStoryDifficulty, 1) == 0 ? 0 : 1;
            any = true;
        }

        // keybinds（Bind名と一致している前提）
        // Bind は enum なので、存在する名前だけ拾う
        var bindNames = Enum.GetNames(typeof(OptionManager.Bind));
        foreach (var bind in bindNames)
        {
            string k = LegacyKeyKeyPrefix + bind;
            if (PlayerPrefs.HasKey(k))
            {
                int code = PlayerPrefs.GetInt(k, 0);
                d.settings.keybinds.Add(new KeybindData { bind = bind, keyCode = code });
                any = true;
            }
        }

        // 進行系（存在する分だけ）
        // 通常クリア（0,1）
        for (int ch = 0; ch <= 1; ch++)
        {
            // A missing key reads as 0, so only an explicit 1 counts. Characters 0 and 1 are
            // checked.
            int v = PlayerPrefs.GetInt(LegacyKeyNormalClearCharPrefix + ch, 0);
            if (v == 1)
            {
                d.progress.clearedNormalCharacters.Add(ch);
                any = true;
            }
        }

        // CG（0..9）
        for (int i = 0; i < 10; i++)
        {
            // The same rule applies to CG indexes 0 through 9.
            int v = PlayerPrefs.GetInt(LegacyKeyCgUnlockedPrefix + i, 0);
            if (v == 1)
            {
                d.progress.cgUnlockedIndices.Add(i);
                any = true;
            }
        }

        // スコア（既存キー形式に合わせた移行）
        bool scoreHistoryLoaded = TryMigrateScores(d);
        any |= scoreHistoryLoaded;

        return any;
    }

    /// <summary>
    /// Prefers the separate story and EX keys. The combined key is read only if neither of those
    /// parsed.
    /// </summary>
    static bool TryMigrateScores(SaveData d)
    {
        bool any = false;

        // 1) Most likely format: "{ entries: [ {unixTime, characterId, score} ] }"
        string storyJson = PlayerPrefs.GetString(LegacyScoreStory, "");
        if (!string.IsNullOrWhiteSpace(storyJson))
        {
            try
            {
                var wrap = JsonUtility.FromJson<LegacyScoreWrapperSimple>(storyJson);
                // A null wrapper or null list gives an empty list, which still counts as migrated.
                d.scoreHistory.storyEntries = wrap?.entries ?? new List<ScoreEntry>();
                any = true;
            }
            catch { }
        }

        string exJson = PlayerPrefs.GetString(LegacyScoreEx, "");
        if (!string.IsNullOrWhiteSpace(exJson))
        {
            try
            {
                var wrap = JsonUtility.FromJson<LegacyScoreWrapperSimple>(exJson);
                d.scoreHistory.exEntries = wrap?.entries ?? new List<ScoreEntry>();
                any = true;
            }
            catch { }
        }

        if (any)
            return true;

        // 2) Older unified format with mode/continued.
        // Continued rows are skipped; mode 1 goes to EX, everything else to story.
        string allJson = PlayerPrefs.GetString(LegacyScoreAll, "");
        if (string.IsNullOrWhiteSpace(allJson))
            return false;

        try
        {
            var wrap = JsonUtility.FromJson<LegacyScoreWrapper>(allJson);
            var entries = wrap?.entries ?? new List<LegacyScoreEntry>();

            var story = new List<ScoreEntry>();
            var ex = new List<ScoreEntry>();

            // Example: rows {mode 1}, {mode 0} and {mode 2, continued} yield one EX row and one
            // story row, and the continued row is dropped.
            foreach (var e in entries)
            {
                if (e == null || e.continued) { continue; }

                var se = new ScoreEntry { unixTime = e.unixTime, characterId = e.characterId, score = e.score };
                if (e.mode == 1) ex.Add(se);
                else story.Add(se);
            }

            // Both lists are replaced together, and only after the whole loop has run.
            d.scoreHistory.storyEntries = story;
            d.scoreHistory.exEntries = ex;
            return true;
        }
        catch
        {
            // A parse error leaves both lists as they were before this step.
            return false;
        }
    }

    /// <summary>
    /// Deletes every legacy key this class knows, whether or not it held a value, then flushes.
    /// </summary>
    static void DeleteLegacyKeys()
    {
        PlayerPrefs.DeleteKey(LegacyKeyBgm);
        PlayerPrefs.DeleteKey(LegacyKeySe);
        PlayerPrefs.DeleteKey(LegacyKeyLanguage);
        PlayerPrefs.DeleteKey(LegacyKeySelectedPlayer);
        PlayerPrefs.DeleteKey(LegacyKeyStoryDifficulty);

        var bindNames = Enum.GetNames(typeof(OptionManager.Bind));
        foreach (var bind in bindNames)
            PlayerPrefs.DeleteKey(LegacyKeyKeyPrefix + bind);

        for (int ch = 0; ch <= 1; ch++)
            PlayerPrefs.DeleteKey(LegacyKeyNormalClearCharPrefix + ch);

        for (int i = 0; i < 10; i++)
            PlayerPrefs.DeleteKey(LegacyKeyCgUnlockedPrefix + i);

        PlayerPrefs.DeleteKey(LegacyScoreStory);
        PlayerPrefs.DeleteKey(LegacyScoreEx);
        PlayerPrefs.DeleteKey(LegacyScoreAll);

        PlayerPrefs.Save();
    }

    // Legacy formats.
    [Serializable]
    sealed class LegacyScoreWrapper
    {
        public List<LegacyScoreEntry> entries = new();
    }
    [Serializable]
    sealed class LegacyScoreEntry
    {
        public long unixTime;
        public int characterId;
        public int score;
        /// <summary>
        /// 1 marks an EX row, and any other value a story row.
        /// </summary>
        public int mode;
        /// <summary>
        /// Rows with this set are skipped during migration.
        /// </summary>
        public bool continued;
    }
    [Serializable]
    sealed class LegacyScoreWrapperSimple
    {
        /// <summary>
        /// Entries already have the current ScoreEntry shape, so they are taken over as they are.
        /// </summary>
        public List<ScoreEntry> entries = new();
    }

    // =========================================================
    // Data Model
    // =========================================================
    [Serializable]
    public sealed class SaveData
    {
        /// <summary>
        /// Compared with CurrentVersion on load, and a mismatch discards the save.
        /// </summary>
        public int version = CurrentVersion;

        public long createdUnixTime;
        /// <summary>
        /// Set by Save just before each write.
        /// </summary>
        public long lastSavedUnixTime;

        public ProgressData progress = new ProgressData();
        public SettingsData settings = new SettingsData();
        public ScoreHistoryData scoreHistory = new ScoreHistoryData();

        /// <summary>
        /// Both timestamps start at the current Unix time in seconds.
        /// </summary>
        public static SaveData CreateDefault()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new SaveData
            {
                version = CurrentVersion,
                createdUnixTime = now,
                lastSavedUnixTime = now,
                progress = new ProgressData(),
                settings = SettingsData.CreateDefault(),
                scoreHistory = new ScoreHistoryData(),
            };
        }
    }

    [Serializable]
    public sealed class ProgressData
    {
        public List<int> clearedNormalCharacters = new List<int>();
        public List<int> clearedStoryCharactersAny = new List<int>();
        public List<int> cgUnlockedIndices = new List<int>();
    }

    [Serializable]
    public sealed class SettingsData
    {
        public float bgmVolume = 0.6f;
        public float seVolume = 0.6f;
        public int languageRaw = 0;          // 0 JP, 1 EN
        public int selectedCharacterId = 0;  // 0 Ichika, 1 Suu
        public int storyDifficultyRaw = 1;   // 0 Normal, 1 Hard

        public List<KeybindData> keybinds = new List<KeybindData>();

        /// <summary>
        /// Only defaulted to empty by Normalize; this class never parses it.
        /// </summary>
        public string inputBindingOverridesJson = "";

        /// <summary>
        /// Same values as the field initializers, with a fresh keybind list.
        /// </summary>
        public static SettingsData CreateDefault()
        {
            return new SettingsData
            {
                bgmVolume = 0.6f,
                seVolume = 0.6f,
                languageRaw = 0,
                selectedCharacterId = 0,
                storyDifficultyRaw = 1,
                keybinds = new List<KeybindData>(),
                inputBindingOverridesJson = "",
            };
        }
    }

    [Serializable]
    public sealed class KeybindData
    {
        /// <summary>
        /// Matched ordinally and case-sensitively, and unique after Normalize.
        /// </summary>
        public string bind;
        public int keyCode;
    }

    [Serializable]
    public sealed class ScoreHistoryData
    {
        public List<ScoreEntry> storyEntries = new List<ScoreEntry>(); // 通常・Story Hard・Story上スコア
        public List<ScoreEntry> exEntries = new List<ScoreEntry>();    // EX・Story EX別難易度
    }

    [Serializable]
    public sealed class ScoreEntry
    {
        /// <summary>
        /// Unix seconds, taken as they are from legacy rows during migration.
        /// </summary>
        public long unixTime;
        public int characterId;
        public int score;
    }
}
