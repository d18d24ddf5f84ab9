/*
 * Thin static facade that forwards per-character clear status and the EX unlock query to
 * SaveDataStore, holding no state of its own.
 */
using UnityEngine;

/// <summary>
/// プレイヤーの進行状況を管理する静的クラス
/// </summary>
public static class PlayerProgress
{
    /// <summary>
    /// 通常難易度クリア
    /// </summary>
    public static bool IsCharacterClearedNormal(int characterId) => SaveDataStore.IsCharacterClearedNormal(characterId);

    public static void MarkCharacterClearedNormal(int characterId) => SaveDataStore.MarkCharacterClearedNormal(characterId);

    public static bool IsExUnlocked() => SaveDataStore.IsExUnlocked();
}
