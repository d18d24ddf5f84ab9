/*
 * Drives a boss spell pattern that hides the boss, draws a shrinking circular field centered on
 * the screen, and fires rings of bullets from the circle's edge toward its center with a sweeping
 * angle offset. Tick keeps one Runtime per origin transform. It first shrinks the circle from
 * startRadius to endRadius without firing, then runs Phase1 (one sweep), a wait, Phase2 (a reverse
 * sweep), another wait, and Phase3 (both sweeps at once, looping). When Phase3 completes its first
 * sweep, it shrinks the circle further toward phase3EndRadius, shortens the fire interval and
 * starts a pooled black-bullet barrage. OnPhaseStart hides the boss and preloads the black prefab,
 * and OnPhaseEnd destroys the field objects and restores the boss.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/Spell 3")]
public sealed class Stage4_3_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    private enum Phase
    {
        Phase1,
        WaitPhase2,
        Phase2,
        WaitPhase3,
        Phase3,
        Done
    }

    /// <summary>
    /// Per-origin state that Tick creates lazily; it owns the field GameObject made by EnsureField,
    /// which OnPhaseEnd destroys.
    /// </summary>
    private sealed class Runtime
    {
        public Camera cam;
        /// <summary>
        /// Counts from the moment this runtime is created; it drives the initial shrink and holds
        /// back all firing until it reaches shrinkSeconds.
        /// </summary>
        public float elapsed;           // shrink elapsed
        public float spawnTimer;        // fire timer
        public float blackTimer;        // extra barrage timer

        public Stage4ObserverField field;
        public GameObject fieldRoot;

        // Phase state
        public Phase phase;
        public float phaseTimer;        // wait timer (Phase1→2, Phase2→3)
        public float phase1AimOffsetDeg;// current offset (deg)
        public float phase2AimOffsetDeg;// current offset (deg)

        // Phase3: extra shrink after 1 loop
        public bool phase3ShrinkStarted;
        public float phase3ShrinkElapsed;

        /// <summary>
        /// Set only once Phase3 starts its extra shrink; from then on Tick runs the black barrage
        /// every frame.
        /// </summary>
        public bool blackActive;
    }

    /// <summary>
    /// The boss transform, bossHidden and the cached arrays live on this asset, so every origin
    /// that ticks it shares them, unlike the per-origin Runtime.
    /// </summary>
    private Transform bossRoot;
    private SpriteRenderer[] cachedRenderers;
    private Collider2D[] cachedColliders;
    private bool bossHidden;

    /// <summary>
    /// Keyed by origin.GetInstanceID(), so each origin transform gets its own circle, timers and
    /// sweep offsets.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    // ===== Circle =====
    [Header("Circle")]
    [SerializeField] private float startRadius = 10f;
    /// <summary>
    /// The radius moves linearly from startRadius to endRadius over shrinkSeconds; at 0.0001
    /// seconds or less it starts at endRadius.
    /// </summary>
    [SerializeField] private float endRadius = 4.5f;
    [SerializeField] private float shrinkSeconds = 1f;

    [SerializeField] private float enterTurnDeg = 45f;
    [SerializeField] private float exitTurnDeg = -45f;
    /// <summary>
    /// Forwarded to the field on every tick together with the turn angles and mask/ring settings,
    /// so inspector edits take effect while running.
    /// </summary>
    [SerializeField] private float boundaryHysteresis;

    // ===== Phase 1 =====
    [Header("Spawn Phase 1 (initial)")]
    [SerializeField] private int phase1Count = 6;
    /// <summary>
    /// phase1Count, phase1SpawnRadius and phase1BulletSpeed are used by SpawnSweepSet in every
    /// phase, not only in Phase1.
    /// </summary>
    [SerializeField] private float phase1SpawnRadius = 10f;      // spawn on edge of max circle
    [SerializeField] private float phase1BulletSpeed = 3f;
    /// <summary>
    /// Used as the fire interval in every phase except Phase3 after its first loop; Tick clamps it
    /// to at least 0.02 seconds.
    /// </summary>
    [SerializeField] private float phase1SpawnInterval = 1f;

    [Tooltip("Phase1: 最初の中心狙いからの角度オフセット（度）。例: +50")]
    [SerializeField] private float phase1AimStartDeg = 35f;
    [Tooltip("Phase1: 最後の中心狙いからの角度オフセット（度）。例: -50（この角度を撃ったらPhase1終了）")]
    [SerializeField] private float phase1AimEndDeg = -35f;
    [Tooltip("Phase1: 発射ごとにオフセットをずらす量（度）。例: -10")]
    [SerializeField] private float phase1AimStepDeg = -5f;

    // ===== Phase Transition =====
    [Header("Phase Transition")]
    [Tooltip("Phase1の最終弾を撃ってから、Phase2開始まで待つ秒数")]
    [SerializeField] private float phase1ToPhase2DelaySeconds = 4f;
    [Tooltip("Phase2の最終弾を撃ってから、Phase3開始まで待つ秒数")]
    [SerializeField] private float phase2ToPhase3DelaySeconds = 4f;

    // ===== Phase 2 (逆スイープ) =====
    [Header("Spawn Phase 2")]
    [Tooltip("Phase2: 逆スイープ（-35→+35）")]
    [SerializeField] private float phase2AimStartDeg = -35f;
    [SerializeField] private float phase2AimEndDeg = 35f;
    [SerializeField] private float phase2AimStepDeg = 5f;

    // ===== Phase3 (最後は交互) =====
    [Header("Phase 3: Circle Shrink After 1 Loop")]
    [Tooltip("Phase3で1周（最初にendへ到達）した後、半径をこの値まで縮める")]
    [SerializeField] private float phase3EndRadius = 3f;

    /// <summary>
    /// Tick clamps this to at least 0.01 seconds.
    /// </summary>
    [Tooltip("Phase3の追加縮小にかける秒数（例: 10秒で 5→3）")]
    [SerializeField] private float phase3ShrinkSeconds = 10f;

    [Tooltip("Phase3で1周した後の発射間隔（秒）")]
    [SerializeField] private float phase3SpawnIntervalAfterFirstLoop = 0.6f;

    [Tooltip("Phase3で1周した後の角度ステップ（度）。Phase1側は-、Phase2側は+で適用する")]
    [SerializeField] private float phase3AimStepDegAfterFirstLoop = 3f;

    // ===== Extra Barrage (black bullet, like Stage4_1) =====
    [Header("Extra Barrage (Black Bullet)")]
    [Tooltip("Resources path (no ext) for black bullet prefab. e.g. Resources/Prefabs/BossBullets/stage4_shot_black.prefab -> \"Prefabs/BossBullets/stage4_shot_black\"")]
    [SerializeField] private string blackBulletPrefabResourcesPath = "Prefabs/BossBullets/stage4_shot_black";
    [SerializeField] private float blackSpawnInterval = 1.0f;
    /// <summary>
    /// Clamped to 1..60 per burst; black bullets come from GameObjectPool rather than from the
    /// field.
    /// </summary>
    [SerializeField] private int blackSpawnCount = 2;
    [SerializeField] private float blackSpawnRadius = 10f;   // Stage4_1と同じく「最大円の周り」に出す
    [SerializeField] private float blackSpeed = 0.5f;
    /// <summary>
    /// Clamped to 0..60 degrees; each black bullet gets its own uniform offset within plus or minus
    /// this range from the center direction.
    /// </summary>
    [SerializeField] private float blackAimJitterDeg = 5f;

    // ===== Mask / Ring =====
    [Header("Mask / Ring")]
    [SerializeField] private float outsideMaskAlpha = 0.9411765f;
    [SerializeField] private int maskSortingOrder = 4000;
    [SerializeField] private float maskRadiusInset = 0.1f;

    [SerializeField] private bool showRing;
    [SerializeField] private float ringAlpha = 0.65f;
    [SerializeField] private int ringSortingOrder = 3990;
    [SerializeField] private float ringThicknessWorld = 0.10f;
    
    /// <summary>
    /// Filled on the first successful Resources.Load and reused afterwards.
    /// </summary>
    private GameObject cachedBlackBulletPrefab;

    /// <summary>リトライ時に runtime 辞書を空にする。</summary>
    public override void ResetState(ref PatternState state)
    {
        // Clearing the dictionary makes the next Tick build a new Runtime, so the pattern restarts
        // at Phase1 with a full-size circle and a newly created field.
        base.ResetState(ref state);

        // 辞書クリア（origin起点の残骸防止）
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Kept so HideBoss can find the renderers and colliders; a null controller leaves bossRoot
        // null, and hiding then does nothing.
        bossRoot = controller != null ? controller.transform : null;
        HideBoss(true);

        // ensure black prefab loaded (optional, cached)
        EnsureBlackBulletPrefabLoaded();
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // cleanup circle(s)
        foreach (var kv in runtimeByOriginId)
        {
            var r = kv.Value;
            if (r != null && r.fieldRoot != null)
                UnityEngine.Object.Destroy(r.fieldRoot);
        }
        runtimeByOriginId.Clear();

        HideBoss(false);
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;
        // Hides the boss whenever it is not already hidden, so the boss is hidden even if
        // OnPhaseStart has not run or a previous OnPhaseEnd restored it.
        if (!bossHidden) HideBoss(true);

        int key = origin.GetInstanceID();
        // A missing or null entry is replaced with fresh state that starts in Phase1 with both
        // sweep offsets at their start angles.
        if (!runtimeByOriginId.TryGetValue(key, out var r) || r == null)
        {
            r = new Runtime
            {
                elapsed = 0f,
                spawnTimer = 0f,
                blackTimer = 0f,

                phase1AimOffsetDeg = phase1AimStartDeg,
                phase = Phase.Phase1,
                phaseTimer = 0f,
                phase2AimOffsetDeg = phase2AimStartDeg,

                phase3ShrinkStarted = false,
                phase3ShrinkElapsed = 0f,
                blackActive = false
            };
            runtimeByOriginId[key] = r;
        }

        // Camera.main is looked up until one is found; with no camera, nothing runs this frame,
        // including the circle update.
        if (r.cam == null) r.cam = Camera.main;
        if (r.cam == null) return;

        float dt = Time.deltaTime;
        // A zero delta, such as while Time.timeScale is 0, freezes the whole pattern.
        if (dt <= 0f) return;

        r.elapsed += dt;

        // this is the z-plane for circle UI and bullets
        float zPlane = origin.position.z;

        // vx,vy は画面中央固定、zPlane はボス原点から取得。
        var center = GetViewportWorld(r.cam, 0.5f, 0.5f, zPlane);

        // ----- circle current radius -----
        float t = Mathf.Clamp01(shrinkSeconds <= 0.0001f ? 1f : r.elapsed / shrinkSeconds);
        // Example with the defaults: half a second into a 1 second shrink, t is 0.5 and the radius
        // is Lerp(10, 4.5, 0.5) = 7.25.
        float currentRadius = Mathf.Lerp(startRadius, endRadius, t);

        // Phase3 first loop complete -> continue shrinking to phase3EndRadius
        // phase3EndRadius == endRadius の場合は縮小しない
        if (r.phase3ShrinkStarted)
        {
            r.phase3ShrinkElapsed += dt;
            float s = Mathf.Max(0.01f, phase3ShrinkSeconds);
            float t2 = Mathf.Clamp01(r.phase3ShrinkElapsed / s);
            // Replaces the initial radius outright, starting from endRadius; with the defaults the
            // radius goes from 4.5 to 3 over 10 seconds, so 5 seconds in it is 3.75.
            currentRadius = Mathf.Lerp(endRadius, phase3EndRadius, t2);
        }

        // ----- circle UI update (Stage4_1方式) -----
        EnsureField(r, emitter, r.cam, zPlane);
        if (r.field != null)
        {
            r.field.EnterTurnDeg = enterTurnDeg;
            r.field.ExitTurnDeg = exitTurnDeg;
            r.field.BoundaryHysteresis = boundaryHysteresis;

            r.field.OutsideMaskAlpha = outsideMaskAlpha;
            r.field.MaskSortingOrder = maskSortingOrder;
            r.field.MaskRadiusInset = maskRadiusInset;

            r.field.ShowRing = showRing;
            r.field.RingAlpha = ringAlpha;
            r.field.RingSortingOrder = ringSortingOrder;
            r.field.RingThicknessWorld = ringThicknessWorld;

            r.field.SetCircle(center, currentRadius, zPlane);
        }

        // ----- shrink の前は何も撃たない -----
        if (r.elapsed < Mathf.Max(0f, shrinkSeconds)) return;

        // ----- Extra barrage (black bullet) -----
        if (r.blackActive)
        {
            // Runs before the phase logic and apart from spawnTimer, so black bursts keep their
            // own rhythm.
            TickBlackBarrage(r, center, zPlane, dt);
        }

        // ===== Phase Wait / Transition =====
        if (r.phase == Phase.WaitPhase2 || r.phase == Phase.WaitPhase3)
        {
            // While waiting, this timer counts down and the phase switch below falls to its
            // default case, so the spawn timer keeps reloading but nothing is fired.
            r.phaseTimer -= dt;
            if (r.phaseTimer <= 0f)
            {
                r.spawnTimer = 0f; // 遷移直後に即射ちされないように
                if (r.phase == Phase.WaitPhase2)
                {
                    r.phase = Phase.Phase2;
                    r.phase2AimOffsetDeg = phase2AimStartDeg;
                }
                else
                {
                    // Phase3 restarts both sweeps from their start angles so the two spirals begin
                    // together.
                    r.phase = Phase.Phase3;
                    r.phase1AimOffsetDeg = phase1AimStartDeg;
                    r.phase2AimOffsetDeg = phase2AimStartDeg;
                }
            }
        }

        // ===== Wait（Phase遷移中は待機扱い）=====
        r.spawnTimer -= dt;
        if (r.spawnTimer > 0f) return;

        // The shorter Phase3 interval applies only once the extra shrink has begun.
        float interval =
            (r.phase == Phase.Phase3 && r.phase3ShrinkStarted) ? phase3SpawnIntervalAfterFirstLoop :
                                                             phase1SpawnInterval;
        // The timer is reset to the full interval instead of carrying the overshoot over, so at
        // most one set fires per frame.
        r.spawnTimer = Mathf.Max(0.02f, interval);

        // ===== Phase logic =====
        switch (r.phase)
        {
            case Phase.Phase1:
            {
                // Fires at the current offset before advancing, so the end angle itself is fired
                // once before AdvanceSweep reports finished.
                SpawnSweepSet(emitter, r, center, r.phase1AimOffsetDeg);
                AdvanceSweep(ref r.phase1AimOffsetDeg, phase1AimEndDeg, phase1AimStepDeg, out bool p1Finished);

                if (p1Finished)
                {
                    r.phase = Phase.WaitPhase2;
                    // Example with the defaults: offsets 35, 30, ..., -35 give 15 sets one second
                    // apart, followed by a 4 second wait.
                    r.phaseTimer = Mathf.Max(0f, phase1ToPhase2DelaySeconds);
                }
                break;
            }
            case Phase.Phase2:
            {
                SpawnSweepSet(emitter, r, center, r.phase2AimOffsetDeg);
                AdvanceSweep(ref r.phase2AimOffsetDeg, phase2AimEndDeg, phase2AimStepDeg, out bool p2Finished);

                if (p2Finished)
                {
                    r.phase = Phase.WaitPhase3;
                    r.phaseTimer = Mathf.Max(0f, phase2ToPhase3DelaySeconds);
                }
                break;
            }
            case Phase.Phase3:
            {
                // 毎発射で両側スイープ（Phase1+Phase2の組が重なった状態）
                SpawnSweepSet(emitter, r, center, r.phase1AimOffsetDeg);
                // Each spawn fires two full rings, one per sweep, so Phase3 emits twice as many
                // bullets per set as the earlier phases.
                SpawnSweepSet(emitter, r, center, r.phase2AimOffsetDeg);

                // Phase3は「最初に1周（初回end到達）したら半径を追加で縮小」
                float absStep = Mathf.Abs(phase3AimStepDegAfterFirstLoop);
                // After the first loop both sweeps step by the same magnitude, each toward its own
                // end; a magnitude of 0.0001 or less falls back to the per-phase steps.
                float p3Step1 = (r.phase3ShrinkStarted && absStep > 0.0001f) ? -absStep : phase1AimStepDeg;
                float p3Step2 = (r.phase3ShrinkStarted && absStep > 0.0001f) ? +absStep : phase2AimStepDeg;

                AdvanceSweep(ref r.phase1AimOffsetDeg, phase1AimEndDeg, p3Step1, out bool p1Finished);
                // A sweep that reaches its end wraps back to its start angle, so Phase3 loops with
                // no end.
                if (p1Finished) r.phase1AimOffsetDeg = phase1AimStartDeg;

                AdvanceSweep(ref r.phase2AimOffsetDeg, phase2AimEndDeg, p3Step2, out bool p2Finished);
                if (p2Finished) r.phase2AimOffsetDeg = phase2AimStartDeg;

                // 最初に「片方でも」end到達したら追加縮小開始
                if (!r.phase3ShrinkStarted && (p1Finished || p2Finished))
                {
                    // Set only once; the extra shrink and the black barrage then continue until
                    // the runtime is discarded.
                    r.phase3ShrinkStarted = true;
                    r.phase3ShrinkElapsed = 0f;

                    // 追加の黒球は「追加縮小が始まったら」出す
                    r.blackActive = true;
                    r.blackTimer = 0f;
                }

                break;
            }
            // Any phase without a case, including both wait phases, returns here without spawning.
            case Phase.Done:
            default:
                return;
        }
    }

    private void EnsureField(Runtime r, BulletEmitter emitter, Camera cam, float zPlane)
    {
        // A destroyed root compares equal to null in Unity, which triggers a rebuild here.
        if (r.field != null && r.fieldRoot != null) return;

        var go = new GameObject("Stage4_3_ObserverFieldRoot");
        // 親はつけない（BulletPool と分離）
        go.transform.position = new Vector3(0f, 0f, zPlane);

        var f = go.AddComponent<Stage4ObserverField>();
        // The field created here is the object that SpawnSweepSet spawns bullets through and that
        // tests the inside/outside boundary.
        f.Initialize(emitter, cam, zPlane);
        r.fieldRoot = go;
        r.field = f;
    }

    /// <param name="aimOffsetDeg">中心狙いからの偏差（左右スパイラル）。0 で中心狙い。</param>
    private void SpawnSweepSet(BulletEmitter emitter, Runtime r, Vector3 center, float aimOffsetDeg)
    {
        // Does nothing until EnsureField has created the field.
        if (emitter == null || r == null || r.field == null) return;

        int count = Mathf.Clamp(phase1Count, 1, 120);
        float spawnR = Mathf.Max(0.01f, phase1SpawnRadius);
        float speed = Mathf.Max(0.01f, phase1BulletSpeed);

        for (int i = 0; i < count; i++)
        {
            // Example with phase1Count 6: the angles are 0, 60, ..., 300 degrees, rotating
            // Vector2.up counterclockwise, so the first bullet spawns directly above the center.
            float ang = (360f / count) * i;
            Vector2 dir01 = (Quaternion.Euler(0f, 0f, ang) * Vector2.up).normalized;

            Vector3 spawnPos = center + new Vector3(dir01.x, dir01.y, 0f) * spawnR;

            // 基本は「中心に向けて」撃つ
            Vector2 toCenter = (center - spawnPos);
            // Because spawnPos lies on a circle around center at the same z, toCenter is -dir01
            // scaled by spawnR, and -dir01 is also the fallback.
            Vector2 baseDir = toCenter.sqrMagnitude > 0.0001f ? toCenter.normalized : -dir01;

            // A positive offset turns the aim counterclockwise away from the center, and a
            // negative one turns it clockwise.
            Vector2 aimDir = (Quaternion.Euler(0f, 0f, aimOffsetDeg) * baseDir);
            if (aimDir.sqrMagnitude > 0.0001f) aimDir = aimDir.normalized;

            // The inside/outside flag comes from the field's hysteresis test at spawn time and is
            // passed along with the bullet.
            bool inside = r.field.IsInsideWithHysteresis(spawnPos, false);
            r.field.SpawnObserverBullet(spawnPos, aimDir, speed, inside);
        }
    }

    private static void AdvanceSweep(ref float cur, float end, float step, out bool finished)
    {
        // The end check runs before stepping, and the sign of step decides whether end acts as a
        // lower or an upper bound.
        bool reachedEnd = step < 0f ? cur <= end : cur >= end;
        if (reachedEnd)
        {
            finished = true;
            return;
        }

        cur += step;
        // Overshoot is clamped to end, so the end angle is fired exactly even when the range is
        // not a multiple of the step; for example, 35 toward -35 by -15 gives 35, 20, 5, -10, -25,
        // -35.
        if (step < 0f && cur < end) cur = end;
        if (step > 0f && cur > end) cur = end;
        finished = false;
    }

    private void TickBlackBarrage(Runtime r, Vector3 center, float zPlane, float dt)
    {
        float interval = Mathf.Max(0.05f, blackSpawnInterval);
        r.blackTimer -= dt;

        int safety = 0; // 1フレームで暴発防止
        // The timer starts at 0 when the barrage activates, so the first call fires at once. Each
        // burst adds one interval: with an interval of 1 and a 3.2 second frame, 4 bursts fire and
        // 0.8 is left. Anything beyond 5 intervals stays negative and is caught up on later
        // frames.
        while (r.blackTimer <= 0f && safety < 5)
        {
            r.blackTimer += interval;
            SpawnBlackBurst(r, center, zPlane);
            safety++;
        }
    }

    private void SpawnBlackBurst(Runtime r, Vector3 center, float zPlane)
    {
        var prefab = EnsureBlackBulletPrefabLoaded();
        if (prefab == null) return;

        int n = Mathf.Clamp(blackSpawnCount, 1, 60);
        float spawnR = Mathf.Max(0.01f, blackSpawnRadius);
        float speed = Mathf.Max(0.01f, blackSpeed);
        float jitter = Mathf.Clamp(blackAimJitterDeg, 0f, 60f);

        for (int i = 0; i < n; i++)
        {
            // Each black bullet takes its own random angle on the circle, so bullets in one burst
            // may spawn close together.
            float ang = UnityEngine.Random.Range(0f, 360f);
            Vector2 dir01 = (Quaternion.Euler(0f, 0f, ang) * Vector2.up).normalized;

            // Placed on the circle of blackSpawnRadius around the center, with z forced to the
            // pattern's plane.
            Vector3 spawnPos = new Vector3(center.x + dir01.x * spawnR, center.y + dir01.y * spawnR, zPlane);

            Vector2 toCenter = new Vector2(center.x - spawnPos.x, center.y - spawnPos.y);
            Vector2 baseDir = toCenter.sqrMagnitude > 0.0001f ? toCenter.normalized : -dir01;

            float off = UnityEngine.Random.Range(-jitter, jitter);
            Vector2 aimDir = (Quaternion.Euler(0f, 0f, off) * baseDir);
            if (aimDir.sqrMagnitude > 0.0001f) aimDir = aimDir.normalized;

            GameObject go = GameObjectPool.Spawn(prefab, spawnPos, Quaternion.identity);
            // A null pool result skips this bullet; an object without EnemyBullet is handed back
            // to the pool instead of being left active.
            if (go == null) continue;

            var b = go.GetComponent<EnemyBullet>();
            if (b == null)
            {
                GameObjectPool.Despawn(go);
                continue;
            }

            // Enabled before Init so the bullet component is active whatever state the pooled
            // instance came back in.
            b.enabled = true;
            b.Init(aimDir, speed);
        }
    }

    private GameObject EnsureBlackBulletPrefabLoaded()
    {
        if (cachedBlackBulletPrefab != null) return cachedBlackBulletPrefab;
        // A blank path yields null, which makes SpawnBlackBurst skip the burst.
        if (string.IsNullOrWhiteSpace(blackBulletPrefabResourcesPath)) return null;

        cachedBlackBulletPrefab = Resources.Load<GameObject>(blackBulletPrefabResourcesPath.Trim());
        // Only a successful load is cached, so a missing prefab is retried, and warned about, on
        // every call.
        if (cachedBlackBulletPrefab == null)
        {
            Debug.LogWarning($"[Stage4_3_SpellPattern] Black bullet prefab not found. Resources/{blackBulletPrefabResourcesPath}");
        }
        return cachedBlackBulletPrefab;
    }

    // center は起点の Z に乗せる（円はボス自身の Z 上に置く想定）
    private static Vector3 GetViewportWorld(Camera cam, float vx, float vy, float zPlane)
    {
        // ViewportToWorldPoint takes z as a distance in front of the camera, so the plane's z is
        // converted to that distance; for example, a camera at z -10 and a zPlane of 0 give 10.
        // The result's z is then set to zPlane exactly.
        float z = zPlane - cam.transform.position.z;
        Vector3 w = cam.ViewportToWorldPoint(new Vector3(vx, vy, z));
        w.z = zPlane;
        return w;
    }

    private void HideBoss(bool hide)
    {
        // Without a bossRoot nothing is hidden and bossHidden stays false.
        if (bossRoot == null) return;

        if (hide)
        {
            if (bossHidden) return;
            bossHidden = true;

            // The arrays include inactive children and are kept so that unhiding re-enables
            // exactly these components, even if the hierarchy changes in the meantime.
            cachedRenderers = bossRoot.GetComponentsInChildren<SpriteRenderer>(true);
            cachedColliders = bossRoot.GetComponentsInChildren<Collider2D>(true);

            for (int i = 0; i < cachedRenderers.Length; i++) if (cachedRenderers[i] != null) cachedRenderers[i].enabled = false;
            for (int i = 0; i < cachedColliders.Length; i++) if (cachedColliders[i] != null) cachedColliders[i].enabled = false;
        }
        else
        {
            // The bossHidden guard makes repeated hide or show calls do nothing.
            if (!bossHidden) return;
            bossHidden = false;

            if (cachedRenderers != null) for (int i = 0; i < cachedRenderers.Length; i++) if (cachedRenderers[i] != null) cachedRenderers[i].enabled = true;
            if (cachedColliders != null) for (int i = 0; i < cachedColliders.Length; i++) if (cachedColliders[i] != null) cachedColliders[i].enabled = true;

            cachedRenderers = null;
            cachedColliders = null;
        }
    }
}
