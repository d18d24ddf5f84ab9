/*
 * Drives the pause overlay, which doubles as the game-over screen. Update polls the pause key each
 * frame and toggles the overlay unless dialogue is active or an option panel is open; other
 * scripts call TryHandleBack, Resume, Retry, Quit, ShowGameOverUI and HideUI. SetPause is the one
 * place that writes isPaused, Time.timeScale and the CanvasGroup flags together. Pause and cancel
 * sounds come from static methods on an SfxRuntime type, found through reflection and cached.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PauseManager : MonoBehaviour
{
    [SerializeField] CanvasGroup pauseCanvas;
    // ポーズUIを最前面に出したいのでソート順を上げる
    [Tooltip("ポーズUIを最前面にするためのソート順（会話HUDより上に出す）")]
    [SerializeField] int pauseSortingOrder = 6001;
    [SerializeField] GameObject resumeButtonRoot;
    [SerializeField] GameOverManager gameOverManager;

    /// <summary>
    /// Only consulted by IsPauseUiOpen when pauseCanvas is not assigned.
    /// </summary>
    bool isPaused;
    /// <summary>
    /// Static, so the cached lookups are shared by every PauseManager instance.
    /// </summary>
    static MethodInfo cachedPlayPause;
    static MethodInfo cachedPlayCancel;

    void Awake()
    {
        if (gameOverManager == null)
        {
            gameOverManager = FindFirstObjectByType<GameOverManager>();
        }

        EnsurePauseCanvasOnTop();
        // Forces the unpaused state on load, which also resets Time.timeScale to 1.
        SetPause(false);
        SetResumeVisible(true);
    }

    void Update()
    {
        // ESCは「ポーズ起動」「ポーズ中は戻す」。オプションを開いている間はオプション側のESCに任せる。
        if (DialogueMode.IsActive)
        {
            return; // 会話中のESCはPauseを開かない（誤爆防止）
        }

        if (InputConfig.IsPauseDown())
        {
            if (IsOptionUiOpen())
            {
                return;
            }

            TogglePause();
        }
    }

    bool IsPauseUiOpen()
    {
        if (pauseCanvas != null)
        {
            // Any one leftover flag counts as open. For example, alpha 0.5 with raycasts off reads
            // as open, so the next toggle closes the overlay.
            return pauseCanvas.blocksRaycasts || pauseCanvas.interactable || pauseCanvas.alpha > 0.001f;
        }

        return isPaused;
    }

    static bool IsOptionUiOpen()
    {
        var option = FindFirstObjectByType<OptionUIController>();
        if (option == null)
        {
            return false;
        }

        var optionRootCanvasGroup = option.GetComponent<CanvasGroup>();
        // Searches the panel's own object first, then its parents, then its children, including
        // inactive ones.
        if (optionRootCanvasGroup == null) optionRootCanvasGroup = option.GetComponentInParent<CanvasGroup>();
        if (optionRootCanvasGroup == null) optionRootCanvasGroup = option.GetComponentInChildren<CanvasGroup>(true);
        // The panel counts as open only while its group blocks raycasts; alpha is not checked.
        return optionRootCanvasGroup != null && optionRootCanvasGroup.blocksRaycasts;
    }

    public void TogglePause()
    {
        if (GameState.IsGameOver) return;
        var toPause = !IsPauseUiOpen();
        // The resume button is restored on every toggle, so the overlay never stays in its
        // game-over layout after a normal pause.
        SetResumeVisible(true);
        TryPlayUiSfx(toPause ? "PlayPause" : "PlayCancel");
        SetPause(toPause);
    }

    public void Resume()
    {
        if (GameState.IsGameOver) return;
        SetPause(false);
    }

    public bool TryHandleBack()
    {
        if (GameState.IsGameOver)
        {
            return false;
        }

        if (DialogueMode.IsActive)
        {
            return false;
        }

        // オプションUIが開いている間はESCを奪わない（OptionUIRuntime側で閉じる）
        if (IsOptionUiOpen())
        {
            return false;
        }

        TogglePause();
        return true;
    }

    public void Retry()
    {
        SetPause(false);
        Time.timeScale = 1f;
        gameOverManager.RetryFromCheckpoint();
    }

    /// <summary>
    /// ゲーム終了。
    /// </summary>
    public void Quit()
    {
        SetPause(false);
        Application.Quit();
    }

    public void ShowGameOverUI()
    {
        SetResumeVisible(false);
        SetPause(true);
    }

    public void HideUI()
    {
        SetResumeVisible(true);
        SetPause(false);
    }

    void SetResumeVisible(bool visible)
    {
        if (resumeButtonRoot != null)
        {
            resumeButtonRoot.SetActive(visible);
        }
    }

    void SetPause(bool pause)
    {
        isPaused = pause;
        // A scale of 0 freezes scaled time and physics; unscaled time keeps running.
        Time.timeScale = pause ? 0f : 1f;

        if (pause)
        {
            // Re-applied on every pause so the overlay returns to the top if other UI was raised
            // above it since the last pause.
            EnsurePauseCanvasOnTop();
        }

        if (pauseCanvas != null)
        {
            pauseCanvas.alpha = pause ? 1f : 0f;
            pauseCanvas.interactable = pause;
            pauseCanvas.blocksRaycasts = pause;
        }
    }

    void EnsurePauseCanvasOnTop()
    {
        if (pauseCanvas == null)
        {
            return;
        }

        var canvas = pauseCanvas.GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = pauseCanvas.gameObject.AddComponent<Canvas>();
        }

        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = pauseSortingOrder;

        if (pauseCanvas.GetComponent<GraphicRaycaster>() == null)
        {
            pauseCanvas.gameObject.AddComponent<GraphicRaycaster>();
        }

        // The last sibling is drawn after the others under the same parent.
        pauseCanvas.transform.SetAsLastSibling();
    }

    static void TryPlayUiSfx(string methodName)
    {
        MethodInfo method = null;
        if (methodName == "PlayPause")
        {
            // A failed lookup stores null, so ??= retries the lookup on the next call.
            cachedPlayPause ??= ResolveSfxMethod("PlayPause");
            method = cachedPlayPause;
        }
        else if (methodName == "PlayCancel")
        {
            cachedPlayCancel ??= ResolveSfxMethod("PlayCancel");
            method = cachedPlayCancel;
        }

        if (method == null)
        {
            return;
        }

        try
        {
            // A null target and no arguments require a static, parameterless method; any exception
            // from the call is swallowed.
            method.Invoke(null, null);
        }
        catch
        {
            // SFX再生失敗でゲーム進行は止めない
        }
    }

    static MethodInfo ResolveSfxMethod(string name)
    {
        // The type is looked up by its bare name in this assembly only, so a namespaced or
        // external SfxRuntime is not found.
        var type = typeof(PauseManager).Assembly.GetType("SfxRuntime");
        if (type == null)
        {
            return null;
        }

        // Returns null when there is no public static method with that name, and TryPlayUiSfx then
        // plays nothing.
        return type.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
    }
}
