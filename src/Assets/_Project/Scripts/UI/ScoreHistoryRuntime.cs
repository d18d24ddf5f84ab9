/*
 * Shows a score history panel with two tabs, Story and Ex, each listing saved score entries.
 * Static entry points look up the scene instance with FindFirstObjectByType and call into it.
 * Awake fills any unassigned references by searching child transforms by name, rewires the buttons
 * so only the handlers added here fire, and starts the panel hidden. Whether the panel shows
 * depends only on the CanvasGroup's alpha, interactable and blocksRaycasts. Opening the panel, or
 * clicking a tab, rebuilds the body text and the tab colors from ScoreHistoryStore for the current
 * tab.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ScoreHistoryRuntime : MonoBehaviour
{
    enum Tab { Story, Ex }

    [Header("Root")]
    [SerializeField] private CanvasGroup panelGroup;

    [Header("UI")]
    [SerializeField] private TextMeshProUGUI bodyText;
    [SerializeField] private Button tabStory;
    [SerializeField] private Button tabEx;
    [SerializeField] private Button closeButton;

    private Tab currentTab = Tab.Story;

    // ===== static open =====
    public static void OpenFromTitle()
    {
        var inst = UnityEngine.Object.FindFirstObjectByType<ScoreHistoryRuntime>();
        if (inst == null)
        {
            Debug.LogError("[ScoreHistoryRuntime] ScoreHistoryRuntime not found in scene.");
            return;
        }

        inst.Open();
    }

    /// <summary>
    /// Lets a back or cancel handler consume the input: returns true only when an instance exists
    /// and is visible, after hiding it; false tells the caller to handle back itself.
    /// </summary>
    public static bool TryHandleBack()
    {
        var inst = UnityEngine.Object.FindFirstObjectByType<ScoreHistoryRuntime>();
        if (inst == null) return false;
        if (!inst.IsVisible()) return false;
        inst.Close();
        return true;
    }

    /// <summary>
    /// Inspector references win; each null one falls back to a depth-first name search, so a
    /// missing child leaves the field null and the steps below skip it.
    /// </summary>
    private void Awake()
    {
        if (panelGroup == null)
            panelGroup = GetComponentInChildren<CanvasGroup>(true);

        if (bodyText == null)
        {
            var t = FindInChildren(transform, "BodyText");
            // GetComponentInChildren(true) lets the text sit on BodyText itself or on any child
            // under it, including inactive ones.
            if (t != null) bodyText = t.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        if (tabStory == null)
        {
            var t = FindInChildren(transform, "Tab_Story");
            if (t != null) tabStory = t.GetComponent<Button>();
        }

        if (tabEx == null)
        {
            var t = FindInChildren(transform, "Tab_EX");
            if (t != null) tabEx = t.GetComponent<Button>();
        }

        if (closeButton == null)
        {
            var t = FindInChildren(transform, "Btn_Close");
            if (t != null) closeButton = t.GetComponent<Button>();
        }

        // currentTab is set before RefreshBody so the body reads the newly chosen list, and only
        // then are the tabs recolored.
        WireButton(tabStory, () => { currentTab = Tab.Story; RefreshBody(); UpdateTabVisual(); });
        WireButton(tabEx, () => { currentTab = Tab.Ex; RefreshBody(); UpdateTabVisual(); });
        WireButton(closeButton, Close);

        // BodyTextがボタン扱いになってる場合を防ぐ（無効化）
        DisableClickOnIfButton("BodyText");

        SetVisible(false);
    }

    /// <summary>
    /// Makes a named child display-only: disables its Button if it has one and turns off raycasts
    /// on its Graphic, so clicks pass through to what lies behind.
    /// </summary>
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

        var g = t.GetComponent<Graphic>();
        if (g != null)
            g.raycastTarget = false;
    }

    // ===== buttons =====
    private static void WireButton(Button b, UnityEngine.Events.UnityAction action)
    {
        // Persistent listeners are only switched off, while RemoveAllListeners clears the runtime
        // ones. After this the button invokes just the given action, even if wiring runs again.
        if (b == null || action == null) return;

        // 追加で出来た persistent を潰す
        DisableAllPersistentListeners(b);

        // 同一スクリプト多重登録対策
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(action);
    }

    /// <summary>
    /// Sets each persistent listener's call state to Off; the listeners stay serialized on the
    /// button but are no longer invoked.
    /// </summary>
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

    // =============================
    // Open / Close
    // =============================
    private void Open()
    {
        // Body and tab colors are rebuilt before showing, so the panel does not show the list from
        // the last time it was open.
        RefreshBody();
        UpdateTabVisual();
        SetVisible(true);
    }

    private void Close()
    {
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        // Without a CanvasGroup there is nothing to toggle, so show and hide both do nothing.
        if (panelGroup == null) return;
        panelGroup.alpha = visible ? 1f : 0f;
        panelGroup.interactable = visible;
        panelGroup.blocksRaycasts = visible;
    }

    private bool IsVisible()
    {
        // Any one of the three flags counts as visible, so a group left half on by other code (for
        // example alpha 0.5 with raycasts off) still gets closed by back.
        return panelGroup != null && (panelGroup.blocksRaycasts || panelGroup.interactable || panelGroup.alpha > 0.001f);
    }

    // =============================
    // Body
    // =============================
    private void RefreshBody()
    {
        if (bodyText == null) return;

        // Ex tab reads the Ex list; any other tab value reads the Story list.
        List<ScoreHistoryStore.Entry> list = (currentTab == Tab.Ex)
            ? ScoreHistoryStore.LoadExTop10()
            : ScoreHistoryStore.LoadStoryTop10();

        // A null list and an empty list both show the same placeholder text.
        if (list == null || list.Count == 0)
        {
            bodyText.text = "No history";
            return;
        }

        // Take(10) caps the display even if the store returns more entries. The 0000000 pattern
        // pads to at least seven digits, so a score of 1234 prints as 0001234.
        var lines = list.Take(10).Select(e =>
        {
            // unixTime is read as seconds since the Unix epoch and shown in the device's local
            // time zone; FromUnixTimeSeconds throws for values outside DateTimeOffset's range.
            var dt = DateTimeOffset.FromUnixTimeSeconds(e.unixTime).ToLocalTime();
            return $"{dt:yyyy/MM/dd HH:mm}  {e.score:0000000}";
        });

        bodyText.text = string.Join("\n", lines);
    }

    /// <summary>
    /// The active tab gets a reddish tint and the other one gray; a tab without an Image keeps its
    /// color.
    /// </summary>
    private void UpdateTabVisual()
    {
        if (tabStory != null)
        {
            var img = tabStory.GetComponent<Image>();
            if (img != null)
                img.color = (currentTab == Tab.Story) ? new Color(1f, 0.5f, 0.5f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);
        }

        if (tabEx != null)
        {
            var img = tabEx.GetComponent<Image>();
            if (img != null)
                img.color = (currentTab == Tab.Ex) ? new Color(1f, 0.5f, 0.5f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);
        }
    }

    /// <summary>
    /// Depth-first pre-order search that also checks root itself and walks inactive children. With
    /// duplicate names, the first match in child order wins.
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
