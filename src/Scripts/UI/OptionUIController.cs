/*
 * Runs an options panel that is shown and hidden through a CanvasGroup and holds two volume
 * sliders in steps 0 to 5, two windowed-resolution buttons and a save-delete button. Awake finds
 * or adds the CanvasGroup, loads stored options, finds any unassigned texts and buttons by child
 * object name, attaches listeners, copies the stored volumes into the UI and starts hidden. Each
 * slider change is snapped to a step, shown as a percentage, turned into a 0..1 volume and saved
 * at once through OptionManager. A back press first tries to cancel a pending key rebind on a
 * child KeybindEntryUI and only then closes the panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OptionUIController : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;

    // 音量UI（0〜5 のステップ管理）
    [SerializeField] private Slider bgmSlider;
    [SerializeField] private Slider seSlider;
    [SerializeField] private TextMeshProUGUI bgmValueText;
    [SerializeField] private TextMeshProUGUI seValueText;

    // 解像度ボタン（任意で自動バインド）
    [SerializeField] private Button resolution1920x1080Button;
    [SerializeField] private Button resolution1280x720Button;

    private bool isOpen;
    private Button saveDeleteButton;

    public bool IsOpen => isOpen;

    private void Awake()
    {
        // Lookup order is this object, then its parents, then its children including inactive
        // ones; only when all three fail is a group added here, so SetOpen has something to drive.
        if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null) canvasGroup = GetComponentInParent<CanvasGroup>();
        if (canvasGroup == null) canvasGroup = GetComponentInChildren<CanvasGroup>(true);
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            Debug.LogWarning("[OptionUIController] CanvasGroup not found. Added CanvasGroup on controller object.");
        }

        // 起動時の設定ロード（サウンドに反映できる分もここで反映）
        OptionManager.Load();
        AudioBus.Apply();

        // Binding by name must come before hooking, because the hook methods only attach listeners
        // to buttons that are non-null at that moment.
        BindOptionalAudioValueTexts();
        BindOptionalResolutionButtons();
        BindSaveDeleteButton();

        HookSliderEvents();
        HookResolutionButtonEvents();

        // RefreshAudioUi uses SetValueWithoutNotify, so this sync does not fire OnBgmChanged or
        // OnSeChanged and does not trigger a save.
        RefreshAudioUi();
        SetOpen(false);
    }

    private void OnDestroy()
    {
        // Listeners attached in Awake are removed here so the sliders and buttons keep no
        // callbacks into a destroyed controller.
        UnhookSliderEvents();
        UnhookResolutionButtonEvents();

        if (saveDeleteButton != null)
            saveDeleteButton.onClick.RemoveListener(OnClickDeleteSaveData);
    }

    public void Open()
    {
        // 開き直した時にキー表示を最新化
        var entries = GetComponentsInChildren<KeybindEntryUI>(true);
        // Inactive entries are included, so keys on hidden tabs are refreshed too.
        foreach (var e in entries)
        {
            if (e == null) continue;
            e.Refresh();
        }

        RefreshAudioUi();
        SetOpen(true);
    }

    public void Close() => SetOpen(false);

    public void Toggle() => SetOpen(!isOpen);

    // ★戻る操作の処理
    public bool TryHandleBack()
    {
        // Returning false lets the caller handle back itself; true means the press was used,
        // either to cancel a rebind or to close.
        if (!isOpen) return false;

        // リバインド待機中はまず「リバインドキャンセル」を優先
        if (TryCancelActiveKeybindListen())
            return true;

        Close();
        return true;
    }

    // -------------------------
    // Sliders: 0〜5 のみ
    // -------------------------
    public void OnBgmChanged(float v)
    {
        // Example: a raw value of 3.6 rounds to 4, giving volume 0.8 and the text "80%"; a value
        // of 7 clamps to 5.
        int step = Mathf.Clamp(Mathf.RoundToInt(v), 0, 5);
        float volume01 = StepToVolume(step);

        // Writing the snapped step back without notifying keeps the slider on whole steps and does
        // not call this handler again.
        if (bgmSlider != null)
            bgmSlider.SetValueWithoutNotify(step);

        if (bgmValueText != null)
            bgmValueText.text = $"{step * 20}%";

        OptionManager.SetBgm(volume01);
        OptionManager.Save();
    }

    public void OnSeChanged(float v)
    {
        // Same flow as OnBgmChanged, but for sound effects.
        int step = Mathf.Clamp(Mathf.RoundToInt(v), 0, 5);
        float volume01 = StepToVolume(step);

        if (seSlider != null)
            seSlider.SetValueWithoutNotify(step);

        if (seValueText != null)
            seValueText.text = $"{step * 20}%";

        OptionManager.SetSe(volume01);
        OptionManager.Save();
    }

    // -------------------------
    // Resolution: 1280x720 or 1920x1080 を切替（ウィンドウモード）
    // -------------------------
    public void OnClickResolution1920x1080() => ApplyResolutionWindowed(1920, 1080);
    public void OnClickResolution1280x720() => ApplyResolutionWindowed(1280, 720);

    public void OnClickDeleteSaveData()
    {
        SaveDeleteConfirmDialog.Show();
    }

    // -------------------------
    // Internal
    // -------------------------

    private void HookSliderEvents()
    {
        if (bgmSlider != null)
        {
            // Removing before adding stops a second hook call from registering the same listener
            // twice.
            bgmSlider.onValueChanged.RemoveListener(OnBgmChanged);
            bgmSlider.onValueChanged.AddListener(OnBgmChanged);
        }

        if (seSlider != null)
        {
            seSlider.onValueChanged.RemoveListener(OnSeChanged);
            seSlider.onValueChanged.AddListener(OnSeChanged);
        }
    }

    private void UnhookSliderEvents()
    {
        if (bgmSlider != null) bgmSlider.onValueChanged.RemoveListener(OnBgmChanged);
        if (seSlider != null) seSlider.onValueChanged.RemoveListener(OnSeChanged);
    }

    private void HookResolutionButtonEvents()
    {
        if (resolution1920x1080Button != null)
        {
            resolution1920x1080Button.onClick.RemoveListener(OnClickResolution1920x1080);
            resolution1920x1080Button.onClick.AddListener(OnClickResolution1920x1080);
        }

        if (resolution1280x720Button != null)
        {
            resolution1280x720Button.onClick.RemoveListener(OnClickResolution1280x720);
            resolution1280x720Button.onClick.AddListener(OnClickResolution1280x720);
        }
    }

    private void UnhookResolutionButtonEvents()
    {
        if (resolution1920x1080Button != null) resolution1920x1080Button.onClick.RemoveListener(OnClickResolution1920x1080);
        if (resolution1280x720Button != null) resolution1280x720Button.onClick.RemoveListener(OnClickResolution1280x720);
    }

    private void RefreshAudioUi()
    {
        // Rounding ties go to the even integer, so a stored volume of 0.5 becomes 2.5, then step
        // 2, shown as "40%".
        int bgmStep = VolumeToStep(OptionManager.BgmVolume);
        int seStep = VolumeToStep(OptionManager.SeVolume);

        if (bgmSlider != null) bgmSlider.SetValueWithoutNotify(bgmStep);
        if (seSlider != null) seSlider.SetValueWithoutNotify(seStep);

        // もし OptionManager 側が他UIで値を変えていても、パーセント表示だけは現状に合わせる
        if (bgmValueText != null) bgmValueText.text = $"{bgmStep * 20}%";
        if (seValueText != null) seValueText.text = $"{seStep * 20}%";
    }

    private void BindOptionalAudioValueTexts()
    {
        // When both texts are assigned in the inspector, the child search is skipped.
        bool hasBgm = bgmValueText != null;
        bool hasSe = seValueText != null;
        if (hasBgm && hasSe)
            return;

        var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
        if (texts == null || texts.Length <= 0)
            return;

        for (int i = 0; i < texts.Length; i++)
        {
            var t = texts[i];
            if (t == null)
                continue;

            // The else-if lets one text object fill at most one slot; the first match in hierarchy
            // order wins.
            if (!hasBgm && t.gameObject.name == "Txt_BGM_Value")
            {
                bgmValueText = t;
                hasBgm = true;
            }
            else if (!hasSe && t.gameObject.name == "Txt_SE_Value")
            {
                seValueText = t;
                hasSe = true;
            }

            if (hasBgm && hasSe)
                return;
        }
    }

    private void BindOptionalResolutionButtons()
    {
        if (resolution1920x1080Button != null && resolution1280x720Button != null)
            return;

        var buttons = GetComponentsInChildren<Button>(true);
        if (buttons == null || buttons.Length <= 0)
            return;

        for (int i = 0; i < buttons.Length; i++)
        {
            var b = buttons[i];
            if (b == null)
                continue;

            string n = b.gameObject.name;
            // Two separate ifs, so both slots can be filled in one pass, each by its first name
            // match.
            if (resolution1920x1080Button == null && n == "Btn_19201080")
                resolution1920x1080Button = b;
            if (resolution1280x720Button == null && n == "Btn_1280720")
                resolution1280x720Button = b;

            if (resolution1920x1080Button != null && resolution1280x720Button != null)
                return;
        }
    }

    private void BindSaveDeleteButton()
    {
        // This search always runs because the button has no serialized field; if no child is named
        // Btn_SaveDelete the field stays null and OnDestroy skips it.
        var buttons = GetComponentsInChildren<Button>(true);
        if (buttons == null || buttons.Length <= 0)
            return;

        for (int i = 0; i < buttons.Length; i++)
        {
            var b = buttons[i];
            if (b == null)
                continue;

            if (b.gameObject.name != "Btn_SaveDelete")
                continue;

            saveDeleteButton = b;
            saveDeleteButton.onClick.RemoveListener(OnClickDeleteSaveData);
            saveDeleteButton.onClick.AddListener(OnClickDeleteSaveData);
            return;
        }
    }

    private bool TryCancelActiveKeybindListen()
    {
        var entries = GetComponentsInChildren<KeybindEntryUI>(true);
        // The loop stops at the first entry that reports a cancel, so a back press cancels at most
        // one rebind.
        foreach (var e in entries)
        {
            if (e == null) continue;
            if (e.TryCancelListen()) return true;
        }
        return false;
    }

    private static void ApplyResolutionWindowed(int width, int height)
    {
        // Max(1, …) keeps the size at least 1 pixel; the two fixed sizes passed in are not changed
        // by it.
        width = Mathf.Max(1, width);
        height = Mathf.Max(1, height);
        Screen.SetResolution(width, height, FullScreenMode.Windowed);
    }

    private static float StepToVolume(int step)
    {
        // Example: step 3 becomes 0.6; out-of-range steps are clamped first.
        step = Mathf.Clamp(step, 0, 5);
        return step / 5f; // 0..1 に正規化
    }

    private static int VolumeToStep(float volume01)
    {
        // Clamp01 runs first so a stored value such as 1.4 becomes 1 and maps to step 5.
        return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(volume01) * 5f), 0, 5);
    }

    private void SetOpen(bool open)
    {
        isOpen = open;

        if (canvasGroup == null)
        {
            Debug.LogError("[OptionUIController] CanvasGroup is null. Cannot open/close.");
            return;
        }

        // A hidden panel stays active but is fully transparent and neither takes input nor blocks
        // clicks to UI beneath it.
        canvasGroup.alpha = open ? 1f : 0f;
        canvasGroup.interactable = open;
        canvasGroup.blocksRaycasts = open;
    }
}
