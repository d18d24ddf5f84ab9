/*
 * Builds a save-data delete confirmation modal entirely in code, with no prefab. The static
 * current field holds the one open dialog. Show refuses to build a second dialog, and OnDestroy
 * clears the field. TryCancelCurrent lets the back-input chain close the dialog and report that it
 * took the press. "No" and the back input both only destroy the dialog. "Yes" deletes the save
 * data, drops the option cache, then restarts the game.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// オプション画面の「Delete Save Data」から開く確認モーダル。
/// 削除後は <see cref="GameRestartUtility.Restart"/> を呼ぶ。
/// </summary>
public sealed class SaveDeleteConfirmDialog : MonoBehaviour
{
    /// <summary>
    /// This value is higher than the options canvas (6500), so the modal covers the options.
    /// </summary>
    const int SortingOrder = 9000;
    static SaveDeleteConfirmDialog current;

    public static void Show()
    {
        if (current != null)
        {
            // A Show call while a dialog is already open is ignored.
            return;
        }

        var go = new GameObject("SaveDeleteConfirmDialog");
        // The dialog stays open across scene loads until it is cancelled or confirmed.
        DontDestroyOnLoad(go);
        current = go.AddComponent<SaveDeleteConfirmDialog>();
        current.Build();
    }

    /// <summary>ESC 処理から呼ぶ（開いていないときは false）</summary>
    public static bool TryCancelCurrent()
    {
        if (current == null)
        {
            return false;
        }

        // Returns true after closing the dialog. The caller then plays the cancel sound.
        current.Cancel();
        return true;
    }

    void OnDestroy()
    {
        // Clears the field only if this object is the one it holds.
        if (current == this)
        {
            current = null;
        }
    }

    void Build()
    {
        // The font is optional. When it is null, the text keeps the TextMeshPro default.
        var font = Resources.Load<TMP_FontAsset>("Fonts/DialogueFont");
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = SortingOrder;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        // 暗転オーバーレイ
        var overlay = MakeImage(transform, "Overlay", new Color(0, 0, 0, 0.65f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

        // パネル（枠付き）
        var panel = MakeImage(overlay.transform, "Panel", new Color(0.1f, 0.08f, 0.15f, 0.97f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(880f, 260f), Vector2.zero);
        // The border is 4 px larger than the 880x260 panel and shares its centre. Sibling index 0
        // draws it behind the panel, so only a 2 px rim shows on each side.
        var panelBorder = MakeImage(overlay.transform, "PanelBorder", new Color(0.7f, 0.3f, 0.3f, 0.8f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(884f, 264f), Vector2.zero);
        panelBorder.transform.SetSiblingIndex(0);

        // メッセージ
        var msgGo = new GameObject("Message");
        msgGo.transform.SetParent(panel.transform, false);
        var msgRt = msgGo.AddComponent<RectTransform>();
        msgRt.anchorMin = new Vector2(0f, 1f);
        msgRt.anchorMax = new Vector2(1f, 1f);
        msgRt.pivot = new Vector2(0.5f, 1f);
        msgRt.anchoredPosition = new Vector2(0f, -28f);
        // The text stretches across the top edge. It is inset 30 px on each side, starts 28 px
        // below the top and is 120 px tall.
        msgRt.sizeDelta = new Vector2(-60f, 120f);
        var msg = msgGo.AddComponent<TextMeshProUGUI>();
        msg.text = "セーブデータをレジストリ上から完全に削除し、ゲームを終了します。ギャラリーのイラストも見ることができなくなります。\n本当によろしいですか？";
        msg.fontSize = 28f;
        msg.alignment = TextAlignmentOptions.Center;
        msg.color = Color.white;
        if (font != null)
        {
            msg.font = font;
        }

        // ボタン行
        var row = new GameObject("ButtonRow");
        row.transform.SetParent(panel.transform, false);
        var rowRt = row.AddComponent<RectTransform>();
        rowRt.anchorMin = new Vector2(0f, 0f);
        rowRt.anchorMax = new Vector2(1f, 0f);
        rowRt.pivot = new Vector2(0.5f, 0f);
        rowRt.anchoredPosition = new Vector2(0f, 26f);
        // The row is inset 40 px on each side, sits 26 px above the panel bottom and is 52 px
        // tall.
        rowRt.sizeDelta = new Vector2(-80f, 52f);
        var layout = row.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 32f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = true;

        // "No" goes first in the row and calls Cancel, the same path as the back input.
        MakeButton(row.transform, "Btn_No", "いいえ", new Color(0.55f, 0.55f, 0.60f, 1f), font, Cancel);
        MakeButton(row.transform, "Btn_Yes", "はい", new Color(0.8f, 0.2f, 0.2f, 1f), font, OnConfirmYes);
    }

    /// <summary>
    /// Static because it needs no dialog state. Deletion and cache clearing both happen before
    /// Restart is called.
    /// </summary>
    static void OnConfirmYes()
    {
        SaveDataStore.DeleteAllAndForgetCache();
        OptionManager.ForgetRuntimeCache();
        GameRestartUtility.Restart();
    }

    void Cancel()
    {
        // Destroying the object triggers OnDestroy, which clears current so a later Show can build
        // a new dialog.
        Destroy(gameObject);
    }

    /// <summary>
    /// Note that sizeDelta comes before anchoredPosition in the parameter list.
    /// </summary>
    static Image MakeImage(Transform parent, string name, Color color,
        Vector2 anchorMin, Vector2 anchorMax,
        Vector2 sizeDelta, Vector2 anchoredPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = sizeDelta;
        var img = go.AddComponent<Image>();
        img.color = color;
        return img;
    }

    static void MakeButton(Transform parent, string name, string label, Color bgColor,
        TMP_FontAsset font, UnityEngine.Events.UnityAction onClick)
    {
        var buttonGo = new GameObject(name);
        buttonGo.transform.SetParent(parent, false);
        buttonGo.AddComponent<RectTransform>();
        var image = buttonGo.AddComponent<Image>();
        image.color = bgColor;
        var button = buttonGo.AddComponent<Button>();
        var btnColors = button.colors;
        // The highlight adds 0.15 to each channel, capped at 1, and the pressed colour scales each
        // channel by 0.7. For the red "Yes" button (0.8, 0.2, 0.2), this gives a highlight of
        // 0.95, 0.35, 0.35 and a pressed colour of 0.56, 0.14, 0.14.
        btnColors.highlightedColor = new Color(Mathf.Min(bgColor.r + 0.15f, 1f), Mathf.Min(bgColor.g + 0.15f, 1f), Mathf.Min(bgColor.b + 0.15f, 1f), 1f);
        btnColors.pressedColor = new Color(bgColor.r * 0.7f, bgColor.g * 0.7f, bgColor.b * 0.7f, 1f);
        button.colors = btnColors;
        // The colour tints act on the background image.
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);

        var labelGo = new GameObject("Label");
        labelGo.transform.SetParent(buttonGo.transform, false);
        var rt = labelGo.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Zero sizeDelta with full anchors makes the label fill the button.
        rt.sizeDelta = Vector2.zero;
        var text = labelGo.AddComponent<TextMeshProUGUI>();
        text.text = label;
        text.fontSize = 26f;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Color.white;
        if (font != null)
        {
            text.font = font;
        }
    }
}
