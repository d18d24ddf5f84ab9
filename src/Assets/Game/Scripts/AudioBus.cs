using UnityEngine;

/// <summary>
/// OptionManager の音量を AudioSource に反映する。
/// SE は SfxRuntime の AudioSource、それ以外の AudioSource（BGM）には BGM 音量。
/// </summary>
public static class AudioBus
{
    public static void Apply()
    {
        OptionManager.EnsureLoaded();
        AudioSource se = SfxRuntime.Source;

        foreach (var src in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (src == null)
                continue;
            src.volume = src == se ? OptionManager.SeVolume : OptionManager.BgmVolume;
        }
    }
}
