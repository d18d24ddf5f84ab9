/*
 * Pre-creates pooled objects and loads prefabs before a stage starts, optionally behind a
 * full-screen black overlay, so that later spawns don't pay the creation cost mid-play.
 * WarmupForStage and WarmupExPools build lazy lists of Entry records (a prefab or Resources path,
 * a target count and a mode) and run each one through WarmupEntry, which spreads the creation over
 * several frames. Static state is shared across calls: the commonWarmed and stageWarmed flags, a
 * one-shot overlay handoff, and reflection caches. Calling RegisterTitleToGameBlackHandoff before
 * WarmupForStage or FinishTitleEntryOverlayIfPending lets those coroutines reuse an overlay that
 * is already dark instead of creating one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

public static class StagePoolWarmup
{
    // ===== Common =====
    private const int CommonEnemyBullet = 1024;
    /// <summary>
    /// Targets are totals per prefab, not amounts to add: for Pool entries WarmupEntry subtracts
    /// what the pool reports as already created and spawns only the shortfall.
    /// </summary>
    private const int CommonPlayerBullet = 128;
    private const int CommonOptionBullet = 512;
    private const int CommonPlayerBombBullet = 128;
    private const int CommonHitPuffFx = 64;

    // ===== Stage 1 =====
    private const int Stage1EnemyBasic = 512;

    // ===== Stage 3 =====
    private const int Stage3Rock = 512;
    private const int Stage3Log = 3;

    // ===== Stage 4 =====
    private const int Stage4Rock = 256;
    private const int Stage4Black = 128;
    private const int Stage4Sword = 8;
    /// <summary>
    /// Also used by BuildExEntries, so the EX warm-up and stage 4 top up the same prefab to the
    /// same total.
    /// </summary>
    private const int Stage4Smalle = 512;

    // ===== Resources paths =====
    private const string ResEnemyBasic = "Prefabs/Enemies/Enemy_Basic";
    /// <summary>
    /// Stage 4 reuses this path with a target of 256. If stage 3 already created 512 rocks and the
    /// pool reports that count, stage 4 computes 256 - 512 = -256 missing and spawns none.
    /// </summary>
    private const string ResStage3Rock = "Prefabs/BossBullets/Stage3ShotRock";
    private const string ResStage3Log = "Prefabs/BossBullets/Stage3ShotLog";
    private const string ResStage4Black = "Prefabs/BossBullets/stage4_shot_black";
    private const string ResStage4Sword = "Prefabs/BossBullets/stage4_shot_sword";
    private const string ResStage4Smalle = "Prefabs/BossBullets/stage4_shot_smalle";
    private const string ResHitPuffFx = "Prefabs/Effects/HitPuffFx";

    /// <summary>
    /// Nothing in this class clears these flags. commonWarmed becomes true only when refs is
    /// non-null, so a call without refs leaves common warm-up to be retried on a later call.
    /// </summary>
    private static bool commonWarmed;
    private static readonly HashSet<int> stageWarmed = new HashSet<int>();

    // 1フレームあたりの生成数
    private const int PoolCreatesPerFrame = 32;
    /// <summary>
    /// Each instantiate batch spans two frames: one with the objects alive and one after they are
    /// destroyed.
    /// </summary>
    private const int InstantiateCreatesPerFrame = 16;

    // ===== Fade =====
    private const float FadeSeconds = 0.2f;
    /// <summary>
    /// 画面が完全に暗くなってから、暗幕を上げ始めるまでの最低保持時間（秒）。
    /// </summary>
    private const float MinDarkHoldSeconds = 1f;
    /// <summary>
    /// DestroyFadeOverlayIfAny finds overlays by this name.
    /// </summary>
    private const string FadeOverlayObjectName = "__StagePoolWarmupFade";
    /// <summary>
    /// Holds the registered overlay until TakeTitleToGameHandoff consumes it; only one handoff is
    /// held at a time, and a new registration replaces the old one.
    /// </summary>
    private static GameObject titleToGameHandoffGo;
    private static CanvasGroup titleToGameHandoffCg;

    /// <summary>
    /// When directPrefab is set it takes priority and resourcesPath is ignored.
    /// </summary>
    private sealed class Entry
    {
        public readonly GameObject directPrefab;
        public readonly string resourcesPath;
        public readonly int targetCount;
        public readonly WarmupType type;

        public Entry(GameObject directPrefab, string resourcesPath, int targetCount, WarmupType type)
        {
            this.directPrefab = directPrefab;
            this.resourcesPath = resourcesPath;
            this.targetCount = targetCount;
            this.type = type;
        }
    }

    /// <summary>
    /// Pool goes through GameObjectPool Spawn/Despawn and is topped up against its created count;
    /// InstantiateDestroy only instantiates and destroys, always creating the full target.
    /// </summary>
    public enum WarmupType
    {
        Pool,
        InstantiateDestroy
    }

    // References component: read via reflection; if missing, common warmup is skipped.
    private static readonly BindingFlags RefFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Each cache is filled on the first successful lookup against refs' runtime type and reused
    /// afterwards. A failed lookup stays null and is retried on the next call.
    /// </summary>
    private static PropertyInfo cachedEnemyBulletProp;
    private static PropertyInfo cachedPlayerBulletProp;
    private static PropertyInfo cachedOptionBulletProp;
    private static PropertyInfo cachedPlayerBombBulletProp;

    // GameObjectPool.GetCreatedCountByKey internal caches（reflection）
    private static System.Reflection.MethodInfo cachedGetCreatedCountByKey;
    /// <summary>
    /// A single argument array is reused, so each count query avoids a new allocation.
    /// </summary>
    private static object[] cachedGetCreatedCountArgs;

    /// <summary>
    /// Registers the fully dark overlay + CanvasGroup from the title-to-game transition so
    /// WarmupForStage can reuse it instead of creating a new overlay. Cleared when consumed.
    /// </summary>
    public static void RegisterTitleToGameBlackHandoff(GameObject go, CanvasGroup cg)
    {
        titleToGameHandoffGo = go;
        titleToGameHandoffCg = cg;
    }

    /// <summary>
    /// Clears both fields even when only one was set, so a half-registered handoff is dropped. It
    /// returns true only when both the object and the CanvasGroup are present.
    /// </summary>
    private static bool TakeTitleToGameHandoff(out GameObject go, out CanvasGroup cg)
    {
        go = titleToGameHandoffGo;
        cg = titleToGameHandoffCg;
        titleToGameHandoffGo = null;
        titleToGameHandoffCg = null;
        return go != null && cg != null;
    }

    // =========================
    // Public: ExScene用
    // =========================
    public static IEnumerator WarmupExPools(Component refs)
    {
        // This shares commonWarmed with WarmupForStage, so whichever runs first with non-null refs
        // does the common warm-up.
        if (!commonWarmed)
        {
            // The flag is set before the entries run, so a second coroutine started during this
            // warm-up skips the common entries.
            commonWarmed = refs != null;
            foreach (Entry e in BuildCommonEntries(refs))
                yield return WarmupEntry(e);
        }

        // EX entries are not tracked by any flag and rerun on every call. When the pool reports
        // counts, they spawn nothing once their targets are met.
        foreach (Entry e in BuildExEntries())
            yield return WarmupEntry(e);
    }

    private static IEnumerable<Entry> BuildExEntries()
    {
        // EX0 用の事前生成
        yield return new Entry(null, ResStage4Smalle, Stage4Smalle, WarmupType.Pool);
        yield return new Entry(null, ResEnemyBasic, Stage1EnemyBasic, WarmupType.Pool);
    }

    public static IEnumerator FinishTitleEntryOverlayIfPending()
    {
        // Returns immediately if WarmupForStage already consumed the handoff or none was
        // registered.
        if (!TakeTitleToGameHandoff(out GameObject overlay, out CanvasGroup cg))
            yield break;

        // Input is released before the fade starts. This path does not call Enter itself.
        StageBlackoutInputLock.Exit();
        yield return Fade(cg, 1f, 0f, FadeSeconds);
        if (overlay != null)
            Object.Destroy(overlay);
    }

    // =========================
    // Public: Story stage用
    // =========================
    /// <param name="showBlackFade">true の場合、暗幕で覆ってから事前生成する。</param>
    /// <param name="stageTransitionAction">ウォームアップ直前（暗幕が表示された直後）に呼び出す関数。nullの場合は何もしない。</param>
    public static IEnumerator WarmupForStage(int stage, Component refs, bool showBlackFade, System.Action stageTransitionAction = null)
    {
        // Stage numbers of zero or less return before any overlay or handoff is touched, so a
        // pending handoff stays registered.
        if (stage <= 0)
            yield break;

        // 暗幕 -> 遷移処理 -> 事前生成 -> 暗幕解除
        GameObject overlay = null;
        CanvasGroup cg = null;
        float darkStart = 0f;

        // With showBlackFade false, cg stays null and the fade-out block at the end is skipped.
        if (showBlackFade)
        {
            if (TakeTitleToGameHandoff(out overlay, out cg))
            {
                // The handed-off overlay is already dark, so alpha is snapped to 1 with no
                // fade-in, and StageBlackoutInputLock.Enter is not called on this path.
                cg.alpha = 1f;
                darkStart = Time.unscaledTime;
            }
            else
            {
                // A new overlay fades from 0 to 1 over FadeSeconds before input is locked and the
                // dark hold starts.
                overlay = CreateBlackOverlay(out cg);
                yield return Fade(cg, 0f, 1f, FadeSeconds);

                StageBlackoutInputLock.Enter();
                darkStart = Time.unscaledTime;
            }
        }
        else
        {
            darkStart = Time.unscaledTime;
        }

        // ステージ開始相当の初期化
        try {
            // Runs while the screen is dark. Exceptions are swallowed so that warm-up and the
            // fade-out still happen.
            stageTransitionAction?.Invoke();
        } catch {
            // ignore
        }

        if (!commonWarmed)
        {
            commonWarmed = refs != null;
            foreach (Entry e in BuildCommonEntries(refs))
                yield return WarmupEntry(e);
        }

        if (!stageWarmed.Contains(stage))
        {
            // The stage is marked before its entries finish, and stages with no entries are marked
            // as well.
            stageWarmed.Add(stage);
            foreach (Entry e in BuildStageEntries(stage))
                yield return WarmupEntry(e);
        }

        // 最低保持時間を保証してから暗幕を外す
        if (showBlackFade && cg != null)
        {
            // Example: if 0.3 s passed since darkStart, restHold is 0.7 s and the coroutine waits.
            // If 1.5 s passed, restHold is negative and there is no wait.
            float elapsed = Time.unscaledTime - darkStart;
            float restHold = MinDarkHoldSeconds - elapsed;
            if (restHold > 0f)
                yield return new WaitForSecondsRealtime(restHold);
            // Input is released, then the overlay fades out over FadeSeconds and is destroyed.
            StageBlackoutInputLock.Exit();
            yield return Fade(cg, 1f, 0f, FadeSeconds);
            Object.Destroy(overlay);
        }
    }

    public static void DestroyFadeOverlayIfAny()
    {
        // Scans every GameObject, including inactive ones, and destroys each one named
        // FadeOverlayObjectName at once rather than at the end of the frame. The handoff fields
        // are left untouched.
        foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (go == null)
                continue;
            if (go.name != FadeOverlayObjectName)
                continue;
            Object.DestroyImmediate(go);
        }
    }

    // =========================
    // 固定エントリ構築
    // =========================
    private static IEnumerable<Entry> BuildCommonEntries(Component refs)
    {
        // Prefab直渡し（参照がある場合のみ）。
        if (refs == null)
        {
            Debug.LogWarning("[StagePoolWarmup] StagePoolWarmupReferences not found. Common warmup skipped.");
            // Leaving here yields no entries at all, including the Resources-based HitPuffFx entry
            // below.
            yield break;
        }
        else
        {
            // A null or unreadable prefab skips only its own entry after a warning; the remaining
            // entries are still produced.
            GameObject enemyBullet = ReadPrefab(refs, ref cachedEnemyBulletProp, "EnemyBulletPrefab");
            if (enemyBullet != null)
                yield return new Entry(enemyBullet, null, CommonEnemyBullet, WarmupType.Pool);
            else
                Debug.LogWarning("[StagePoolWarmup] EnemyBulletPrefab is null (common warmup skipped).");

            GameObject playerBullet = ReadPrefab(refs, ref cachedPlayerBulletProp, "PlayerBulletPrefab");
            if (playerBullet != null)
                yield return new Entry(playerBullet, null, CommonPlayerBullet, WarmupType.Pool);
            else
                Debug.LogWarning("[StagePoolWarmup] PlayerBulletPrefab is null (common warmup skipped).");

            GameObject optionBullet = ReadPrefab(refs, ref cachedOptionBulletProp, "OptionBulletPrefab");
            if (optionBullet != null)
                yield return new Entry(optionBullet, null, CommonOptionBullet, WarmupType.Pool);
            else
                Debug.LogWarning("[StagePoolWarmup] OptionBulletPrefab is null (common warmup skipped).");

            GameObject bombBullet = ReadPrefab(refs, ref cachedPlayerBombBulletProp, "PlayerBombBulletPrefab");
            if (bombBullet != null)
                yield return new Entry(bombBullet, null, CommonPlayerBombBullet, WarmupType.Pool);
            else
                Debug.LogWarning("[StagePoolWarmup] PlayerBombBulletPrefab is null (common warmup skipped).");
        }

        // HitPuffFx は Resources.Load で統一
        yield return new Entry(null, ResHitPuffFx, CommonHitPuffFx, WarmupType.Pool);
    }

    /// <summary>
    /// Returns null when refs is null, the property is not found, the value is not a GameObject, or
    /// the getter throws.
    /// </summary>
    private static GameObject ReadPrefab(Component refs, ref PropertyInfo cache, string propName)
    {
        if (refs == null)
            return null;

        if (cache == null)
        {
            cache = refs.GetType().GetProperty(propName, RefFlags);
        }

        try
        {
            // The as cast turns a value of any other type into null.
            return cache != null ? cache.GetValue(refs) as GameObject : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stages other than 1, 3 and 4 yield no entries.
    /// </summary>
    private static IEnumerable<Entry> BuildStageEntries(int stage)
    {
        switch (stage)
        {
            case 1:
                // Stage1 主要敵
                yield return new Entry(null, ResEnemyBasic, Stage1EnemyBasic, WarmupType.Pool);
                break;

            case 3:
                // Stage3 ボス弾
                yield return new Entry(null, ResStage3Rock, Stage3Rock, WarmupType.Pool);
                yield return new Entry(null, ResStage3Log, Stage3Log, WarmupType.Pool);
                break;

            case 4:
                // Stage4 は Stage3 の Rock を流用
                yield return new Entry(null, ResStage3Rock, Stage4Rock, WarmupType.Pool);
                yield return new Entry(null, ResStage4Black, Stage4Black, WarmupType.Pool);
                yield return new Entry(null, ResStage4Sword, Stage4Sword, WarmupType.Pool);
                yield return new Entry(null, ResStage4Smalle, Stage4Smalle, WarmupType.Pool);
                break;
        }
    }

    // =========================
    // エントリ単位のウォームアップ
    // =========================
    private static IEnumerator WarmupEntry(Entry e)
    {
        if (e == null)
            yield break;

        // Negative targets are clamped to 0, so they and null entries end the coroutine without
        // creating anything.
        int target = Mathf.Max(0, e.targetCount);
        if (target <= 0)
            yield break;

        if (e.type == WarmupType.Pool)
        {
            GameObject prefab = e.directPrefab != null ? e.directPrefab : LoadPrefabFromResources(e.resourcesPath);
            if (prefab == null)
                yield break;

            // When the pool's count is unavailable this is 0, and the full target is spawned.
            int createdCount = GetCreatedCountSafe(prefab);
            // Example: target 512 with 100 already created gives 412 missing, done as 12 batches
            // of 32 and one of 28 over 13 frames.
            int missing = target - createdCount;
            if (missing <= 0)
                yield break;

            // Instances are placed far off-screen for the moment they exist before Despawn.
            Vector3 pos = new Vector3(9999f, 9999f, 0f);
            int perFrame = Mathf.Max(1, PoolCreatesPerFrame);
            for (int i = 0; i < missing;)
            {
                int batch = Mathf.Min(perFrame, missing - i);
                for (int k = 0; k < batch; k++)
                {
                    // Each spawned object is handed straight back with Despawn. The counter
                    // advances even when Spawn returns null, so the loop still ends.
                    GameObject go = GameObjectPool.Spawn(prefab, pos, Quaternion.identity);
                    if (go != null)
                        GameObjectPool.Despawn(go);
                    i++;
                }
                yield return null;
            }
            yield break;
        }

        if (e.type == WarmupType.InstantiateDestroy)
        {
            GameObject prefab = e.directPrefab != null ? e.directPrefab : LoadPrefabFromResources(e.resourcesPath);
            if (prefab == null)
                yield break;

            int perFrame = Mathf.Max(1, InstantiateCreatesPerFrame);
            Vector3 pos = new Vector3(9999f, 9999f, 0f);
            List<GameObject> batchList = new List<GameObject>(perFrame);
            for (int created = 0; created < target;)
            {
                batchList.Clear();
                int count = Mathf.Min(perFrame, target - created);
                for (int i = 0; i < count; i++)
                {
                    // Each instance is deactivated immediately after it is created.
                    GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
                    if (go != null)
                        go.SetActive(false);
                    batchList.Add(go);
                    created++;
                }
                // The batch stays alive for one frame, is destroyed, and another frame passes. For
                // example, a target of 40 runs as batches of 16, 16 and 8 over six frames.
                yield return null;
                for (int i = 0; i < batchList.Count; i++)
                {
                    if (batchList[i] != null)
                        Object.Destroy(batchList[i]);
                }
                yield return null;
            }
        }
    }

    /// <summary>
    /// Looks up a public static GameObjectPool.GetCreatedCountByKey by reflection and passes it the
    /// prefab's instance ID. A missing method, an exception or a non-int result all give 0, and
    /// negative results are clamped to 0.
    /// </summary>
    private static int GetCreatedCountSafe(GameObject prefab)
    {
        if (prefab == null)
            return 0;

        try
        {
            if (cachedGetCreatedCountByKey == null)
                cachedGetCreatedCountByKey = typeof(GameObjectPool).GetMethod("GetCreatedCountByKey", BindingFlags.Public | BindingFlags.Static);

            if (cachedGetCreatedCountByKey == null)
                return 0;

            if (cachedGetCreatedCountArgs == null)
                cachedGetCreatedCountArgs = new object[1];

            cachedGetCreatedCountArgs[0] = prefab.GetInstanceID();
            object result = cachedGetCreatedCountByKey.Invoke(null, cachedGetCreatedCountArgs);
            return result is int i ? Mathf.Max(0, i) : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static GameObject LoadPrefabFromResources(string resourcesPath)
    {
        // Null, empty or whitespace paths return null without a warning. Other paths are trimmed
        // before loading.
        if (string.IsNullOrWhiteSpace(resourcesPath))
            return null;
        GameObject go = Resources.Load<GameObject>(resourcesPath.Trim());
        if (go == null)
            Debug.LogWarning("[StagePoolWarmup] Prefab not found in Resources: " + resourcesPath);
        return go;
    }

    // =========================
    // Fade overlay
    // =========================
    private static GameObject CreateBlackOverlay(out CanvasGroup cg)
    {
        GameObject root = new GameObject(FadeOverlayObjectName);
        // Kept across scene loads, so the overlay survives scene changes made while the screen is
        // dark.
        Object.DontDestroyOnLoad(root);

        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 32767 is the largest sorting order a Canvas accepts, so this canvas draws above any
        // canvas with a lower order.
        canvas.sortingOrder = 32767;

        cg = root.AddComponent<CanvasGroup>();
        cg.alpha = 0f;
        // Together with the image's raycastTarget, this stops pointer input from reaching UI
        // underneath for the whole time the overlay exists.
        cg.blocksRaycasts = true;
        cg.interactable = true;

        GameObject imgGo = new GameObject("Fade");
        imgGo.transform.SetParent(root.transform, false);

        Image img = imgGo.AddComponent<Image>();
        img.color = Color.black;
        img.raycastTarget = true;

        RectTransform rect = imgGo.GetComponent<RectTransform>();
        // Zero offsets with full anchors stretch the image over the entire canvas.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;

        return root;
    }

    /// <summary>
    /// Uses unscaled delta time, so the fade still runs when Time.timeScale is 0. A duration of
    /// zero or less snaps straight to the end value.
    /// </summary>
    private static IEnumerator Fade(CanvasGroup cg, float from, float to, float seconds)
    {
        if (cg == null)
            yield break;

        float sec = Mathf.Max(0f, seconds);
        if (sec <= 0f)
        {
            cg.alpha = to;
            yield break;
        }

        cg.alpha = from;

        float t = 0f;
        while (t < sec)
        {
            t += Time.unscaledDeltaTime;
            float a = Mathf.Clamp01(t / sec);
            cg.alpha = Mathf.Lerp(from, to, a);
            yield return null;
        }

        // The final alpha is set exactly, so overshoot or frame timing never leaves it short of
        // the target.
        cg.alpha = to;
    }
}
