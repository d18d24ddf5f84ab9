/*
 * Keeps audio volumes in static properties and reads key bindings from SaveDataStore. Load copies
 * the volumes from the store. SetBgm and SetSe change them only in memory and push them through
 * AudioBus.Apply, and only Save writes them back. Each key lookup reads the stored keybind list
 * and falls back to built-in defaults when no entry exists. EnsureLoaded guards reads and writes,
 * and ForgetRuntimeCache resets the cache so the next access loads again.
 */
using UnityEngine;

/// <summary>
/// 音量・キー配置の管理。
/// セーブファイル（ユーザーデータフォルダ）に永続化。
/// </summary>
public static class OptionManager
{
    /// <summary>
    /// Defaults used until Load runs; ForgetRuntimeCache restores these same values.
    /// </summary>
    public static float BgmVolume { get; private set; } = 0.6f;
    public static float SeVolume  { get; private set; } = 0.6f;

    public enum Bind
    {
        Shot,
        Bomb,
        Focus,
        Pause,
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight,
    }
    /// <summary>
    /// False until Load runs. ForgetRuntimeCache clears it so EnsureLoaded reloads on the next use.
    /// </summary>
    private static bool loaded;

    public static void Load()
    {
        BgmVolume = SaveDataStore.GetBgmVolume();
        SeVolume = SaveDataStore.GetSeVolume();
        loaded = true;
    }

    public static void Save()
    {
        EnsureLoaded();
        // Clamped again because Load copies the stored values without clamping, while only SetBgm
        // and SetSe clamp.
        SaveDataStore.Data.settings.bgmVolume = Mathf.Clamp01(BgmVolume);
        SaveDataStore.Data.settings.seVolume = Mathf.Clamp01(SeVolume);
        SaveDataStore.Save();
    }

    public static void EnsureLoaded()
    {
        if (!loaded) Load();
    }

    public static void ForgetRuntimeCache()
    {
        // 現在ログイン中ユーザーのファイルから再ロードできるよう、キャッシュだけ破棄
        BgmVolume = 0.6f;
        SeVolume = 0.6f;
        loaded   = false;
    }

    public static void SetBgm(float v)
    {
        BgmVolume = Mathf.Clamp01(v);
        AudioBus.Apply();
    }

    public static void SetSe(float v)
    {
        SeVolume = Mathf.Clamp01(v);
        AudioBus.Apply();
    }

    public static KeyCode GetKey(Bind bind)
    {
        EnsureLoaded();

        KeyCode fallback = GetDefaultKey(bind);
        // Stored entries are keyed by the enum name string, e.g. "Shot". The stored int is cast to
        // KeyCode without a range check.
        if (SaveDataStore.TryGetKeybind(bind.ToString(), out int keyCode))
            return (KeyCode)keyCode;

        return fallback;
    }

    private static KeyCode GetDefaultKey(Bind bind)
    {
        switch (bind)
        {
            case Bind.Shot: return KeyCode.Z;
            case Bind.Bomb: return KeyCode.X;
            case Bind.Focus: return KeyCode.LeftShift;
            case Bind.Pause: return KeyCode.Space;
            case Bind.MoveUp: return KeyCode.UpArrow;
            case Bind.MoveDown: return KeyCode.DownArrow;
            case Bind.MoveLeft: return KeyCode.LeftArrow;
            case Bind.MoveRight: return KeyCode.RightArrow;
            default: return KeyCode.None;
        }
    }

    public static void SetKey(Bind bind, KeyCode key, bool save = true)
    {
        EnsureLoaded();

        // Removing every entry with the same name before adding one keeps at most one binding per
        // action. Null entries are skipped rather than matched.
        SaveDataStore.Data.settings.keybinds.RemoveAll(x => x != null && x.bind == bind.ToString());
        SaveDataStore.Data.settings.keybinds.Add(new SaveDataStore.KeybindData
        {
            bind = bind.ToString(),
            keyCode = (int)key,
        });

        // Passing false lets several SetKey calls be batched, with a single save afterwards.
        if (save)
            SaveDataStore.Save();
    }
}
