/*
 * Drives a boss that drifts around the upper part of the screen and layers its attacks by HP
 * ratio. Each Tick looks up per-origin runtime state by Transform instance ID, then moves the boss
 * and fires. Sword waves aimed at the player and random radial bursts run in every phase. A spiral
 * of black bullets joins at phase 2, a second spiral turning the other way at phase 3, and a
 * stream of small random bullets at phase 4. Prefabs load lazily from Resources into each runtime
 * entry. ResetState and OnPhaseEnd drop all entries, so the next Tick rebuilds them with zeroed
 * timers and every attack fires on its first eligible frame.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/Spell 4 (Final)")]
public sealed class Stage4_4_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    /// <summary>
    /// Values are ordered so Tick can compare with &gt;=, and each higher phase keeps every lower
    /// phase's attacks.
    /// </summary>
    private enum Phase
    {
        Phase1 = 1,
        Phase2 = 2,
        Phase3 = 3,
        Phase4 = 4
    }

    /// <summary>
    /// HP ratios at or below which each phase begins. GetPhase tests phase 4 first, so a ratio of
    /// 0.6 gives Phase3 (0.6 &lt;= 0.70 but &gt; 0.50).
    /// </summary>
    [Header("HP Phase Thresholds")]
    [SerializeField] private float phase2HpRatio = 0.85f;
    [SerializeField] private float phase3HpRatio = 0.70f;
    [SerializeField] private float phase4HpRatio = 0.50f;

    [Header("Boss Movement (Top area)")]
    [SerializeField] private float moveSpeed = 0.5f;
    [Tooltip("到達判定距離（おすすめ: 0.15）")]
    [SerializeField] private float arriveDistance = 0.15f;
    /// <summary>
    /// Seconds the boss stays still after reaching a target before it picks the next one.
    /// </summary>
    [SerializeField] private float arriveWaitSeconds = 5.0f;
    [Tooltip("次の移動先は現在位置からこの半径以内（world units）")]
    [SerializeField] private float moveStepRadius = 2f;
    [Tooltip("Viewport範囲（画面外に出ない＆ギリギリすぎない）。Yは上1/3以上に固定。")]
    [SerializeField] private float moveXMinViewport = 0.12f;
    [SerializeField] private float moveXMaxViewport = 0.88f;
    /// <summary>
    /// PickRandomTopTarget raises this to at least 0.67 before use.
    /// </summary>
    [SerializeField] private float moveYMinViewport = 0.70f;
    [SerializeField] private float moveYMaxViewport = 0.93f;

    /// <summary>
    /// Paths are trimmed before loading. A blank path or failed load leaves the matching attack
    /// silent, because each attack returns early on a null prefab.
    /// </summary>
    [Header("Prefabs (Resources)")]
    [SerializeField] private string swordPrefabPath = "Prefabs/BossBullets/stage4_shot_sword";
    [SerializeField] private string blackPrefabPath = "Prefabs/BossBullets/stage4_shot_black";
    [SerializeField] private string smallePrefabPath = "Prefabs/BossBullets/stage4_shot_smalle";

    [Header("Phase1 - Sword")]
    [Tooltip("剣スプライトの向き補正（剣先が上向きなら0でOK）")]
    [SerializeField] private float swordRotationExtraDeg = 0f;
    [SerializeField] private float swordWaveInterval = 5.0f;
    [SerializeField] private float swordShotInterval = 0.1f;
    /// <summary>
    /// Clamped to 1..32 when a wave starts.
    /// </summary>
    [SerializeField] private int swordShotsPerWave = 8;
    [SerializeField] private float swordSpeed = 6f;

    [Header("Phase1 - Radial Rule Bullets")]
    [SerializeField] private float radialInterval = 0.5f;
    /// <summary>
    /// Clamped to 1..200. Each bullet gets its own random angle, so a burst is not an evenly spaced
    /// ring.
    /// </summary>
    [SerializeField] private int radialCount = 16;
    [SerializeField] private float radialSpeed = 2f;

    [Header("Phase2/3 - Spiral (Black)")]
    [SerializeField] private float spiralInterval = 0.2f;
    [SerializeField] private float spiralSpeed = 4f;
    [SerializeField] private float spiralEmitRadius = 0.9f;
    /// <summary>
    /// Its absolute value is used, and a value near zero falls back to 10 degrees.
    /// </summary>
    [SerializeField] private float spiralStepDeg = 10f;

    [Header("Phase4 - Extra (Smalle)")]
    [SerializeField] private float smalleInterval = 0.05f;
    [SerializeField] private float smalleSpeed = 1f;

    /// <summary>
    /// Keyed by origin instance ID, so one asset can drive several bosses without sharing
    /// cooldowns, movement or spiral angles.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    private sealed class Runtime
    {
        public Camera cam;
        public BossHealth bossHealth;

        public Vector3 moveTarget;
        public bool hasTarget;
        public float waitTimer;

        /// <summary>
        /// swordWaveCd counts down to the next wave, while swordShotsRemaining and swordShotCd pace
        /// the shots inside the current wave.
        /// </summary>
        public float swordWaveCd;
        public int swordShotsRemaining;
        public float swordShotCd;

        public float radialCd;

        /// <summary>
        /// Each spiral direction has its own cooldown and angle, so the phase 3 spiral runs
        /// independently of the phase 2 one.
        /// </summary>
        public float spiralCdCw;
        public float spiralCdCcw;
        public float spiralAngleCw;
        public float spiralAngleCcw;

        public float smalleCd;

        public GameObject swordPrefab;
        public GameObject blackPrefab;
        public GameObject smallePrefab;
    }

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        WarmupPrefabs();
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Clearing here means a later phase that reuses this asset starts with fresh timers and a
        // new movement target.
        runtimeByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (origin == null) return;

        int key = origin.GetInstanceID();
        // A missing or null entry is rebuilt. bossHealth is looked up once, on origin or its
        // parents; if none is found, GetPhase keeps the pattern in Phase1.
        if (!runtimeByOriginId.TryGetValue(key, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                cam = Camera.main,
                bossHealth = origin.GetComponentInParent<BossHealth>(),
                swordWaveCd = 0f,
                swordShotsRemaining = 0,
                swordShotCd = 0f,
                radialCd = 0f,
                spiralCdCw = 0f,
                spiralCdCcw = 0f,
                spiralAngleCw = 0f,
                spiralAngleCcw = 0f,
                smalleCd = 0f
            };
            runtimeByOriginId[key] = r;
        }

        // The camera is fetched again on every Tick until one exists. Without a camera the whole
        // Tick is skipped, because movement needs viewport conversion.
        if (r.cam == null)
        {
            r.cam = Camera.main;
        }
        if (r.cam == null) return;

        float dt = Time.deltaTime;
        // A zero frame time, as when timeScale is 0, freezes all countdowns and movement.
        if (dt <= 0f) return;

        // Movement runs before firing, so this frame's bullets spawn from the updated position.
        TickMovement(r, origin, dt);

        Phase phase = GetPhase(r.bossHealth);

        // Phase1
        TickSword(r, origin, player, dt);
        TickRadial(emitter, origin.position, r, dt);

        // Phase2
        if (phase >= Phase.Phase2)
        {
            // The phase checks are cumulative: at Phase4 both spirals and the small bullets all
            // fire in the same Tick.
            TickSpiral(r, origin.position, dt, clockwise: true);
        }

        // Phase3
        if (phase >= Phase.Phase3)
        {
            TickSpiral(r, origin.position, dt, clockwise: false);
        }

        // Phase4
        if (phase >= Phase.Phase4)
        {
            TickSmalle(r, origin.position, dt);
        }
    }

    private Phase GetPhase(BossHealth bh)
    {
        // Missing health is treated as full HP.
        float ratio = bh != null ? bh.GetHpRatio() : 1f;
        if (ratio <= phase4HpRatio) return Phase.Phase4;
        if (ratio <= phase3HpRatio) return Phase.Phase3;
        if (ratio <= phase2HpRatio) return Phase.Phase2;
        return Phase.Phase1;
    }

    // ================= Movement =================

    private void TickMovement(Runtime r, Transform origin, float dt)
    {
        // While waiting, the boss neither moves nor picks a target.
        if (r.waitTimer > 0f)
        {
            r.waitTimer -= dt;
            return;
        }

        if (!r.hasTarget)
        {
            r.moveTarget = PickRandomTopTarget(r, origin.position, origin.position.z);
            r.hasTarget = true;
        }

        float speed = Mathf.Max(0.01f, moveSpeed);
        Vector3 pos = origin.position;
        Vector3 target = r.moveTarget;
        // The target's z is matched to the boss's, so the arrival distance is measured in XY only.
        target.z = pos.z;

        float arrive = Mathf.Max(0.01f, arriveDistance);
        float sqr = (target - pos).sqrMagnitude;
        // The boss snaps once within arriveDistance; with 0.15 that means a squared distance of at
        // most 0.0225. It then starts the wait and clears the target.
        if (sqr <= arrive * arrive)
        {
            origin.position = target;
            r.hasTarget = false;
            r.waitTimer = Mathf.Max(0f, arriveWaitSeconds);
            return;
        }

        // MoveTowards never overshoots, so the arrival check catches the target on a later frame.
        origin.position = Vector3.MoveTowards(pos, target, speed * dt);
    }

    private Vector3 PickRandomTopTarget(Runtime r, Vector3 aroundWorld, float zPlane)
    {
        // Viewport bounds are clamped to 0..1 and swapped if reversed, so the range checks below
        // always see min <= max for X.
        float xMin = Mathf.Clamp01(moveXMinViewport);
        float xMax = Mathf.Clamp01(moveXMaxViewport);
        if (xMax < xMin)
        {
            (xMin, xMax) = (xMax, xMin);
        }

        float yMin = Mathf.Clamp01(moveYMinViewport);
        float yMax = Mathf.Clamp01(moveYMaxViewport);
        if (yMax < yMin)
        {
            (yMin, yMax) = (yMax, yMin);
        }

        // Yは画面上1/3以上に固定
        float minY = Mathf.Max(0.67f, yMin);
        float maxY = yMax;

        // Distance from the camera to the boss's z plane. It is passed as viewport z in the
        // fallback so ViewportToWorldPoint lands at that depth.
        float zCamToPlane = zPlane - r.cam.transform.position.z;
        float stepR = Mathf.Max(0.01f, moveStepRadius);

        // ランダムに数回試して、ビューポート範囲内に収まる点を探す（現在位置から近場のみ）
        Vector3 basePoint = aroundWorld;
        basePoint.z = zPlane;

        // Up to 24 random candidates are tried within moveStepRadius of the current position.
        for (int i = 0; i < 24; i++)
        {
            // 円の内部から一様に（中心に寄りすぎない）
            float ang = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            // Taking the square root of a uniform value spreads points evenly over the disc's
            // area. For example, Random.value 0.25 gives half of stepR.
            float dist = Mathf.Sqrt(Random.value) * stepR;
            Vector3 candidate = basePoint + new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist, 0f);
            candidate.z = zPlane;

            Vector3 vp = r.cam.WorldToViewportPoint(candidate);
            // Points behind the camera are rejected.
            if (vp.z < 0f) continue;
            if (vp.x < xMin || vp.x > xMax || vp.y < minY || vp.y > maxY) continue;
            return candidate;
        }

        // フォールバック：現在位置をビューポート範囲内へ補正してからZを復元
        Vector3 vpFallback = r.cam.WorldToViewportPoint(basePoint);
        vpFallback.x = Mathf.Clamp(vpFallback.x, xMin, xMax);
        vpFallback.y = Mathf.Clamp(vpFallback.y, minY, maxY);
        Vector3 fallbackWorld = r.cam.ViewportToWorldPoint(new Vector3(vpFallback.x, vpFallback.y, zCamToPlane));
        fallbackWorld.z = zPlane;
        return fallbackWorld;
    }

    // ================= Sword =================

    private void TickSword(Runtime r, Transform origin, Transform player, float dt)
    {
        // Without a player, the sword timers do not advance.
        if (player == null) return;

        r.swordWaveCd -= dt;

        // A wave starts only when its cooldown has run out and the previous wave has finished. The
        // wave cooldown resets at the wave's start, so with defaults the 8 shots take about 0.7 s
        // and the next wave begins 5 s after the first.
        if (r.swordWaveCd <= 0f && r.swordShotsRemaining <= 0)
        {
            r.swordShotsRemaining = Mathf.Clamp(swordShotsPerWave, 1, 32);
            r.swordShotCd = 0f;
            r.swordWaveCd = Mathf.Max(0.1f, swordWaveInterval);
        }

        if (r.swordShotsRemaining <= 0) return;

        r.swordShotCd -= dt;
        if (r.swordShotCd > 0f) return;

        // The shot is counted and its cooldown reset before loading or spawning, so a missing
        // prefab or failed spawn still uses up that shot.
        r.swordShotCd = Mathf.Max(0.01f, swordShotInterval);
        r.swordShotsRemaining--;

        EnsurePrefabsLoaded(r);
        if (r.swordPrefab == null) return;

        Vector3 bossPos = origin.position;
        // Converting to Vector2 drops z. An aim vector of almost zero falls back to straight down.
        Vector2 aimDir = (player.position - bossPos);
        if (aimDir.sqrMagnitude < 0.0001f) aimDir = Vector2.down;
        aimDir.Normalize();

        GameObject go = GameObjectPool.Spawn(r.swordPrefab, bossPos, Quaternion.identity);
        if (go == null) return;

        Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
        // The body is made kinematic with no gravity, so physics does not pull the sword and its
        // motion comes from EnemyBullet.
        if (rb == null) rb = go.AddComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;

        // Optional components by name (project may define them elsewhere)
        EnsureSwordHelperTypes();

        // Helper components are looked up by type name. If present they are added when missing and
        // then enabled, because pooled objects may come back disabled.
        if (cachedSwordMarkerType != null)
        {
            MonoBehaviour marker = go.GetComponent(cachedSwordMarkerType) as MonoBehaviour;
            if (marker == null) marker = go.AddComponent(cachedSwordMarkerType) as MonoBehaviour;
            if (marker != null) marker.enabled = true;
        }

        if (cachedSwordEraserType != null)
        {
            MonoBehaviour eraser = go.GetComponent(cachedSwordEraserType) as MonoBehaviour;
            if (eraser == null) eraser = go.AddComponent(cachedSwordEraserType) as MonoBehaviour;
            if (eraser != null)
            {
                eraser.enabled = true;
                // Sets the public instance field shouldErase to true only if the eraser type
                // defines it.
                cachedSwordEraserShouldEraseField?.SetValue(eraser, true);
            }
        }

        EnemyBullet b = go.GetComponent<EnemyBullet>();
        if (b != null)
        {
            b.enabled = true;
            b.Init(aimDir, Mathf.Max(0.01f, swordSpeed));
            // The extra rotation multiplies whatever rotation Init left on the sword.
            if (Mathf.Abs(swordRotationExtraDeg) > 0.0001f)
            {
                go.transform.rotation = go.transform.rotation * Quaternion.Euler(0f, 0f, swordRotationExtraDeg);
            }
        }
    }

    /// <summary>
    /// Static caches are shared by every instance of this asset.
    /// </summary>
    private static System.Type cachedSwordMarkerType;
    private static System.Type cachedSwordEraserType;
    private static FieldInfo cachedSwordEraserShouldEraseField;

    private static void EnsureSwordHelperTypes()
    {
        // Returns early only when both types were found; otherwise the lookup repeats on each
        // call.
        if (cachedSwordMarkerType != null && cachedSwordEraserType != null) return;

        // Search only in the player/boss assembly to avoid scanning everything
        Assembly asm = typeof(BulletEmitter).Assembly;
        // Assembly.GetType matches full names, so these resolve only to types declared without a
        // namespace in the BulletEmitter assembly.
        cachedSwordMarkerType = asm.GetType("Stage4SwordMarker");
        cachedSwordEraserType = asm.GetType("Stage4SwordEraser");
        if (cachedSwordEraserType != null)
        {
            cachedSwordEraserShouldEraseField = cachedSwordEraserType.GetField("shouldErase", BindingFlags.Instance | BindingFlags.Public);
        }
    }

    // ================= Phase1 radial =================

    private void TickRadial(BulletEmitter emitter, Vector3 originPos, Runtime r, float dt)
    {
        if (emitter == null || r == null) return;

        r.radialCd -= dt;
        if (r.radialCd > 0f) return;

        // Floored to 0.05 s, so a zero or negative interval cannot fire a burst every frame.
        r.radialCd = Mathf.Max(0.05f, radialInterval);

        int count = Mathf.Clamp(radialCount, 1, 200);
        float speed = Mathf.Max(0.01f, radialSpeed);

        for (int i = 0; i < count; i++)
        {
            float ang = Random.Range(0f, 360f);
            // A positive Z rotation of up turns counter-clockwise in Unity, so 90 degrees gives
            // the direction (-1, 0).
            Vector2 d = (Quaternion.Euler(0f, 0f, ang) * Vector3.up).normalized;
            emitter.Fire(originPos, d, speed);
        }
    }

    // ================= Phase2/3 spiral (black) =================

    private void TickSpiral(Runtime r, Vector3 bossPos, float dt, bool clockwise)
    {
        if (r == null) return;
        EnsurePrefabsLoaded(r);
        if (r.blackPrefab == null) return;

        // Each direction decrements and resets only its own cooldown.
        if (clockwise)
        {
            r.spiralCdCw -= dt;
            if (r.spiralCdCw > 0f) return;
            r.spiralCdCw = Mathf.Max(0.01f, spiralInterval);
        }
        else
        {
            r.spiralCdCcw -= dt;
            if (r.spiralCdCcw > 0f) return;
            r.spiralCdCcw = Mathf.Max(0.01f, spiralInterval);
        }

        float stepDeg = Mathf.Abs(spiralStepDeg);
        if (stepDeg < 0.0001f) stepDeg = 10f;

        if (clockwise)
        {
            // The Cw angle grows while the Ccw angle shrinks, so the two spirals turn opposite
            // ways. C# % keeps the sign, so -370 wraps to -10.
            r.spiralAngleCw += stepDeg;
            if (r.spiralAngleCw >= 360f || r.spiralAngleCw <= -360f) r.spiralAngleCw %= 360f;
        }
        else
        {
            r.spiralAngleCcw -= stepDeg;
            if (r.spiralAngleCcw >= 360f || r.spiralAngleCcw <= -360f) r.spiralAngleCcw %= 360f;
        }

        float baseAngle = clockwise ? r.spiralAngleCw : r.spiralAngleCcw;

        // 2 streams with 180 offset
        float emitR = Mathf.Max(0.01f, spiralEmitRadius);
        float speed = Mathf.Max(0.01f, spiralSpeed);
        // Each shot fires two bullets 180 degrees apart from the same base angle.
        FireSpiralFromPoint(r.blackPrefab, bossPos, baseAngle, emitR, speed);
        FireSpiralFromPoint(r.blackPrefab, bossPos, baseAngle + 180f, emitR, speed);
    }

    private void FireSpiralFromPoint(GameObject prefab, Vector3 bossPos, float angleDeg, float emitRadius, float speed)
    {
        Vector2 d = (Quaternion.Euler(0f, 0f, angleDeg) * Vector3.up).normalized;
        // The spawn point is pushed out along the firing direction; angle 0 with radius 0.9 spawns
        // 0.9 units above the boss.
        Vector3 spawnPos = bossPos + new Vector3(d.x, d.y, 0f) * emitRadius;

        GameObject go = GameObjectPool.Spawn(prefab, spawnPos, Quaternion.identity);
        if (go == null) return;

        EnemyBullet b = go.GetComponent<EnemyBullet>();
        if (b == null)
        {
            // A spawned object without EnemyBullet cannot move, so it goes straight back to the
            // pool.
            GameObjectPool.Despawn(go);
            return;
        }

        b.enabled = true;
        b.Init(d, speed);
    }

    // ================= Phase4 smalle =================

    private void TickSmalle(Runtime r, Vector3 bossPos, float dt)
    {
        if (r == null) return;
        EnsurePrefabsLoaded(r);
        if (r.smallePrefab == null) return;

        r.smalleCd -= dt;
        if (r.smalleCd > 0f) return;

        // Floored to 0.005 s.
        r.smalleCd = Mathf.Max(0.005f, smalleInterval);
        float speed = Mathf.Max(0.01f, smalleSpeed);

        // The direction is random on every shot, unlike the spirals' stepped angles.
        float ang = Random.Range(0f, 360f);
        Vector2 d = (Quaternion.Euler(0f, 0f, ang) * Vector3.up).normalized;

        GameObject go = GameObjectPool.Spawn(r.smallePrefab, bossPos, Quaternion.identity);
        if (go == null) return;

        EnemyBullet b = go.GetComponent<EnemyBullet>();
        if (b == null)
        {
            GameObjectPool.Despawn(go);
            return;
        }

        b.enabled = true;
        b.Init(d, speed);
    }

    // ================= Resources load =================

    private void EnsurePrefabsLoaded(Runtime r)
    {
        if (r == null) return;

        // Each prefab loads only while its slot is null and its path is not blank, so a failed
        // load is tried again on the next call.
        if (r.swordPrefab == null && !string.IsNullOrWhiteSpace(swordPrefabPath))
        {
            r.swordPrefab = Resources.Load<GameObject>(swordPrefabPath.Trim());
        }
        if (r.blackPrefab == null && !string.IsNullOrWhiteSpace(blackPrefabPath))
        {
            r.blackPrefab = Resources.Load<GameObject>(blackPrefabPath.Trim());
        }
        if (r.smallePrefab == null && !string.IsNullOrWhiteSpace(smallePrefabPath))
        {
            r.smallePrefab = Resources.Load<GameObject>(smallePrefabPath.Trim());
        }
    }

    private void WarmupPrefabs()
    {
        // Loads each non-blank path when the phase starts. The results are not stored, so each
        // Runtime still fills its slots through EnsurePrefabsLoaded.
        if (!string.IsNullOrWhiteSpace(swordPrefabPath))
        {
            Resources.Load<GameObject>(swordPrefabPath.Trim());
        }
        if (!string.IsNullOrWhiteSpace(blackPrefabPath))
        {
            Resources.Load<GameObject>(blackPrefabPath.Trim());
        }
        if (!string.IsNullOrWhiteSpace(smallePrefabPath))
        {
            Resources.Load<GameObject>(smallePrefabPath.Trim());
        }
    }
}
