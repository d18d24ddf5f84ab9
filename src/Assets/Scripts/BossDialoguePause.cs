/*
 * Pause disables only the spell card and pattern controllers that are enabled, and Resume
 * re-enables exactly those, so a controller already off stays off.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 会話中のボス一時停止。弾幕・移動・スペルタイマーを進める制御（BossSpellCardController / BossPatternController）を止め、
/// <see cref="Resume"/> で止めたものだけを再開する。
/// </summary>
[DisallowMultipleComponent]
public class BossDialoguePause : MonoBehaviour
{
    private readonly List<MonoBehaviour> paused = new List<MonoBehaviour>();

    public void Pause()
    {
        foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
        {
            if (!(mb is BossSpellCardController) && !(mb is BossPatternController))
            {
                continue;
            }
            if (!mb.enabled)
            {
                continue;
            }

            mb.enabled = false;
            paused.Add(mb);
        }
    }

    public void Resume()
    {
        for (int i = 0; i < paused.Count; i++)
        {
            if (paused[i] != null)
            {
                paused[i].enabled = true;
            }
        }
        // Cleared so a second Resume does nothing.
        paused.Clear();
    }
}
