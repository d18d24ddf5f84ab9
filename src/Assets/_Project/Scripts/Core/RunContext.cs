/*
 * Stores static settings for the current run: mode, difficulty, selected character, Ex boss index
 * and whether the player has continued. PrepareStoryRun or PrepareExRun resets these at the start
 * of a run, with Story difficulty read from save data.
 */
using UnityEngine;

/// <summary>
/// 1回の run（Story / Ex）のモード・難易度・選択キャラ等を保持する。
/// </summary>
public static class RunContext
{
    public enum Mode
    {
        Story = 0,
        Ex = 1
    }

    public enum Difficulty
    {
        Easy = 0,
        Normal = 1,
        Ex = 2
    }

    public static Mode CurrentMode { get; private set; } = Mode.Story;

    public static Difficulty CurrentDifficulty { get; private set; } = Difficulty.Normal;

    public static int SelectedCharacterId { get; private set; } = 0;

    public static int ExBossIndex { get; private set; } = 1;

    public static bool HasContinued { get; private set; }

    /// <summary>Ex モードと Stage4 最終スペル中はプレイヤーのボムがボスに効かない。</summary>
    public static bool PlayerBombCanDamageBoss
    {
        get { return CurrentMode != Mode.Ex && !BossSpellCardController.IsStage4FinalSpellActive; }
    }

    public static void LoadStoryDifficulty()
    {
        // A saved value of 0 maps to Easy; any other value, including an unknown one, maps to
        // Normal.
        CurrentDifficulty = SaveDataStore.GetStoryDifficultyRaw() == 0 ? Difficulty.Easy : Difficulty.Normal;
    }

    /// <summary>Story は Easy / Normal のみ。それ以外は Normal に寄せて保存する。</summary>
    public static void SetStoryDifficulty(Difficulty d)
    {
        if (d != Difficulty.Easy && d != Difficulty.Normal)
            d = Difficulty.Normal;

        CurrentDifficulty = d;
        SaveDataStore.SetStoryDifficultyRaw(d == Difficulty.Easy ? 0 : 1);
    }

    public static void PrepareStoryRun(int characterId)
    {
        CurrentMode = Mode.Story;
        LoadStoryDifficulty();
        SelectedCharacterId = PlayerSelectManager.Alice;
        // Clearing HasContinued and resetting ExBossIndex to 1 means each new run starts from the
        // same state.
        HasContinued = false;
        ExBossIndex = 1;
    }

    public static void PrepareExRun(int characterId)
    {
        CurrentMode = Mode.Ex;
        CurrentDifficulty = Difficulty.Ex;
        SelectedCharacterId = PlayerSelectManager.Alice;
        HasContinued = false;
        ExBossIndex = 1;
    }

    public static void MarkContinued()
    {
        HasContinued = true;
    }

    public static void SetExBossIndex(int idx)
    {
        // Example: 0 becomes 1 and 7 becomes 5, so the index stays within 1..5.
        ExBossIndex = Mathf.Clamp(idx, 1, 5);
    }
}
