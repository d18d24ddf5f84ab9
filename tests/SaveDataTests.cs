/*
 * Exercises SaveDataStore against a throwaway PlayerPrefs folder: values round-trip through the
 * JSON save, saved lists are cleaned on load, legacy keys and score histories are migrated, and
 * broken or other-version saves are replaced by defaults. FreshPrefs points GAME_PREFS_DIR at a
 * new folder before reloading, and Restart reloads without moving it, so a restart reads exactly
 * what earlier steps wrote. SaveDataStore keeps its state in static fields, so ForgetStore resets
 * cached, loaded and deletionPending by reflection to force the next call to load again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>SaveDataStore: one JSON save under PlayerPrefs "GAME_SAVE_JSON", legacy keys migrated once, broken saves backed up.</summary>
public class SaveDataTests
{
    const string SaveKey = "GAME_SAVE_JSON";

    /// <summary>Fresh, empty PlayerPrefs folder and a SaveDataStore that has loaded nothing yet.</summary>
    static void FreshPrefs()
    {
        string dir = Path.Combine(Path.GetTempPath(), "savedata-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("GAME_PREFS_DIR", dir);
        PlayerPrefs.Reload();
        ForgetStore();
    }

    /// <summary>Like a restart of the game: the store and PlayerPrefs read the save file again.</summary>
    static void Restart()
    {
        PlayerPrefs.Reload();
        ForgetStore();
    }

    static void ForgetStore()
    {
        var t = typeof(SaveDataStore);
        const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
        t.GetField("cached", f).SetValue(null, null);
        t.GetField("loaded", f).SetValue(null, false);
        t.GetField("deletionPending", f).SetValue(null, false);
    }

    [Fact]
    public void ChangesAreSavedAndReadBackAfterRestart()
    {
        FreshPrefs();
        SaveDataStore.SetBgmVolume(0.25f);
        SaveDataStore.SetLanguageRaw(1);
        SaveDataStore.SetStoryDifficultyRaw(0);
        SaveDataStore.SetKeybind("Shot", (int)KeyCode.X);
        SaveDataStore.MarkCharacterClearedNormal(1);
        SaveDataStore.UnlockCg(4);
        // unixTime is a long, matching the 1700000000L read back below.
        SaveDataStore.SetExScores(new() { new SaveDataStore.ScoreEntry { unixTime = 1700000000, characterId = 1, score = 123456 } });

        Restart();
        Assert.True(PlayerPrefs.HasKey(SaveKey));
        Assert.Equal(0.25f, SaveDataStore.GetBgmVolume());
        Assert.Equal(1, SaveDataStore.GetLanguageRaw());
        Assert.Equal(0, SaveDataStore.GetStoryDifficultyRaw());
        Assert.True(SaveDataStore.TryGetKeybind("Shot", out int key));
        Assert.Equal((int)KeyCode.X, key);
        // Marking character 1 cleared on Normal is enough for IsExUnlocked to return true after
        // reload.
        Assert.True(SaveDataStore.IsExUnlocked());
        Assert.True(SaveDataStore.IsCgUnlocked(4));
        var e = Assert.Single(SaveDataStore.GetExScores());
        Assert.Equal((1700000000L, 1, 123456), (e.unixTime, e.characterId, e.score));
    }

    [Fact]
    public void SavedListsAreCleanedOnLoad()
    {
        FreshPrefs();
        // Raw JSON with an unsorted, duplicated CG list, a keybind with an empty name, two entries
        // for Bomb, and no bgmVolume or clearedNormalCharacters.
        PlayerPrefs.SetString(SaveKey,
            "{\"version\":2,\"progress\":{\"cgUnlockedIndices\":[5,1,5]}," +
            "\"settings\":{\"keybinds\":[{\"bind\":\"Bomb\",\"keyCode\":1},{\"bind\":\"\",\"keyCode\":2},{\"bind\":\"Bomb\",\"keyCode\":120}]}}");

        var d = SaveDataStore.Data;
        // Load sorts and dedupes the indices and turns a missing list into an empty one.
        // Empty-named binds are dropped, and for a repeated name the later entry, keyCode 120,
        // wins.
        Assert.Equal(new[] { 1, 5 }, d.progress.cgUnlockedIndices);
        Assert.Empty(d.progress.clearedNormalCharacters);
        var kb = Assert.Single(d.settings.keybinds);
        Assert.Equal(("Bomb", 120), (kb.bind, kb.keyCode));
        Assert.Equal(0.6f, d.settings.bgmVolume); // missing member keeps its default
    }

    [Fact]
    public void LegacyKeysAreMigratedOnceAndDeleted()
    {
        FreshPrefs();
        PlayerPrefs.SetFloat("OPT_BGM", 0.3f);
        PlayerPrefs.SetInt("OPT_LANGUAGE", 1);
        PlayerPrefs.SetInt("SELECTED_PLAYER", 1);
        PlayerPrefs.SetInt("STORY_DIFFICULTY", 0);
        PlayerPrefs.SetInt("OPT_KEY_Bomb", (int)KeyCode.C);
        PlayerPrefs.SetInt("CLEAR_NORMAL_CHAR_0", 1);
        PlayerPrefs.SetInt("CG_UNLOCKED_3", 1);
        PlayerPrefs.SetString("SCORE_HISTORY_JSON",
            "{\"entries\":[{\"unixTime\":10,\"characterId\":0,\"score\":500,\"mode\":0,\"continued\":false}," +
            "{\"unixTime\":11,\"characterId\":1,\"score\":900,\"mode\":1,\"continued\":false}," +
            "{\"unixTime\":12,\"characterId\":0,\"score\":999,\"mode\":0,\"continued\":true}]}");

        var s = SaveDataStore.Data.settings;
        Assert.Equal((0.3f, 1, 1, 0), (s.bgmVolume, s.languageRaw, s.selectedCharacterId, s.storyDifficultyRaw));
        Assert.True(SaveDataStore.TryGetKeybind("Bomb", out int key));
        Assert.Equal((int)KeyCode.C, key);
        Assert.True(SaveDataStore.IsCharacterClearedNormal(0));
        Assert.True(SaveDataStore.IsCgUnlocked(3));
        Assert.Equal(500, Assert.Single(SaveDataStore.GetStoryScores()).score); // the continued run is dropped
        Assert.Equal(900, Assert.Single(SaveDataStore.GetExScores()).score);
        // Each listed legacy key is deleted after migration; SELECTED_PLAYER, STORY_DIFFICULTY and
        // CG_UNLOCKED_3 are not checked here.
        Assert.DoesNotContain(new[] { "OPT_BGM", "OPT_LANGUAGE", "OPT_KEY_Bomb", "CLEAR_NORMAL_CHAR_0", "SCORE_HISTORY_JSON" }, PlayerPrefs.HasKey);

        // Once a JSON save exists, a legacy key that shows up again is not read.
        PlayerPrefs.SetFloat("OPT_BGM", 0.9f);
        Restart();
        // The migrated 0.3 from the JSON wins, and the new OPT_BGM is left in PlayerPrefs
        // untouched.
        Assert.Equal(0.3f, SaveDataStore.GetBgmVolume());
        Assert.True(PlayerPrefs.HasKey("OPT_BGM"));
    }

    [Fact]
    public void LegacyPerModeScoresWinOverTheUnifiedList()
    {
        FreshPrefs();
        // When both exist, the per-mode story list is used and the unified list's EX entry is
        // discarded, yet the unified key is still deleted.
        PlayerPrefs.SetString("SCORE_HISTORY_STORY_JSON", "{\"entries\":[{\"unixTime\":1,\"characterId\":0,\"score\":111}]}");
        PlayerPrefs.SetString("SCORE_HISTORY_JSON", "{\"entries\":[{\"unixTime\":2,\"characterId\":0,\"score\":222,\"mode\":1}]}");

        Assert.Equal(111, Assert.Single(SaveDataStore.GetStoryScores()).score);
        Assert.Empty(SaveDataStore.GetExScores());
        Assert.False(PlayerPrefs.HasKey("SCORE_HISTORY_JSON"));
    }

    [Fact]
    public void BrokenSaveIsBackedUpAndReplacedByDefaults()
    {
        FreshPrefs();
        const string broken = "{\"version\":2,\"settings\":{\"bgmVolume\":0.1";
        PlayerPrefs.SetString(SaveKey, broken);

        // The backup key carries a Unix-seconds stamp, so the load is bracketed by two clock
        // readings and exactly one key in that range must exist.
        long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var d = SaveDataStore.Data;
        long after = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Assert.Equal(0.6f, d.settings.bgmVolume);
        string backupKey = Enumerable.Range(0, (int)(after - before) + 1)
            .Select(i => "GAME_SAVE_BROKEN_" + (before + i))
            .Single(PlayerPrefs.HasKey);
        Assert.Equal(broken, PlayerPrefs.GetString(backupKey));
        // The main key is rewritten with defaults, so the broken 0.1 is gone, and after a restart
        // the default holds.
        Assert.DoesNotContain("0.1", PlayerPrefs.GetString(SaveKey));

        Restart();
        Assert.Equal(0.6f, SaveDataStore.GetBgmVolume());
    }

    [Fact]
    public void SaveOfAnotherVersionIsReplacedByDefaults()
    {
        FreshPrefs();
        // Version 1 is not the current 2, so its values are ignored rather than migrated, and the
        // key is rewritten as version 2.
        PlayerPrefs.SetString(SaveKey, "{\"version\":1,\"settings\":{\"bgmVolume\":0.1,\"languageRaw\":1}}");

        Assert.Equal(0.6f, SaveDataStore.GetBgmVolume());
        Assert.Equal(0, SaveDataStore.GetLanguageRaw());
        Assert.Contains("\"version\":2", PlayerPrefs.GetString(SaveKey));
    }
}
