using UnityEngine;

/// <summary>
/// 各ステージで必要な共通リソース（BGM / SE / 背景スプライト）を
/// 事前に Resources.Load しておくための軽量ウォームアップ。
///
/// 目的:
/// - 最初のフレームで大量アセットをフルパス解決しないようにする
/// </summary>
public static class StageResourcesWarmup
{
    private static bool commonWarmed;

    /// <summary>
    /// すべてのゲームシーンで最低限使われる汎用 SE をウォーム。
    /// </summary>
    public static void WarmupCommon()
    {
        if (commonWarmed)
            return;
        commonWarmed = true;

        // プレイヤー関連 SE（プレイヤー射撃 / 自機ボム）
        LoadAudio("SE/player_shot");
        LoadAudio("SE/player_bomb");

        // 共通 SE
        LoadAudio("SE/ok");
        LoadAudio("SE/cancel");
        LoadAudio("SE/pause");

        // 自機・敵まわりの SE
        LoadAudio("SE/player_death");
        LoadAudio("SE/enemy_death");

        // ボス関連 SE
        LoadAudio("SE/boss_break");
        LoadAudio("SE/boss_death");
        LoadAudio("SE/time_out");
        LoadAudio("SE/guard");
    }

    /// <summary>
    /// Story の各ステージ共通で使う BGM / 背景などをウォーム。
    /// 例:
    /// - BGM: BGM/stageN_road, BGM/stageN_boss
    /// - 背景: Background/bg_stageN_a, Background/bg_stageN_b, Background/bg_stageN, Background/bg_stage1
    /// </summary>
    public static void WarmupStoryStage(int stage)
    {
        WarmupCommon();

        int s = Mathf.Max(1, stage);

        // BGM
        LoadAudio($"BGM/stage{s}_road");
        LoadAudio($"BGM/stage{s}_boss");

        // 背景スプライト
        LoadSprite($"Background/bg_stage{s}_a");
        LoadSprite($"Background/bg_stage{s}_b");
        LoadSprite($"Background/bg_stage{s}");
        LoadSprite("Background/bg_stage1");

        // 背景マスク
        LoadSprite("Background/bg_mask_a");
        LoadSprite("Background/bg_mask_b");
    }

    /// <summary>
    /// StageEx（エクストラ面）で使うアセットをウォーム。
    /// BGM/stageex と Background/bg_ex*、Background/bg_stage1、背景マスクをロードする。
    /// </summary>
    public static void WarmupEx()
    {
        WarmupCommon();
        // Ex 専用BGM
        LoadAudio("BGM/stageex");

        // 専用背景
        LoadSprite("Background/bg_ex_a");
        LoadSprite("Background/bg_ex_b");
        LoadSprite("Background/bg_ex");
        LoadSprite("Background/bg_stage1");

        // 背景マスク
        LoadSprite("Background/bg_mask_a");
        LoadSprite("Background/bg_mask_b");
    }

    private static void LoadAudio(string resourcesPath)
    {
        if (string.IsNullOrWhiteSpace(resourcesPath))
            return;
        AudioClip _ = Resources.Load<AudioClip>(resourcesPath);
    }

    private static void LoadSprite(string resourcesPath)
    {
        if (string.IsNullOrWhiteSpace(resourcesPath))
            return;
        Sprite _ = Resources.Load<Sprite>(resourcesPath);
    }
}
