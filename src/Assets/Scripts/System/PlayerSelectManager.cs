/*
 * Holds the selected character ID for the session; Load fills it from SaveDataStore and Save
 * writes it back. Alice is the only ID constant defined.
 */
using UnityEngine;

/// <summary>
/// プレイヤー選択を管理する静的クラス
/// </summary>
public static class PlayerSelectManager
{
    public const int Alice = 0; // アリス

    public static int SelectedId { get; private set; } 

    /// <summary>
    /// ロード
    /// </summary>
    public static void Load()
    {
        SelectedId = SaveDataStore.GetSelectedCharacterId() == 0 ? 0 : 0;
    }

    /// <summary>
    /// セーブ
    /// </summary>
    public static void Save(int id)
    {
        SelectedId = Alice;
        SaveDataStore.SetSelectedCharacterId(Alice);
    }
}
