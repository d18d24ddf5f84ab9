/*
 * Runs the character and difficulty overlay opened from the title screen. Static entry points find
 * the scene instance, reload the saved character id and show the overlay. Awake fills unassigned
 * references by child name, rewires the buttons so only the code-added handlers fire, makes the
 * text children click-through, and starts hidden, with visibility held in the CanvasGroup. A
 * difficulty button saves the character, prepares RunContext for a Story or Ex run, hides the
 * overlay, and asks the SceneLoader to load the game with a fade. Extra stays dimmed and refused
 * until PlayerProgress reports Ex as unlocked.
 */
#nullable disable
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class TitleCharacterSelectOverlay : MonoBehaviour
{
    /// <summary>
    /// Set by the latest Awake and refilled by a scene search in Ensure and TryHandleBack when
    /// null; every static call goes through it.
    /// </summary>
    private static TitleCharacterSelectOverlay instance;

    [Header("Root")]
    [SerializeField] private CanvasGroup group;

    [Header("UI")]
    [SerializeField] private TextMeshProUGUI modeText;
    [SerializeField] private TextMeshProUGUI messageText; // 警告/案内
    [SerializeField] private Button aliceBtn;
    [SerializeField] private Button easyBtn;
    [SerializeField] private Button normalBtn;
    [SerializeField] private Button extraBtn;
    [SerializeField] private Button cancelBtn;

    /// <summary>
    /// Character id handed to PlayerSelectManager.Save and to RunContext. Ensure reloads it from
    /// the saved selection on each open, and the Alice button sets it to 0.
    /// </summary>
    private int selectedChar = 0;
    /// <summary>
    /// May stay null when no ToastPresenter is in the scene; every use goes through ?. so a missing
    /// one just skips the toast.
    /// </summary>
    private ToastPresenter toast;

    private void Awake()
    {
        instance = this;
        toast = FindFirstObjectByType<ToastPresenter>();

        if (group == null)
            group = GetComponentInChildren<CanvasGroup>(true);

        // 表示用テキスト（自動拾い）
        if (modeText == null)
        {
            var t = FindInChildren(transform, "ModeText");
            if (t != null) modeText = t.GetComponentInChildren<TextMeshProUGUI>(true);
        }
        if (messageText == null)
        {
            var t = FindInChildren(transform, "MessageText");
            if (t != null) messageText = t.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        // ボタン自動拾い
        if (aliceBtn == null) aliceBtn = FindButton("Btn_Alice");
        if (easyBtn == null) easyBtn = FindButton("Btn_Easy");
        if (normalBtn == null) normalBtn = FindButton("Btn_Normal");
        if (extraBtn == null) extraBtn = FindButton("Btn_Extra");
        if (cancelBtn == null) cancelBtn = FindButton("Btn_Cancel");

        // 多重登録防止：
        // UI Button側にPersistentリスナーが残っていると二重発火する
        WireButton(aliceBtn, OnClickAlice);
        WireButton(easyBtn, OnClickStartEasy);
        WireButton(normalBtn, OnClickStartNormal);
        WireButton(extraBtn, OnClickStartExtra);
        WireButton(cancelBtn, OnClickCancel);

        // ModeText は「表示専用」。Button化していると押下で onClick 2連発しやすい
        DisableClickOnIfButton("ModeText");
        DisableClickOnIfButton("MessageText");

        // Starts hidden; only OpenInternal shows the overlay again.
        SetVisible(false);
    }

    private void DisableClickOnIfButton(string name)
    {
        var t = FindInChildren(transform, name);
        if (t == null) return;

        var b = t.GetComponent<Button>();
        if (b != null)
        {
            b.interactable = false;
            b.enabled = false;
        }

        // テキストにRaycastが当たってイベントが飛ぶのを防ぐ
        var g = t.GetComponent<Graphic>();
        if (g != null) g.raycastTarget = false;
    }

    private static void WireButton(Button b, UnityEngine.Events.UnityAction action)
    {
        if (b == null || action == null) return;

        // ★Inspector/今回コード以外で追加された persistent を全部止める
        DisableAllPersistentListeners(b);

        // ★同一スクリプト多重登録対策（古いやつも消す）
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(action);
    }

    private static void DisableAllPersistentListeners(Button b)
    {
        if (b == null) return;
        var evt = b.onClick;
        if (evt == null) return;

        int count = evt.GetPersistentEventCount();
        for (int i = 0; i < count; i++)
        {
            evt.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
        }
    }

    /// <summary>
    /// Both static openers run the same steps: Ensure loads the saved selection into the instance,
    /// then the overlay is shown and refreshed.
    /// </summary>
    public static void OpenForStory()
    {
        Ensure();
        instance.OpenInternal();
    }

    public static void OpenForEx()
    {
        Ensure();
        instance.OpenInternal();
    }

    public static bool TryHandleBack()
    {
        // カスタム入力で null になるケースを回避
        if (instance == null)
            instance = UnityEngine.Object.FindFirstObjectByType<TitleCharacterSelectOverlay>();

        if (instance == null) return false;
        // A hidden overlay leaves back for the caller, so the result is true only when this call
        // actually closed it.
        if (!instance.IsVisible()) return false;
        instance.Hide();
        return true;
    }

    /// <summary>
    /// Looks up the scene instance only when the cached one is null. It copies the saved character
    /// id into selectedChar, so any choice made earlier in the overlay is replaced.
    /// </summary>
    private static void Ensure()
    {
        if (instance == null)
            instance = UnityEngine.Object.FindFirstObjectByType<TitleCharacterSelectOverlay>();

        if (instance == null)
        {
            Debug.LogError("[TitleCharacterSelectOverlay] TitleCharacterSelectOverlay not found in scene.");
            return;
        }

        PlayerSelectManager.Load();
        instance.selectedChar = PlayerSelectManager.SelectedId;
    }

    // =============================
    // open/close
    // =============================
    private void OpenInternal()
    {
        // Without a CanvasGroup the overlay cannot be shown, so the refresh is skipped as well.
        if (group == null) return;
        SetVisible(true);
        RefreshUI();
    }

    private void Hide()
    {
        if (group == null) return;
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        if (group == null) return;
        group.alpha = visible ? 1f : 0f;
        group.interactable = visible;
        group.blocksRaycasts = visible;
    }

    /// <summary>
    /// Visible if any of the three flags is set, the same rule as the score panel, so a partly
    /// shown group can still be closed by back.
    /// </summary>
    private bool IsVisible()
    {
        return group != null && (group.blocksRaycasts || group.interactable || group.alpha > 0.001f);
    }

    // =============================
    // UI
    // =============================
    private void RefreshUI()
    {
        // Ex文言は表示しない
        if (messageText != null) messageText.text = "";

        SetButtonHighlight(aliceBtn, true);

        // Extraの開放見た目だけ反映（中身セットはOnClickで）
        ApplyExtraUnlockState();
    }

    /// <summary>
    /// When Ex is locked, Extra cannot be clicked and is drawn at 0.6 alpha; unlocking restores
    /// both on the next refresh.
    /// </summary>
    private void ApplyExtraUnlockState()
    {
        bool unlocked = PlayerProgress.IsExUnlocked();

        if (extraBtn != null)
            extraBtn.interactable = unlocked;

        SetButtonHighlight(extraBtn, unlocked);
    }

    // =============================
    // onClick
    // =============================
    private void OnClickAlice()
    {
        selectedChar = 0;
        RefreshUI();
    }

    private void OnClickStartEasy()
    {
        StartStory(RunContext.Difficulty.Easy);
    }

    private void OnClickStartNormal()
    {
        StartStory(RunContext.Difficulty.Normal);
    }

    /// <summary>
    /// Unlock is checked again at click time. When locked, the notice goes to the message line and
    /// to a 2.5-second toast, and no run is prepared.
    /// </summary>
    private void OnClickStartExtra()
    {
        if (!PlayerProgress.IsExUnlocked())
        {
            SetMessage("ExtraはNormalモードをクリアすると解放されます");
            toast?.Enqueue("ExtraはNormalモードをクリアすると解放されます", 2.5f);
            return;
        }

        // Without a SceneLoader the method returns before saving or preparing anything, so the
        // overlay stays open.
        var loader = FindFirstObjectByType<SceneLoader>();
        if (loader == null) return;

        // EXモード開始準備
        PlayerSelectManager.Save(selectedChar);
        RunContext.PrepareExRun(selectedChar);

        Hide(); // フェードの暗転ブロック前にオーバーレイを消す（番兵が残ると見た目のフェードが止まって見える）

        // タイトル選択経由のフェード（暗転→シーン→オーバーレイが暗い時だけフェードイン）
        loader.LoadGameWithFadeFromTitle();
    }

    /// <summary>
    /// The difficulty is stored in RunContext before PrepareStoryRun is called, and the overlay is
    /// hidden before the fade load starts, as in the Extra path.
    /// </summary>
    private void StartStory(RunContext.Difficulty difficulty)
    {
        var loader = FindFirstObjectByType<SceneLoader>();
        if (loader == null) return;

        PlayerSelectManager.Save(selectedChar);
        RunContext.SetStoryDifficulty(difficulty);
        RunContext.PrepareStoryRun(selectedChar);

        Hide();
        loader.LoadGameWithFadeFromTitle();
    }

    private void OnClickCancel()
    {
        Hide();
    }

    // =============================
    // helpers
    // =============================
    private void SetMessage(string msg)
    {
        // A null message clears the text rather than leaving the old message.
        if (messageText != null) messageText.text = msg ?? "";
    }

    private Button FindButton(string name)
    {
        var t = FindInChildren(transform, name);
        return t == null ? null : t.GetComponent<Button>();
    }

    /// <summary>
    /// Overwrites the whole Image color: on gives opaque white, off gives white at 0.6 alpha.
    /// Buttons without an Image are left as they are.
    /// </summary>
    private static void SetButtonHighlight(Button b, bool on)
    {
        if (b == null) return;
        var img = b.GetComponent<Image>();
        if (img == null) return;

        // ざっくり強調
        img.color = on ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 1f, 1f, 0.6f);
    }

    /// <summary>
    /// Same rule as the score panel's search: depth-first, root included, first exact name match
    /// wins.
    /// </summary>
    private static Transform FindInChildren(Transform root, string name)
    {
        if (root == null) return null;
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var r = FindInChildren(root.GetChild(i), name);
            if (r != null) return r;
        }
        return null;
    }
}
