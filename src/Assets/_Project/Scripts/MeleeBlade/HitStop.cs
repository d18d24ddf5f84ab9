/*
 * Pauses the game for a real-time duration by zeroing Time.timeScale through one lazily created
 * runner that survives scene loads. Afterwards it restores the scale that was in effect before the
 * first of any overlapping stops. Zero or negative durations are ignored.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// ヒットストップ。実時間で短い間 Time.timeScale を 0 にし、元の値へ戻す。
/// 初回呼び出しで非表示の実行用オブジェクトを作る（シーンをまたいで残す）。
/// </summary>
public sealed class HitStop : MonoBehaviour
{
    static HitStop runner;

    Coroutine routine;
    float restoreTimeScale = 1f;

    public static void Do(float duration)
    {
        if (duration <= 0f)
            return;

        if (runner == null)
        {
            var go = new GameObject("HitStop");
            go.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(go);
            runner = go.AddComponent<HitStop>();
        }

        runner.Begin(duration);
    }

    void Begin(float duration)
    {
        // 停止中に重ねて呼ばれたら延長のみ（戻す値は停止前のもの）
        if (routine != null)
            StopCoroutine(routine);
        else
            restoreTimeScale = Time.timeScale;

        routine = StartCoroutine(CoStop(duration));
    }

    IEnumerator CoStop(float duration)
    {
        Time.timeScale = 0f;
        // Realtime wait, because a scaled wait would never finish while timeScale is 0.
        yield return new WaitForSecondsRealtime(duration);
        Time.timeScale = restoreTimeScale;
        routine = null;
    }
}
