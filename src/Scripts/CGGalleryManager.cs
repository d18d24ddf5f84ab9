/*
 * Runs a CG gallery: each thumbnail Image i shows a Resources sprite named "<n>_1" when unlocked
 * or "<n>_l" when locked, with n = i + 1, and a fullscreen CanvasGroup then pages through "<n>_1",
 * "<n>_2", … for one slot. Open, Close and TryHandleBack share openSlotIndex (-1 when nothing is
 * open) and currentPageM. Close moves to the next page and only hides the fullscreen view once
 * that page fails to load. Unlock state comes from SaveDataStore except for slots 6–8, and loaded
 * sprites are cached by their full resource path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[DefaultExecutionOrder(-100)] // 最初に動かす
public class CGGalleryManager : MonoBehaviour
{
    /// <summary>
    /// Used by LoadSpriteByKey whenever resourcesRoot is null, empty or whitespace.
    /// </summary>
    private const string DefaultResourcesRoot = "Gallery";

    [Header("Resources")]
    [Tooltip("Resources フォルダ名（Assets/Resources/ の直下。例: Gallery → Resources/Gallery）")]
    [SerializeField] private string resourcesRoot = DefaultResourcesRoot;

    [Header("Thumbnail UI")]
    [SerializeField] private Image[] thumbs;

    [Header("Fullscreen UI")]
    [SerializeField] private CanvasGroup fullscreenGroup;
    [SerializeField] private Image fullscreenImage;
    /// <summary>
    /// Hidden while the fullscreen view is shown and re-shown whenever it is hidden.
    /// </summary>
    [SerializeField] private GameObject backButton;

    // 画像のキャッシュ（毎回Resources.Loadしないように）
    private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

    // フルスクリーン状態
    private int openSlotIndex = -1; // thumbs配列のindex
    /// <summary>
    /// 1-based page number of the open slot; reset to 1 by Open and by HideFullscreenAndReset.
    /// </summary>
    private int currentPageM = 1;

    private void Awake()
    {
        // 時間の進みを確実に戻す
        Time.timeScale = 1f;
        // Hides the fullscreen view and clears page state before the thumbnails are filled, so the
        // scene starts on the grid.
        CloseImmediate();
        RefreshThumbnails();
    }

    // ================
    // Public API (UnityEvent)
    // ================

    public void RefreshThumbnails()
    {
        int count = GetCount();
        for (int i = 0; i < count; i++)
        {
            if (thumbs == null) break;
            if (i >= thumbs.Length) break;
            if (thumbs[i] == null) continue;

            bool unlocked = IsUnlocked(i);

            // Example: i = 0 gives n = 1, so the sprite is "1_1" if unlocked and "1_l" if locked;
            // a missing resource yields null and clears the thumbnail.
            int n = IndexToN(i);
            Sprite s = unlocked
                ? LoadPageSprite(n, 1)
                : LoadLockedSprite(n);
            thumbs[i].sprite = s;

            // Only thumbnails with a Button are toggled, and the colour is set to white only when
            // unlocked, so a locked thumbnail keeps its current colour.
            var btn = thumbs[i].GetComponent<Button>();
            if (btn != null)
            {
                btn.interactable = unlocked;
                if (unlocked)
                    thumbs[i].color = Color.white;
            }
        }
    }

    public void Open(int index)
    {
        // Out-of-range and locked slots are ignored without any message.
        if (index < 0 || index >= GetCount()) return;
        if (!IsUnlocked(index)) return;

        int n = IndexToN(index);
        Sprite s = LoadPageSprite(n, 1);
        // When the first page is missing, the open slot and the visuals stay as they were.
        if (s == null)
        {
            Debug.LogWarning($"[CGGallery] Missing sprite for slot index={index} (expected Resources/{resourcesRoot}/{n}_1).");
            return;
        }

        openSlotIndex = index;
        currentPageM = 1;

        if (fullscreenImage != null)
            fullscreenImage.sprite = s;

        if (fullscreenGroup != null)
        {
            // All three flags are set so that IsFullscreenOpen reports the view as open.
            fullscreenGroup.alpha = 1f;
            fullscreenGroup.interactable = true;
            fullscreenGroup.blocksRaycasts = true;
        }

        // フルスクリーンを開いた時は、ギャラリー戻るを非表示（誤クリック防止）
        if (backButton != null)
            backButton.SetActive(false);
    }

    // フルスクリーン内クリックで「次ページ」へ
    public void Close()
    {
        // フルスクリーンが開いてない時は表示だけ閉じる
        if (openSlotIndex < 0)
        {
            // Hides the visuals and leaves the page state untouched.
            HideFullscreenVisuals();
            return;
        }

        // Example: slot 2 open on page 1 gives n = 3, so "3_2" is tried; if it loads it is shown,
        // and the next call tries "3_3"; the first page that fails to load closes the view.
        int n = IndexToN(openSlotIndex);
        int nextM = currentPageM + 1;

        Sprite s = LoadPageSprite(n, nextM);

        // 次のページが無い → フルスクリーンを閉じて戻る
        if (s == null)
        {
            HideFullscreenAndReset();
            return;
        }

        // 次のページへ
        currentPageM = nextM;
        if (fullscreenImage != null)
            fullscreenImage.sprite = s;
    }

    public bool TryHandleBack()
    {
        // Returns true only when it closed the fullscreen view; this is read from the CanvasGroup
        // state, not from openSlotIndex.
        if (!IsFullscreenOpen()) return false;
        HideFullscreenAndReset();
        return true;
    }
    // ================
    // Internal
    // ================

    private void HideFullscreenAndReset()
    {
        openSlotIndex = -1;
        currentPageM = 1;

        HideFullscreenVisuals();
    }

    private void HideFullscreenVisuals()
    {
        if (fullscreenGroup != null)
        {
            fullscreenGroup.alpha = 0f;
            fullscreenGroup.interactable = false;
            fullscreenGroup.blocksRaycasts = false;
        }

        // フルスクリーン閉じたら「戻る」を戻す
        if (backButton != null)
            backButton.SetActive(true);
    }

    private void CloseImmediate()
    {
        // 起動時にフルスクリーンを強制的に閉じる
        HideFullscreenAndReset();
    }

    private bool IsFullscreenOpen()
    {
        // Counts as open if any of the three flags shows it; with no CanvasGroup assigned this is
        // always false.
        return fullscreenGroup != null && (fullscreenGroup.blocksRaycasts || fullscreenGroup.interactable || fullscreenGroup.alpha > 0.001f);
    }

    // index 6～8 は常に閲覧可能
    public bool IsUnlocked(int index)
    {
        // Slots 6–8 (n = 7–9) are viewable whatever the save data says.
        if (index >= 6 && index <= 8) return true;
        return SaveDataStore.IsCgUnlocked(index);
    }

    public bool Unlock(int index)
    {
        // Does not refresh the thumbnails, so call RefreshThumbnails afterwards to update the
        // grid.
        return SaveDataStore.UnlockCg(index);
    }

    private int GetCount()
    {
        // thumbs を正とする（スロット数＝Imageの数）
        return thumbs != null ? thumbs.Length : 0;
    }

    private static int IndexToN(int index) => index + 1;

    // 固定命名（1_l / 1_1 / 1_2 …）でロードする
    private Sprite LoadLockedSprite(int n)
    {
        // Resources/<resourcesRoot>/n_l
        return LoadSpriteByKey($"{n}_l");
    }

    private Sprite LoadPageSprite(int n, int m)
    {
        // Resources/<resourcesRoot>/n_m
        return LoadSpriteByKey($"{n}_{m}");
    }

    private Sprite LoadSpriteByKey(string fileNameWithoutPath)
    {
        // Example: a root of " Gallery " is trimmed, giving the path "Gallery/3_2".
        string root = string.IsNullOrWhiteSpace(resourcesRoot) ? DefaultResourcesRoot : resourcesRoot.Trim();
        string resPath = $"{root}/{fileNameWithoutPath}";

        // The null check matters because Unity's == treats a destroyed Sprite as null, so it is
        // loaded again.
        if (spriteCache.TryGetValue(resPath, out var cached) && cached != null)
            return cached;

        // Resources.Load は「拡張子なし」のパスを要求
        Sprite s = Resources.Load<Sprite>(resPath);
        // Failed loads are not cached, so a missing page is looked up again each time, for example
        // on every Close at the last page.
        if (s != null)
            spriteCache[resPath] = s;
        return s;
    }
}
