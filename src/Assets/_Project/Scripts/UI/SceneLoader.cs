using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// タイトル / ギャラリーのシーン遷移と終了。
/// ゲーム開始は暗転してからシーンを読み、暗幕は StagePoolWarmup に引き継ぐ（事前生成のあとで明ける）。
/// </summary>
public class SceneLoader : MonoBehaviour
{
    private const float FadeSeconds = 0.2f;
    /// <summary>
    /// Set once and never cleared in this class, so the guard holds for the rest of this object's
    /// life.
    /// </summary>
    private bool loadingGame;

    public void LoadTitle()
    {
        SceneManager.LoadScene("TitleScene");
    }

    public void LoadGallery()
    {
        SceneManager.LoadScene("GalleryScene");
    }

    public void LoadGameWithFadeFromTitle()
    {
        if (loadingGame) return; // 暗転中の二度押しで暗幕を二枚作らない
        loadingGame = true;
        StartCoroutine(CoFadeAndLoadGame());
    }

    public void Quit()
    {
        Application.Quit();
    }

    private IEnumerator CoFadeAndLoadGame()
    {
        // 暗幕（シーンをまたいで残す）
        var root = new GameObject("__TitleToGameFade");
        // Kept across the load so the screen stays black while GameScene builds; StagePoolWarmup
        // takes it over afterwards.
        DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 32767 is the largest sorting order, so the black sheet draws over every other overlay
        // canvas.
        canvas.sortingOrder = 32767;
        var cg = root.AddComponent<CanvasGroup>();
        cg.alpha = 0f;
        // Clicks on the title UI are blocked from the first frame, while alpha is still near zero.
        cg.blocksRaycasts = true;

        var imgGo = new GameObject("Fade");
        imgGo.transform.SetParent(root.transform, false);
        var img = imgGo.AddComponent<Image>();
        img.color = Color.black;
        var rect = imgGo.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;

        StageBlackoutInputLock.Enter();
        // Unscaled time keeps the fade running even when timeScale is 0. At 60 fps the 0.2 s fade
        // takes about 12 frames.
        for (float t = 0f; t < FadeSeconds; t += Time.unscaledDeltaTime)
        {
            cg.alpha = t / FadeSeconds;
            yield return null;
        }
        // The loop exits just before t reaches FadeSeconds, so alpha is forced to fully opaque
        // here.
        cg.alpha = 1f;

        // Registered before LoadScene so the game scene finds the handoff already pending.
        StagePoolWarmup.RegisterTitleToGameBlackHandoff(root, cg);
        SceneManager.LoadScene("GameScene");
    }
}
