/*
 * Builds and drives a screen-space dialogue overlay: a portrait image found in the scene plus one
 * text bubble per side, boss on the left and any other speaker on the right. Every public method
 * calls EnsureUI first, so callers may use them before Awake, and the canvas and bubbles are
 * created only once, under this object. Awake builds the UI, applies the font and hides
 * everything. ShowLine then shows one bubble at a reduced starting scale, leaving its growth to
 * the caller through GetActiveBubble and BubblePopSeconds.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 東方風会話表示: ボス立ち絵 + ボス（左下）/アリス（右下）に吹き出し表示（各1つ）。
/// 再生制御は TouhouDialogueRunner が担当。
/// </summary>
public class TouhouDialogueHud : MonoBehaviour
{
    [Header("Font (TMP)")]
    [Tooltip("吹き出し用フォント（日本語対応のTMP Font Asset推奨）。未指定ならResources/Fonts/DialogueFontを探す。")]
    [SerializeField]
    private TMP_FontAsset dialogueFont;
    [Tooltip("未指定時に読むTMP Font Asset（Resourcesパス、拡張子なし）")]
    [SerializeField]
    private string dialogueFontResourcesPath = "Fonts/DialogueFont";

    [Header("Runtime UI (auto-created)")]
    [SerializeField] private Canvas canvas;
    /// <summary>
    /// Taken from the Inspector or, if empty, looked up by bossPortraitFindPath on every EnsureUI
    /// call until found; each use is null-checked because the lookup may find nothing.
    /// </summary>
    [SerializeField] private Image bossPortraitImage;
    [SerializeField] private RectTransform leftBubbleRoot;   // ボス
    [SerializeField] private TextMeshProUGUI leftBubbleText;
    [SerializeField] private RectTransform rightBubbleRoot;  // アリス
    [SerializeField] private TextMeshProUGUI rightBubbleText;

    [SerializeField]
    [Tooltip("シーン上の BossPortrait を探すパス（GameObject.Find 用）。")]
    private string bossPortraitFindPath = "Canvas/Panel_GameArea/BossPortrait";

    [Header("Layout")]
    [SerializeField] private Vector2 bubbleSize = new Vector2(560f, 170f);

    [Header("Animation")]
    [SerializeField] private float bubblePopSeconds = 0.08f;
    /// <summary>
    /// Exposed for the code that animates bubble scale; this class never reads it.
    /// </summary>
    public float BubblePopSeconds => bubblePopSeconds;

    private void Awake()
    {
        // EnsureUI must run first, since the font is applied to the bubble texts it creates.
        EnsureUI();
        ApplyFontIfNeeded();
        SetVisible(false);
    }

    /// <summary>
    /// Hiding also hides the portrait and both bubbles, but showing only enables the canvas; the
    /// portrait and a bubble return through SetBossPortraitVisible and ShowLine.
    /// </summary>
    public void SetVisible(bool visible)
    {
        EnsureUI();
        canvas.enabled = visible;
        if (!visible)
        {
            SetBossPortraitVisible(false);
            SetBubblesVisible(false, false);
        }
    }

    public void SetBossPortraitVisible(bool visible)
    {
        EnsureUI();
        if (bossPortraitImage != null)
            bossPortraitImage.gameObject.SetActive(visible);
    }

    /// <summary>
    /// SetNativeSize resizes the image to the sprite's pixel size; a null sprite clears the image
    /// but keeps its last size.
    /// </summary>
    public void SetBossPortrait(Sprite sprite)
    {
        EnsureUI();
        if (bossPortraitImage == null)
            return;
        bossPortraitImage.sprite = sprite;
        if (sprite != null)
        {
            bossPortraitImage.SetNativeSize();
            bossPortraitImage.preserveAspect = true;
        }
    }

    public void ShowLine(StageDialogueCsv.Character who, string text)
    {
        EnsureUI();

        // Any speaker other than Boss uses the right bubble; the other bubble is hidden and
        // emptied so only one shows.
        bool isBoss = (who == StageDialogueCsv.Character.Boss);
        bool isAlice = !isBoss;
        SetBubblesVisible(isBoss, isAlice);

        if (leftBubbleText != null)
            leftBubbleText.text = isBoss ? (text ?? "") : "";
        if (rightBubbleText != null)
            rightBubbleText.text = isAlice ? (text ?? "") : "";

        // ポップアップは Runner 側のコルーチンに任せる（ここでは初期スケールだけ）
        if (leftBubbleRoot != null && isBoss)
            leftBubbleRoot.localScale = Vector3.one * 0.85f;
        if (rightBubbleRoot != null && isAlice)
            rightBubbleRoot.localScale = Vector3.one * 0.85f;
    }

    /// <summary>
    /// Uses the same side choice as ShowLine, so the caller animates the bubble just shown.
    /// </summary>
    public RectTransform GetActiveBubble(StageDialogueCsv.Character who)
    {
        return who == StageDialogueCsv.Character.Boss ? leftBubbleRoot : rightBubbleRoot;
    }

    private void SetBubblesVisible(bool left, bool right)
    {
        if (leftBubbleRoot != null)
            leftBubbleRoot.gameObject.SetActive(left);
        if (rightBubbleRoot != null)
            rightBubbleRoot.gameObject.SetActive(right);
    }

    private void EnsureUI()
    {
        EnsureBossPortraitImage();

        // An existing canvas, assigned or created earlier, ends setup; bubbles are created only
        // along with a new canvas.
        if (canvas != null)
            return;

        var cgo = new GameObject("TouhouDialogueCanvas");
        cgo.transform.SetParent(transform, false);
        canvas = cgo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5000;

        var scaler = cgo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Layout values below are in 1920x1080 reference units, scaled by an even blend of the
        // width and height ratios.
        scaler.matchWidthOrHeight = 0.5f;

        cgo.AddComponent<GraphicRaycaster>();

        var ui = cgo.GetComponent<RectTransform>();
        ui.anchorMin = Vector2.zero;
        ui.anchorMax = Vector2.one;
        ui.offsetMin = Vector2.zero;
        ui.offsetMax = Vector2.zero;

        // bossPortraitImage はシーンの Inspector 割り当てを使用（EnsureBossPortraitImage）。null のときは GameObject.Find。
        // 左下: ボス
        leftBubbleRoot = CreateBubble(cgo.transform, "LeftBubble", out leftBubbleText);
        leftBubbleRoot.anchorMin = new Vector2(0f, 0.35f);
        leftBubbleRoot.anchorMax = new Vector2(0f, 0.35f);
        // Anchor on the left screen edge at 35% height and pivot on the bubble's left edge, so the
        // 520 offset puts that edge 520 units inward and the bubble extends toward the centre; the
        // right bubble mirrors this with -520.
        leftBubbleRoot.pivot = new Vector2(0f, 0.5f);
        leftBubbleRoot.anchoredPosition = new Vector2(520f, 0f);
        leftBubbleRoot.sizeDelta = bubbleSize;

        // 右下: アリス
        rightBubbleRoot = CreateBubble(cgo.transform, "RightBubble", out rightBubbleText);
        rightBubbleRoot.anchorMin = new Vector2(1f, 0.35f);
        rightBubbleRoot.anchorMax = new Vector2(1f, 0.35f);
        rightBubbleRoot.pivot = new Vector2(1f, 0.5f);
        rightBubbleRoot.anchoredPosition = new Vector2(-520f, 0f);
        rightBubbleRoot.sizeDelta = bubbleSize;
    }

    private void EnsureBossPortraitImage()
    {
        if (bossPortraitImage != null)
            return;

        var go = GameObject.Find(bossPortraitFindPath);
        if (go == null)
            return;

        bossPortraitImage = go.GetComponent<Image>();
    }

    /// <summary>
    /// Called only from Awake; the Resources path is tried only when no font was assigned in the
    /// Inspector.
    /// </summary>
    private void ApplyFontIfNeeded()
    {
        if (dialogueFont == null && !string.IsNullOrWhiteSpace(dialogueFontResourcesPath))
        {
            dialogueFont = Resources.Load<TMP_FontAsset>(dialogueFontResourcesPath);
        }
        if (dialogueFont == null)
            return;

        if (leftBubbleText != null)
            leftBubbleText.font = dialogueFont;
        if (rightBubbleText != null)
            rightBubbleText.font = dialogueFont;
    }

    private static RectTransform CreateBubble(Transform parent, string name, out TextMeshProUGUI text)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        var img = go.AddComponent<Image>();
        // Black backing at 72% opacity with a faint white outline offset one unit right and down.
        img.color = new Color(0f, 0f, 0f, 0.72f);

        var outline = go.AddComponent<Outline>();
        outline.effectColor = new Color(1f, 1f, 1f, 0.25f);
        outline.effectDistance = new Vector2(1f, -1f);

        var tgo = new GameObject("Text");
        tgo.transform.SetParent(go.transform, false);
        text = tgo.AddComponent<TextMeshProUGUI>();
        text.text = "";
        text.fontSize = 36f;
        text.color = Color.white;
        text.enableWordWrapping = true;
        text.alignment = TextAlignmentOptions.TopLeft;

        var trt = text.rectTransform;
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        // Text fills the bubble inset 26 units left and right and 20 top and bottom.
        trt.offsetMin = new Vector2(26f, 20f);
        trt.offsetMax = new Vector2(-26f, -20f);

        return rt;
    }
}
