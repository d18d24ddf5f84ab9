/*
 * Makes sure one persistent runtime object exists before the first scene loads. Each frame it
 * checks the UI back input, and it closes the options UI whenever TitleScene becomes the active
 * scene. Open, Close and Toggle all go through EnsureController, which uses the cached controller
 * first, then one found in the scene, and otherwise loads the prefab from Resources and keeps it
 * across scene loads. A back press passes through a fixed chain of handlers, and the first handler
 * that accepts it ends the chain. The static fields are shared by all these paths.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public sealed class OptionUIRuntime : MonoBehaviour
{
    /// <summary>
    /// Path inside a Resources folder, passed to Resources.Load in EnsureController.
    /// </summary>
    const string PrefabPath = "Prefabs/UI/Option";
    /// <summary>
    /// Used only for the fallback canvas. It is below the 9000 of SaveDeleteConfirmDialog, so that
    /// dialog draws over the options.
    /// </summary>
    const int OptionSortingOrder = 6500;
    static OptionUIRuntime instance;
    static OptionUIController cachedController;
    static Canvas optionCanvas;

    /// <summary>
    /// Runs before the first scene loads. The instance check and the scene search stop a second
    /// persistent runtime from being created.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        if (instance != null)
        {
            return;
        }

        var existing = FindFirstObjectByType<OptionUIRuntime>();
        if (existing != null)
        {
            instance = existing;
            DontDestroyOnLoad(existing.gameObject);
            return;
        }

        var go = new GameObject("OptionUIRuntime");
        instance = go.AddComponent<OptionUIRuntime>();
        DontDestroyOnLoad(go);
    }

    void OnEnable()
    {
        // This subscription and the one removed in OnDisable form a pair, so a disabled runtime
        // gets no scene events.
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    void OnDisable()
    {
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
    }

    /// <summary>
    /// Entering TitleScene by any route closes the options and shows the fallback canvas again.
    /// </summary>
    static void OnActiveSceneChanged(Scene oldScene, Scene newScene)
    {
        if (newScene.name == "TitleScene")
        {
            PrepareForTitleScene();
        }
    }

    void Update()
    {
        if (InputConfig.IsUiBackDown())
        {
            HandleUiBack();
        }
    }

    public static void PrepareForTitleScene()
    {
        // Both steps do nothing if no controller or canvas has been created yet.
        cachedController?.Close();
        if (optionCanvas != null && !optionCanvas.gameObject.activeSelf)
        {
            optionCanvas.gameObject.SetActive(true);
        }
    }

    public static void Open()
    {
        EnsureController()?.Open();
    }

    public static void Close()
    {
        EnsureController()?.Close();
    }

    public static void Toggle()
    {
        EnsureController()?.Toggle();
    }

    /// <summary>
    /// Handlers are ordered from the topmost overlay down. For example, with the confirm dialog
    /// open over the options, one press closes only the dialog. The pause handler comes last and
    /// plays no sound here.
    /// </summary>
    static void HandleUiBack()
    {
        if (SaveDeleteConfirmDialog.TryCancelCurrent())
        {
            PlayBackSfx();
            return;
        }

        // Searches the scene on every press instead of using cachedController, so a controller
        // that was never opened through this class is still found.
        var option = FindFirstObjectByType<OptionUIController>();
        if (option != null && option.TryHandleBack())
        {
            PlayBackSfx();
            return;
        }

        if (TitleCharacterSelectOverlay.TryHandleBack())
        {
            PlayBackSfx();
            return;
        }

        if (ScoreHistoryRuntime.TryHandleBack())
        {
            PlayBackSfx();
            return;
        }

        var gm = FindFirstObjectByType<CGGalleryManager>();
        if (gm != null && gm.TryHandleBack())
        {
            PlayBackSfx();
            return;
        }

        // In the gallery, a press that no overlay has taken returns to the title.
        if (SceneManager.GetActiveScene().name == "GalleryScene")
        {
            PlayBackSfx();
            LoadTitleFromGallery();
            return;
        }

        var pause = FindFirstObjectByType<PauseManager>();
        if (pause != null)
        {
            pause.TryHandleBack();
        }
    }

    static void LoadTitleFromGallery()
    {
        var loader = FindFirstObjectByType<SceneLoader>();
        if (loader != null)
        {
            loader.LoadTitle();
            return;
        }

        // This path runs only when no SceneLoader exists. Time scale, game state and input lock
        // are reset before LoadScene, so the title does not start paused or locked.
        Time.timeScale = 1f;
        GameState.ResetForTitle();
        StageBlackoutInputLock.Reset();
        PrepareForTitleScene();
        GameSession.ResetPortraitFlagsForTitle();
        SceneManager.LoadScene("TitleScene");
    }

    static void PlayBackSfx()
    {
        SfxRuntime.PlayCancel();
    }

    static OptionUIController EnsureController()
    {
        // Unity's == treats a destroyed controller as null, which leads to a fresh lookup.
        if (cachedController != null)
        {
            return cachedController;
        }

        cachedController = FindFirstObjectByType<OptionUIController>();
        if (cachedController != null)
        {
            return cachedController;
        }

        var prefab = Resources.Load<GameObject>(PrefabPath);
        if (prefab == null)
        {
            Debug.LogError("[OptionUIRuntime] Option prefab not found. path=Resources/" + PrefabPath);
            return null;
        }

        var inst = Instantiate(prefab);
        inst.name = prefab.name;
        EnsureCanvasAndParent(inst.transform);
        // The controller may sit on the prefab root or on any child, including inactive ones.
        cachedController = inst.GetComponent<OptionUIController>();
        if (cachedController == null)
        {
            cachedController = inst.GetComponentInChildren<OptionUIController>(true);
        }

        if (cachedController == null)
        {
            Debug.LogError("[OptionUIRuntime] Option prefab has no OptionUIController.");
            return null;
        }

        return cachedController;
    }

    /// <summary>
    /// Keeps the options alive across scene loads. If an ancestor Canvas exists, the whole root is
    /// kept. If the prefab has its own Canvas, it keeps itself. Otherwise it is placed under one
    /// shared overlay canvas, created on first need.
    /// </summary>
    static void EnsureCanvasAndParent(Transform optionRoot)
    {
        if (optionRoot == null)
        {
            return;
        }

        if (optionRoot.GetComponentInParent<Canvas>() != null)
        {
            // DontDestroyOnLoad acts on root objects, so the root is passed.
            DontDestroyOnLoad(optionRoot.root.gameObject);
            return;
        }

        if (optionRoot.GetComponentInChildren<Canvas>(true) != null)
        {
            DontDestroyOnLoad(optionRoot.gameObject);
            return;
        }

        if (optionCanvas == null)
        {
            var canvasGo = new GameObject("OptionCanvas");
            optionCanvas = canvasGo.AddComponent<Canvas>();
            optionCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            optionCanvas.overrideSorting = true;
            optionCanvas.sortingOrder = OptionSortingOrder;
            var scaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 blends width and height matching against the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            DontDestroyOnLoad(canvasGo);
        }

        // Passing false keeps the prefab's local RectTransform layout under the new canvas.
        optionRoot.SetParent(optionCanvas.transform, false);
    }
}
