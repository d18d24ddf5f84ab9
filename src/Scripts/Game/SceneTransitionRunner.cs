using UnityEngine.SceneManagement;

/// <summary>
/// ゲーム → タイトルの遷移（クリア後 / ゲームオーバーの「タイトルへ」）。
/// ここが run の終わりなので、スコア履歴に記録する（Continue した run は ScoreHistoryStore 側で除外）。
/// </summary>
public static class SceneTransitionRunner
{
    public static void LoadTitleFromGame()
    {
        ScoreHistoryStore.AddCurrentRun(GameSession.Score);
        GameSession.ResetPortraitFlagsForTitle();
        SceneManager.LoadScene("TitleScene");
    }
}
