/*
 * Handles title menu button clicks. Start and an unlocked Ex open the character overlay, Score
 * opens the history panel, Easy and Normal only set the story difficulty and show a toast, and
 * Gallery and Exit go through the SceneLoader. References left unset in the Inspector are found in
 * the scene during Awake.
 */
using UnityEngine;

public class TitleMenuController : MonoBehaviour
{
    [SerializeField] private SceneLoader sceneLoader;
    [SerializeField] private ToastPresenter toast;

    private void Awake()
    {
        if (sceneLoader == null)
            sceneLoader = FindFirstObjectByType<SceneLoader>();
        if (toast == null)
            toast = FindFirstObjectByType<ToastPresenter>();
    }

    public void OnClickStart()
    {
        // Normal開始前に、キャラ選択オーバーレイを開く
        TitleCharacterSelectOverlay.OpenForStory();
    }

    /// <summary>
    /// ディフィカルティ変更（タイトルで確認用に残す）
    /// </summary>
    public void OnClickStartEasy()
    {
        RunContext.SetStoryDifficulty(RunContext.Difficulty.Easy);
        toast?.Enqueue("難易度：Easy", 1.2f);
    }

    public void OnClickStartNormal()
    {
        RunContext.SetStoryDifficulty(RunContext.Difficulty.Normal);
        toast?.Enqueue("難易度：Normal", 1.2f);
    }

    public void OnClickStartEx()
    {
        OnClickEx();
    }

    public void OnClickEx()
    {
        // When Ex is locked, only a 2.5-second toast appears and the overlay is not opened.
        if (!PlayerProgress.IsExUnlocked())
        {
            toast?.Enqueue("ExtraはNormalモードをクリアすると解放されます", 2.5f);
            return;
        }

        // ✅ Ex入口はオーバーレイを開くだけ（実際の開始はオーバーレイ側のExtraボタン）
        TitleCharacterSelectOverlay.OpenForEx();
    }

    public void OnClickGallery()
    {
        sceneLoader.LoadGallery();
    }

    public void OnClickScore()
    {
        ScoreHistoryRuntime.OpenFromTitle();
    }

    public void OnClickExit()
    {
        sceneLoader.Quit();
    }
}
