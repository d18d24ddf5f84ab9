/*
 * Tracks where a run stands: the stage, the checkpoint within it, and the EX boss index. Each run
 * starts with one of the two reset methods, and Set and SetExBossIndex then move it forward.
 */
using UnityEngine;

public class CheckpointManager : MonoBehaviour
{
    public enum Checkpoint { StageIntro, Waves, Boss }

    public int CurrentStage { get; private set; } = 1;
    public Checkpoint Current { get; private set; } = Checkpoint.StageIntro;

    // EX は「選んだ Boss 番号」が最初のチェックポイント。
    // RunContext.ExBossIndex（1〜5）に合わせて持つ。
    public int CurrentExBossIndex { get; private set; } = 1;

    public void ResetForNewStoryRun(int startStage = 1)
    {
        // A start stage of 0 or below becomes 1, e.g. -2 → 1.
        CurrentStage = Mathf.Max(1, startStage);
        Current = Checkpoint.StageIntro;
        CurrentExBossIndex = 1;
    }

    public void ResetForNewExRun()
    {
        CurrentStage = 0; // Stage0は未使用（EXでは未開始の意味で0）
        Current = Checkpoint.StageIntro; // 表示用の初期値
        CurrentExBossIndex = 1;
    }

    public void Set(int stage, Checkpoint cp)
    {
        CurrentStage = stage;
        Current = cp;
    }

    public void SetExBossIndex(int bossIndex)
    {
        // Out-of-range indexes are pulled into 1..5, e.g. 7 → 5 and 0 → 1.
        CurrentExBossIndex = Mathf.Clamp(bossIndex, 1, 5);
    }
}
