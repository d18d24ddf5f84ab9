/*
 * Holds the run's lives, bombs, score, graze count, skill gauge and stage as static state that
 * lasts across scene loads. It raises events so the HUD and other listeners can react. Every
 * mutator that changes a displayed value ends by raising OnChanged, and bomb use and life loss
 * also raise their own events. StartNewRun sets everything up at the start of a run, and
 * ResetForCheckpointRetry refills it for a continue without touching the stage.
 */
using System;
using UnityEngine;

/// <summary>
/// Alice Nightmareゲームセッション中のみ保持（Play→GameOverまで）。
/// - 起動時のみHP/Bombをリセット
/// </summary>
public static class GameSession
{
    /// <summary>Lives / Bombs / Score / Skill ゲージ等が変わったとき購読可（HUD 更新用）。</summary>
    public static event Action OnChanged;
    public static event Action OnBombUsed;
    public static event Action OnSkillUsed;
    public static event Action OnLifeLost;
    public static void StartNewRun(int startStage = 1, int lives = 3, int bombs = 2)
    {
        CurrentStage = startStage;

        LivesMax = lives;
        Lives = lives;

        BombsMax = bombs;
        Bombs = bombs;

        SkillGauge01 = 1f;

        Score = 0;
        GrazeCount = 0;

        AliceDamagedPortrait = false;
        OnChanged?.Invoke();
    }

    public static void SetLives(int lives)
    {
        // No clamping is done: the value is stored as given, even if negative or above LivesMax.
        Lives = lives;
        OnChanged?.Invoke();
    }

    public static void SetBombs(int bombs)
    {
        Bombs = bombs;
        OnChanged?.Invoke();
    }

    public static void AddLives(int delta)
    {
        if (delta == 0) return;
        Lives += delta;
        OnChanged?.Invoke();
    }

    /// <summary>チェックポイント／Restart でゲーム内ステージ番号だけ合わせる（HP・道中ステートは触らない）。</summary>
    public static void SetStage(int stage)
    {
        CurrentStage = stage;
        OnChanged?.Invoke();
    }

    /// <summary>ゲームオーバー → Continue: 次のステージ開始と同等の HP / ボム（道中の仕切りはしない）。</summary>
    public static void ResetForCheckpointRetry()
    {
        // Score and graze count are cleared too, while CurrentStage and the damaged-portrait flag
        // are kept.
        Lives = LivesMax;
        Bombs = BombsMax;
        SkillGauge01 = 1f;
        Score = 0;
        GrazeCount = 0;
        OnChanged?.Invoke();
    }

    public static void AddScore(int value)
    {
        if (value <= 0) return;
        Score += value;
        OnChanged?.Invoke();
    }

    public static void AddGraze(int scorePerGraze)
    {
        // The graze is counted even when scorePerGraze is zero or negative; only the score part is
        // skipped.
        GrazeCount++;
        if (scorePerGraze > 0) Score += scorePerGraze;
        OnChanged?.Invoke();
    }

    public static void SetSkillGauge01(float v)
    {
        if (v < 0f) v = 0f;
        if (v > 1f) v = 1f;
        SkillGauge01 = v;
        OnChanged?.Invoke();
    }

    public static void RefillBombs()
    {
        Bombs = BombsMax;
        OnChanged?.Invoke();
    }

    /// <summary>成功時だけボム残数を1減らす。</summary>
    public static bool ConsumeBomb()
    {
        if (Bombs <= 0) return false;
        Bombs--;
        // OnBombUsed fires before OnChanged, so bomb listeners run before the HUD sees the new
        // count.
        OnBombUsed?.Invoke();
        OnChanged?.Invoke();
        return true;
    }

    public static bool TryConsumeLife()
    {
        if (Lives <= 0) return false;
        Lives--;
        // The flag stays set until StartNewRun or ResetPortraitFlagsForTitle clears it.
        AliceDamagedPortrait = true;
        OnLifeLost?.Invoke();
        OnChanged?.Invoke();
        return true;
    }

    public static void NotifySkillUsed()
    {
        // Only OnSkillUsed fires here; the gauge itself is changed through SetSkillGauge01.
        OnSkillUsed?.Invoke();
    }

    public static void ResetPortraitFlagsForTitle()
    {
        AliceDamagedPortrait = false;
    }

    // --- State ---
    public static int CurrentStage { get; private set; } = 1;

    public static int LivesMax { get; private set; } = 3;
    public static int Lives    { get; private set; } = 3;

    public static int BombsMax { get; private set; } = 2;
    public static int Bombs    { get; private set; } = 2;

    /// <summary>0〜1（ゲージ1本分）。</summary>
    public static float SkillGauge01 { get; private set; } = 1f;

    public static int Score { get; private set; } = 0;

    public static int GrazeCount { get; private set; } = 0;

    /// <summary>Alice personality: damaged flag (cleared when returning to title).</summary>
    public static bool AliceDamagedPortrait { get; private set; } = false;
}
