/*
 * When the flag is set, skips the normal start flow at play time. It waits one frame, sets up a
 * Story run, then tells the scene's StageManager to restart at the chosen stage and checkpoint.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// debug用自動開始。
/// 1フレーム待ってから Story の run を準備し、StageManager でチェックポイントから開始する。
/// </summary>
public sealed class DebugStart : MonoBehaviour
{
    [Header("Debug Start")]
    [Tooltip("Play開始時に自動でチェックポイント開始するか")]
    [SerializeField] private bool enableDebugStart = false;

    [Tooltip("開始するステージ番号（Story: 1..）")]
    [SerializeField] private int startStage;

    public enum StartPoint
    {
        Waves,   // 道中から
        Boss     // ボスから
    }

    [Tooltip("道中(Waves) or ボス(Boss) から開始")]
    [SerializeField] private StartPoint startPoint = StartPoint.Waves;

    private IEnumerator Start()
    {
        if (!enableDebugStart)
            yield break;

        yield return null; // 1frame待って他の初期化を挟む

        // Runs before the StageManager lookup, so difficulty and run flags are already set when
        // the restart begins.
        RunContext.PrepareStoryRun(0);

        var sm = FindFirstObjectByType<StageManager>();
        if (sm == null)
        {
            Debug.LogError("[DebugStart] StageManager not found.");
            yield break;
        }

        // Stage numbers below 1 are raised to 1, so the serialized default of 0 starts stage 1.
        int stage = Mathf.Max(1, startStage);

        var cp = (startPoint == StartPoint.Waves)
            ? CheckpointManager.Checkpoint.Waves
            : CheckpointManager.Checkpoint.Boss;

        sm.RestartFromCheckpoint(stage, cp);
    }
}
