/*
 * Shows a spell name and a countdown in two TextMeshPro labels. Awake first binds labels found
 * under a fixed scene path, then builds its own overlay canvas only for labels that are still
 * missing; BossSpellCardController drives it through SetVisible, SetSpellName and SetTimer.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BossSpellHud : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI spellNameText;
    [SerializeField] private TextMeshProUGUI timerText;

    /// <summary>
    /// Set only when Awake builds the runtime HUD; SetVisible toggles it along with the labels.
    /// </summary>
    private Canvas runtimeCanvas;

    private void Awake()
    {
        if (spellNameText == null || timerText == null)
        {
            TryBindSceneHud();
        }
        if (spellNameText == null || timerText == null)
        {
            EnsureRuntimeHud();
        }
    }

    public void SetVisible(bool visible)
    {
        if (runtimeCanvas != null)
        {
            runtimeCanvas.enabled = visible;
        }

        if (spellNameText != null) spellNameText.enabled = visible;
        if (timerText != null) timerText.enabled = visible;
    }

    public void SetSpellName(string name)
    {
        if (spellNameText == null) return;
        spellNameText.text = string.IsNullOrWhiteSpace(name) ? "" : name;
    }

    /// <summary>
    /// Negative values show as 0.0, and 12.345 shows as 12.3, using the current culture's decimal
    /// separator.
    /// </summary>
    public void SetTimer(float seconds)
    {
        if (timerText == null) return;
        if (seconds < 0f) seconds = 0f;
        timerText.text = seconds.ToString("0.0");
    }

    /// <summary>
    /// Nothing is bound unless the parent BossUI object exists. Each label binds independently and
    /// stays null if its object has no TextMeshProUGUI.
    /// </summary>
    private void TryBindSceneHud()
    {
        if (GameObject.Find("Canvas/Panel_GameArea/BossUI") == null)
        {
            return;
        }

        if (spellNameText == null)
        {
            GameObject spellObj = GameObject.Find("Canvas/Panel_GameArea/BossUI/Txt_Spell");
            if (spellObj != null)
            {
                spellNameText = spellObj.GetComponent<TextMeshProUGUI>();
            }
        }

        if (timerText == null)
        {
            GameObject timerObj = GameObject.Find("Canvas/Panel_GameArea/BossUI/Txt_Time");
            if (timerObj != null)
            {
                timerText = timerObj.GetComponent<TextMeshProUGUI>();
            }
        }
    }

    /// <summary>
    /// Only missing labels are created, so one scene label and one runtime label can coexist. The
    /// new HUD starts hidden.
    /// </summary>
    private void EnsureRuntimeHud()
    {
        GameObject canvasGo = new GameObject("BossSpellHudCanvas");
        canvasGo.transform.SetParent(transform, false);

        runtimeCanvas = canvasGo.AddComponent<Canvas>();
        runtimeCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvasGo.AddComponent<CanvasScaler>();
        canvasGo.AddComponent<GraphicRaycaster>();

        // Both labels hang from the top-right corner, with the timer 30 units above the spell
        // name.
        if (spellNameText == null) spellNameText = CreateText(
            canvasGo.transform,
            "SpellName",
            anchorMin: new Vector2(1f, 1f),
            anchorMax: new Vector2(1f, 1f),
            anchoredPos: new Vector2(-20f, -40f),
            fontSize: 26);

        if (timerText == null) timerText = CreateText(
            canvasGo.transform,
            "Timer",
            anchorMin: new Vector2(1f, 1f),
            anchorMax: new Vector2(1f, 1f),
            anchoredPos: new Vector2(-20f, -10f),
            fontSize: 26);

        SetVisible(false);
    }

    /// <summary>
    /// Builds a 600 by 40 box with a top-right pivot, holding right-aligned white text that ignores
    /// raycasts.
    /// </summary>
    private static TextMeshProUGUI CreateText(
        Transform parent,
        string name,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 anchoredPos,
        int fontSize)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);

        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = new Vector2(600f, 40f);

        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.alignment = TextAlignmentOptions.TopRight;
        text.text = "";
        text.raycastTarget = false;
        text.color = Color.white;
        return text;
    }
}
