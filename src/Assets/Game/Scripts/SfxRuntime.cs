/*
 * Play drops empty paths, skips calls that come within minInterval of the last play of the same
 * path, loads and caches the clip, records the time, then plays it once on the shared source. The
 * source is made on first use, kept across scene loads, and on creation passed through
 * AudioBus.Apply so it takes the SE volume.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 効果音の再生。Resources "SE/…" のクリップを、シーンをまたいで残す1つの AudioSource で鳴らす。
/// 音量は OptionManager の SE 音量（AudioBus が AudioSource.volume に反映）× 呼び出し側の volume。
/// 同じパスは minInterval 秒（実時間）以内に重ねて鳴らさない。
/// </summary>
public static class SfxRuntime
{
    static AudioSource source;
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Keyed by path. For example, with minInterval 0.05, plays at 1.00 and 1.03 give only the
    /// first; 1.06 plays again.
    /// </summary>
    static readonly Dictionary<string, float> lastPlayTime = new Dictionary<string, float>();

    /// <summary>SE 用 AudioSource（まだ作っていなければ null）。AudioBus が音量を反映する。</summary>
    public static AudioSource Source => source;

    public static void PlayOk() => Play("SE/ok", 1f, 1f, 0f);
    public static void PlayCancel() => Play("SE/cancel", 1f, 1f, 0f);
    public static void PlayPause() => Play("SE/pause", 1f, 1f, 0f);
    public static void PlayEnemyDeath() => Play("SE/enemy_death", 1f, 1f, 0.05f);
    public static void PlayTimeOut() => Play("SE/time_out", 1f, 1f, 0f);
    public static void PlayBossBreak() => Play("SE/boss_break", 1f, 1f, 0f);
    public static void PlayBossDeath() => Play("SE/boss_death", 1f, 1f, 0f);
    public static void PlayPlayerDeath() => Play("SE/player_death", 1f, 1f, 0f);
    public static void PlayPlayerShot() => Play("SE/player_shot", 0.5f, 1f, 0.05f);

    public static void Play(string path, float volume, float pitch, float minInterval)
    {
        if (string.IsNullOrEmpty(path))
            return;

        float now = Time.unscaledTime;
        // A minInterval of 0 or less never skips; Time.unscaledTime keeps counting when timeScale
        // is 0.
        if (minInterval > 0f && lastPlayTime.TryGetValue(path, out float last) && now - last < minInterval)
            return;

        // A path whose clip fails to load is not cached, so it is tried again on each call.
        if (!clips.TryGetValue(path, out AudioClip clip) || clip == null)
        {
            clip = Resources.Load<AudioClip>(path);
            if (clip == null)
                return;
            clips[path] = clip;
        }

        // Written only once the clip is found, so a missing clip never starts the interval.
        lastPlayTime[path] = now;
        AudioSource src = EnsureSource();
        // The pitch is set on the one shared source, so it stays set for later plays.
        src.pitch = pitch;
        // The volume is clamped, so 1.5 plays at 1.
        src.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    static AudioSource EnsureSource()
    {
        if (source != null)
            return source;

        var go = new GameObject("SfxRuntime");
        Object.DontDestroyOnLoad(go);
        source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // Called after source is assigned, so AudioBus sees this source as Source and gives it the
        // SE volume, not the BGM one.
        AudioBus.Apply();
        return source;
    }
}
