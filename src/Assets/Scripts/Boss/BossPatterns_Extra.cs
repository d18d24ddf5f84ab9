/*
 * Three ScriptableObject boss patterns for the EX section. The caller drives each one through a
 * per-frame Tick that passes an emitter, the pattern origin and the player. Extra3_1 sways the
 * origin sideways while firing two four-bullet fans on separate timers: one downward and one
 * toward the player. Extra3_2 keeps per-origin runtime data in a dictionary, wanders the boss near
 * the top of the view and sprays random bursts. It also drives pooled rocks that dash, wait at
 * screen edges and erase overlapping bullets, with phase start and end hooks spawning and removing
 * them. Extra4_1 fires mirrored spirals from two emit points circling the boss in opposite
 * directions.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extra3_1_SpellPattern:
/// 弾幕が降り注ぎ、自機狙いの弾が扇状に飛び散るパターン。
/// 打ち出し位置が左右に動いている。
/// EX区間用。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra3_1 Spell")]
public sealed class Extra3_1_SpellPattern : BulletPattern
{
    /// <summary>
    /// The rain fan always points straight down, whatever the player position.
    /// </summary>
    [Header("Rain")]
    public float rainInterval = 0.10f;            // [秒] 矢の雨の発射間隔
    public float rainSpeed = 12.0f;               // 矢の雨の速度
    public float rainSpreadDeg = 15f;             // 矢の雨の拡散角度（度）

    /// <summary>
    /// The aim fan is recomputed toward the player each time the aim timer expires.
    /// </summary>
    [Header("Aim Burst")]
    public float aimInterval = 0.50f;             // 自機狙いの発射間隔
    public float aimSpeed = 4.0f;               // 自機狙いの弾速
    public float aimSpreadDeg = 10f;              // 自機狙いのバースト拡散角度（度）

    /// <summary>
    /// Held on the pattern asset rather than in PatternState, so it is cleared only by ResetState
    /// on this asset.
    /// </summary>
    private float aimTimer = 0f;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        aimTimer = 0f;
    }

    /// <summary>
    /// Each frame re-derives the origin from its anchor, then runs the rain timer and the aim timer
    /// independently.
    /// </summary>
    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        BossAnchor anchor = origin.GetComponent<BossAnchor>();
        // When a BossAnchor exists its position is the fixed centre, so the sway never accumulates
        // drift from the previous frame's offset.
        Vector3 basePos = anchor != null ? anchor.AnchorPosition : origin.position;
        float t = state.phaseElapsed;
        // Sine sway of ±2 units on x with period 2π/0.6 ≈ 10.5 s of phase time.
        origin.position = basePos + new Vector3(Mathf.Sin(t * 0.6f) * 2.0f, 0f, 0f);

        // 矢の雨（下方向に密度高く）
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            // Floor of 0.02 s keeps a zero or negative interval from firing every frame without
            // limit.
            state.cooldown = Mathf.Max(0.02f, rainInterval);
            float half_spread = rainSpreadDeg * 0.5f;
            // Four bullets at ±half and ±full spread, with no centre bullet. With rainSpreadDeg 15
            // they leave at 7.5, 15, -7.5 and -15 degrees from straight down.
            Emit(emitter, origin.position, Vector2.down, half_spread, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, rainSpreadDeg, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, -half_spread, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, -rainSpreadDeg, rainSpeed);
        }

        // 自機狙い
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            // The timer is reloaded even when the player is missing or inactive, so that burst is
            // simply skipped for one interval.
            aimTimer = Mathf.Max(0.2f, aimInterval);
            if (player != null && player.gameObject.activeInHierarchy)
            {
                // The z difference is dropped by the Vector2 conversion after normalizing, so a
                // player at a different z slightly shortens the vector, which Emit normalizes
                // again.
                Vector2 dir = (player.position - origin.position).normalized;
                float half_spread = aimSpreadDeg * 0.5f;
                Emit(emitter, origin.position, dir, half_spread, aimSpeed);
                Emit(emitter, origin.position, dir, aimSpreadDeg, aimSpeed);
                Emit(emitter, origin.position, dir, -half_spread, aimSpeed);
                Emit(emitter, origin.position, dir, -aimSpreadDeg, aimSpeed);
            }
        }
    }

    /// <summary>
    /// Rotates dir counter-clockwise in the XY plane by deg degrees and fires it at the given
    /// speed.
    /// </summary>
    private static void Emit(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        Vector2 fired = (Vector2)(Quaternion.Euler(0f, 0f, deg) * (Vector3)dir).normalized;
        emitter.Fire(pos, fired, speed);
    }
}

/// <summary>
/// Extra3_2: 攻撃開始時に岩石生成
/// パターンが始まると同時に岩石が生成され、自機に向かって突進し、画面端で待機してから再び突進する。
/// 岩石に触れた弾は消える。ボスHPが一定割合を下回ると2個目の岩石が生成される。
/// パターン終了時に岩石は削除される。
/// EX区間用。
/// </summary>
[CreateAssetMenuAttribute(menuName = "Boss/Patterns/EX/Extra3_2 Rolling Rock")]
public sealed class Extra3_2_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    /// <summary>
    /// Rocks alternate between these two states for as long as they live.
    /// </summary>
    private enum RockPhase
    {
        Dash,
        WallWait
    }

    private sealed class RockMotor
    {
        public Transform tr;
        public RockPhase phase;
        public Vector2 dashDir;
        public float dashSpeed;
        /// <summary>
        /// Only meaningful during WallWait, counted down by frame time.
        /// </summary>
        public float wallWaitTimer;
    }

    /// <summary>
    /// Per-origin state, so several bosses sharing this asset each keep their own movement, burst
    /// timer and rocks.
    /// </summary>
    private sealed class Runtime
    {
        public Camera cam;
        public BossHealth bossHealth;
        public Vector3 moveTarget;
        public bool hasTarget;
        public float waitTimer;
        public float randomBurstCd;
        /// <summary>
        /// Latches after the HP gate first triggers, so at most one extra rock is spawned per
        /// runtime.
        /// </summary>
        public bool secondRockSpawned;
        public GameObject rockPrefab;
        public readonly List<RockMotor> rocks = new List<RockMotor>();
    }

    [Header("Prefabs (Resources/Prefabs/BossBullets, no ext)")]
    [SerializeField] private string rockPrefabPath = "Prefabs/BossBullets/ex3_2";

    [Header("Boss Movement (same as Extra1_2 / Stage4_4)")]
    [SerializeField] private float moveSpeed = 0.5f;
    [SerializeField] private float arriveDistance = 0.15f;
    [SerializeField] private float arriveWaitSeconds = 5f;
    [SerializeField] private float moveStepRadius = 2f;
    [SerializeField] private float moveXMinViewport = 0.12f;
    [SerializeField] private float moveXMaxViewport = 0.88f;
    [SerializeField] private float moveYMinViewport = 0.70f;
    [SerializeField] private float moveYMaxViewport = 0.93f;

    [Header("Random burst (emitter bullet)")]
    [SerializeField] private float randomBurstIntervalSeconds = 1f;
    [SerializeField] private int randomBurstCount = 10;
    [SerializeField] private float randomBurstSpeed = 2f;

    [Header("Rock dash (same tuning as Stage3_3_SpellPattern)")]
    [SerializeField] private float dashStartSpeed = 0.4f;
    [SerializeField] private float dashAcceleration = 4f;
    [SerializeField] private float dashMaxSpeed = 10f;
    [SerializeField] private float wallWaitSeconds = 1f;

    [Header("Second rock (HP gate)")]
    [SerializeField] private float secondRockHpRatio = 0.6f;

    /// <summary>
    /// Keyed by the origin Transform's instance ID and emptied on reset and on phase end, which
    /// also despawns every rock it tracks.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        DespawnAllRocksInRuntimes();
        runtimeByOriginId.Clear();
    }

    // --- IBossPhaseLifecycle: パターン開始時に岩石生成 ---
    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Loads the prefab once before the early returns, even when no controller or origin is
        // available.
        WarmupRockPrefab();
        if (controller == null) return;
        Transform origin = controller.PatternOrigin;
        if (origin == null) return;

        PlayerHealth player = UnityEngine.Object.FindFirstObjectByType<PlayerHealth>();
        Transform playerTf = player != null ? player.transform : null;
        Runtime r = GetOrCreateRuntime(origin);
        // The first rock appears at the boss and starts dashing toward the player, or straight
        // down if no active player is found.
        SpawnRock(r, origin.position, playerTf);
    }

    // --- IBossPhaseLifecycle: パターン終了時に岩石削除 ---
    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        DespawnAllRocksInRuntimes();
        runtimeByOriginId.Clear();
    }

    /// <summary>
    /// Order per frame: prefab check, boss movement, HP gate, random burst, then each rock's motion
    /// and its bullet erasure.
    /// </summary>
    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (origin == null) return;
        Runtime r = GetOrCreateRuntime(origin);
        if (r.cam == null) r.cam = Camera.main;
        // Without a main camera the viewport tests cannot run, so the whole pattern pauses.
        if (r.cam == null) return;

        float dt = Time.deltaTime;
        // A paused game (zero delta) freezes movement and timers instead of running zero-length
        // steps.
        if (dt <= 0f) return;

        EnsureRockPrefab(r);
        TickMovement(r, origin, dt);
        TickHpSecondRock(r, origin, player);
        TickRandomBurst(r, emitter, origin, dt);

        // 岩石の動作（移動・壁待ち）と、岩石の当たり判定内に入った弾の削除
        Camera cam = r.cam;
        // Iterates backwards so RemoveAt on destroyed rocks does not skip the next entry.
        for (int i = r.rocks.Count - 1; i >= 0; i--)
        {
            RockMotor m = r.rocks[i];
            if (m == null || m.tr == null)
            {
                r.rocks.RemoveAt(i);
                continue;
            }

            switch (m.phase)
            {
                case RockPhase.Dash:
                    // Speed grows linearly and is capped. With the defaults 0.4 + 4·t reaches 10
                    // after 2.4 s.
                    m.dashSpeed = Mathf.Min(Mathf.Max(0.01f, dashMaxSpeed), m.dashSpeed + Mathf.Max(0f, dashAcceleration) * dt);
                    m.tr.position += (Vector3)(m.dashDir * (m.dashSpeed * dt));
                    if (IsOutsideViewport(m.tr.position, cam))
                    {
                        // The rock is pulled back onto the view edge before waiting, so it rests
                        // visible at the border.
                        m.tr.position = ClampToViewport(m.tr.position, cam);
                        m.phase = RockPhase.WallWait;
                        m.wallWaitTimer = Mathf.Max(0f, wallWaitSeconds);
                    }
                    break;

                case RockPhase.WallWait:
                    m.wallWaitTimer -= dt;
                    if (m.wallWaitTimer <= 0f)
                    {
                        Vector3 from = m.tr.position;
                        // The new heading is toward the player's current position. With no active
                        // player it falls back to one unit below the rock, giving a straight-down
                        // dash.
                        Vector3 snap = SnapPlayerWorld(player, from);
                        Vector2 next = (snap - from);
                        // Guards against normalizing a near-zero vector when the player sits on
                        // the rock.
                        if (next.sqrMagnitude < 0.0001f) next = Vector2.down;
                        m.dashDir = next.normalized;
                        m.dashSpeed = Mathf.Max(0.01f, dashStartSpeed);
                        m.phase = RockPhase.Dash;
                        ApplyRockRotation(m.tr, m.dashDir);
                    }
                    break;
            }

            // Runs in both phases, so a waiting rock still erases bullets.
            ConsumeBulletsInsideRock(m);
        }
    }

    private Runtime GetOrCreateRuntime(Transform origin)
    {
        int key = origin.GetInstanceID();
        if (!runtimeByOriginId.TryGetValue(key, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                cam = Camera.main,
                bossHealth = origin.GetComponentInParent<BossHealth>()
            };
            runtimeByOriginId[key] = r;
        }
        // Retries the BossHealth lookup on every call in case it was not found when the runtime
        // was created.
        if (r.bossHealth == null)
            r.bossHealth = origin.GetComponentInParent<BossHealth>();
        return r;
    }

    /// <summary>
    /// Cycle: wait out waitTimer, pick a target if none, glide toward it at moveSpeed, then snap
    /// and wait arriveWaitSeconds once within arriveDistance.
    /// </summary>
    private void TickMovement(Runtime r, Transform origin, float dt)
    {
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
        Vector3 now = origin.position;
        Vector3 target = r.moveTarget;
        // Movement stays in the origin's own z plane.
        target.z = now.z;
        float arriveR = Mathf.Max(0.01f, arriveDistance);
        if ((target - now).sqrMagnitude <= arriveR * arriveR)
        {
            origin.position = target;
            r.hasTarget = false;
            r.waitTimer = Mathf.Max(0f, arriveWaitSeconds);
            return;
        }
        origin.position = Vector3.MoveTowards(now, target, speed * dt);
    }

    /// <summary>
    /// Picks a point within moveStepRadius of the boss that falls inside the viewport box, with the
    /// bottom edge held at least at 0.67 so the boss stays in the upper third.
    /// </summary>
    private Vector3 PickRandomTopTarget(Runtime r, Vector3 aroundWorld, float zPlane)
    {
        float xMin = Mathf.Clamp01(moveXMinViewport);
        float xMax = Mathf.Clamp01(moveXMaxViewport);
        if (xMax < xMin)
        {
            float t = xMax;
            xMax = xMin;
            xMin = t;
        }

        float yMin = Mathf.Clamp01(moveYMinViewport);
        float yMax = Mathf.Clamp01(moveYMaxViewport);
        if (yMax < yMin)
        {
            float t = yMax;
            yMax = yMin;
            yMin = t;
        }
        // Even if moveYMaxViewport is below 0.67, yMin is raised here and yMax is not, which gives
        // an inverted range that no candidate can pass.
        yMin = Mathf.Max(0.67f, yMin);

        // Used as the depth for ViewportToWorldPoint in the fallback, so the returned point lies
        // on the same z as the boss.
        float planeDist = zPlane - r.cam.transform.position.z;
        float step = Mathf.Max(0.01f, moveStepRadius);
        Vector3 anchor = aroundWorld;
        anchor.z = zPlane;

        for (int i = 0; i < 24; i++)
        {
            float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            // Taking the square root of a uniform value spreads samples evenly over the disc's
            // area rather than clustering at the centre.
            float dist = Mathf.Sqrt(UnityEngine.Random.value) * step;
            Vector3 candidate = anchor + new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist, 0f);
            candidate.z = zPlane;
            Vector3 vp = r.cam.WorldToViewportPoint(candidate);
            // Negative viewport z means the point is behind the camera.
            if (vp.z < 0f) continue;
            if (vp.x < xMin || vp.x > xMax || vp.y < yMin || vp.y > yMax) continue;
            return candidate;
        }

        // After 24 rejected samples, the boss's own position is clamped into the box instead. This
        // can be farther than moveStepRadius away.
        Vector3 fallbackVp = r.cam.WorldToViewportPoint(anchor);
        fallbackVp.x = Mathf.Clamp(fallbackVp.x, xMin, xMax);
        fallbackVp.y = Mathf.Clamp(fallbackVp.y, yMin, yMax);
        Vector3 fallback = r.cam.ViewportToWorldPoint(new Vector3(fallbackVp.x, fallbackVp.y, planeDist));
        fallback.z = zPlane;
        return fallback;
    }

    private void TickHpSecondRock(Runtime r, Transform origin, Transform player)
    {
        if (r.secondRockSpawned) return;
        float gate = Mathf.Clamp01(secondRockHpRatio);
        // With no BossHealth the ratio stays at 1, so the second rock never spawns.
        float ratio = r.bossHealth != null ? r.bossHealth.GetHpRatio() : 1f;
        // With the default gate 0.6, the rock appears on the first frame the boss is below 60% HP.
        if (ratio >= gate) return;

        r.secondRockSpawned = true;
        SpawnRock(r, origin.position, player);
    }

    private void TickRandomBurst(Runtime r, BulletEmitter emitter, Transform origin, float dt)
    {
        if (emitter == null || r == null) return;
        // randomBurstCd starts at 0 in a new runtime, so the first burst fires on the first tick.
        r.randomBurstCd -= dt;
        if (r.randomBurstCd > 0f) return;
        r.randomBurstCd = Mathf.Max(0.05f, randomBurstIntervalSeconds);

        // Count is clamped to 1–64. Each bullet gets an independent uniform random heading
        // measured from up.
        int n = Mathf.Clamp(randomBurstCount, 1, 64);
        float speed = Mathf.Max(0.01f, randomBurstSpeed);
        Vector3 p = origin.position;
        for (int i = 0; i < n; i++)
        {
            float deg = UnityEngine.Random.Range(0f, 360f);
            Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, deg) * Vector3.up).normalized;
            emitter.Fire(p, dir, speed);
        }
    }

    // --- 岩石生成・削除 ---

    private void SpawnRock(Runtime r, Vector3 spawnPos, Transform playerTf)
    {
        EnsureRockPrefab(r);
        if (r.rockPrefab == null) return;

        // Rocks come from the pool and are returned to it by DespawnAllRocksInRuntimes.
        GameObject go = GameObjectPool.Spawn(r.rockPrefab, spawnPos, Quaternion.identity);
        if (go == null) return;

        EnemyBullet eb = go.GetComponent<EnemyBullet>();
        // The rock's own EnemyBullet is disabled and the components are added only if absent,
        // because pooled instances may already carry them from an earlier spawn.
        if (eb != null) eb.enabled = false;
        if (go.GetComponent<BombImmune>() == null) go.AddComponent<BombImmune>();
        if (go.GetComponent<NoDespawnFromPlayerHitbox>() == null) go.AddComponent<NoDespawnFromPlayerHitbox>();

        Vector2 dir = (Vector2)(SnapPlayerWorld(playerTf, spawnPos) - spawnPos);
        if (dir.sqrMagnitude < 0.0001f) dir = Vector2.down;

        var m = new RockMotor
        {
            tr = go.transform,
            phase = RockPhase.Dash,
            dashDir = dir.normalized,
            dashSpeed = Mathf.Max(0.01f, dashStartSpeed),
            wallWaitTimer = 0f
        };
        r.rocks.Add(m);
        // Turns the sprite so its local up faces the dash direction.
        ApplyRockRotation(go.transform, m.dashDir);
    }

    private static Vector3 SnapPlayerWorld(Transform playerTf, Vector3 fallbackAround)
    {
        if (playerTf != null && playerTf.gameObject.activeInHierarchy)
            return playerTf.position;
        // One unit below the given point, so callers get a downward direction when there is no
        // active player.
        return fallbackAround + Vector3.down;
    }

    /// <summary>
    /// Caches the loaded prefab per runtime. The path is trimmed and has no extension, as
    /// Resources.Load expects.
    /// </summary>
    private void EnsureRockPrefab(Runtime r)
    {
        if (r == null) return;
        if (r.rockPrefab == null && !string.IsNullOrWhiteSpace(rockPrefabPath))
            r.rockPrefab = Resources.Load<GameObject>(rockPrefabPath.Trim());
    }

    /// <summary>
    /// Loads the prefab without storing it. The per-runtime cache is filled later by
    /// EnsureRockPrefab.
    /// </summary>
    private void WarmupRockPrefab()
    {
        if (string.IsNullOrWhiteSpace(rockPrefabPath)) return;
        Resources.Load<GameObject>(rockPrefabPath.Trim());
    }

    private void DespawnAllRocksInRuntimes()
    {
        foreach (KeyValuePair<int, Runtime> kv in runtimeByOriginId)
        {
            Runtime r = kv.Value;
            if (r?.rocks == null) continue;
            for (int i = 0; i < r.rocks.Count; i++)
            {
                RockMotor m = r.rocks[i];
                if (m?.tr != null) GameObjectPool.Despawn(m.tr.gameObject);
            }
            r.rocks.Clear();
        }
    }

    // --- 当たり判定（viewport等はStage3_3_SpellPatternを同様） ---

    private static bool IsOutsideViewport(Vector3 worldPos, Camera cam)
    {
        // Without a camera nothing counts as outside, so rocks would keep dashing.
        if (cam == null) return false;
        Vector3 vp = cam.WorldToViewportPoint(worldPos);
        // A point behind the camera counts as outside.
        if (vp.z < 0f) return true;
        return vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f;
    }

    private static Vector3 ClampToViewport(Vector3 worldPos, Camera cam)
    {
        if (cam == null) return worldPos;
        Vector3 vp = cam.WorldToViewportPoint(worldPos);
        // The z difference from the camera serves as viewport depth, so the clamped point is
        // rebuilt on the rock's own z plane.
        float planeDist = worldPos.z - cam.transform.position.z;
        float xClamped = Mathf.Clamp01(vp.x);
        float yClamped = Mathf.Clamp01(vp.y);
        Vector3 clampedWorld = cam.ViewportToWorldPoint(new Vector3(xClamped, yClamped, planeDist));
        return new Vector3(clampedWorld.x, clampedWorld.y, worldPos.z);
    }

    private static void ApplyRockRotation(Transform tr, Vector2 dir)
    {
        if (tr == null) return;
        // Atan2 gives the angle from +x. Subtracting 90 aligns local +y with the direction; a dir
        // of (0,-1) gives -90-90 = -180 degrees.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        tr.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    /// <summary>
    /// Uses the larger absolute lossy scale axis, floored at 0.0001. For example, radius 0.5 with
    /// scale (2, 1.5) gives a world radius of 1.0.
    /// </summary>
    private static void RockWorldCircle(Transform rockTr, CircleCollider2D circle, out Vector2 center, out float radius)
    {
        center = rockTr != null && circle != null
            ? (Vector2)rockTr.TransformPoint(circle.offset)
            : Vector2.zero;
        float scale = 1f;
        if (rockTr != null && circle != null)
            scale = Mathf.Max(Mathf.Max(Mathf.Abs(rockTr.lossyScale.x), Mathf.Abs(rockTr.lossyScale.y)), 0.0001f);
        radius = circle != null ? circle.radius * scale : 0f;
    }

    /// <summary>
    /// A plain distance test against the rock's circle collider, with no physics query. It checks
    /// both player and enemy bullet registries.
    /// </summary>
    private void ConsumeBulletsInsideRock(RockMotor rock)
    {
        if (rock?.tr == null) return;
        CircleCollider2D circle = rock.tr.GetComponent<CircleCollider2D>();
        if (circle == null) return;

        RockWorldCircle(rock.tr, circle, out Vector2 center, out float radius);
        if (radius <= 0f) return;
        float radiusSq = radius * radius;
        Transform rockRoot = rock.tr;
        int rockGoId = rockRoot.gameObject.GetInstanceID();

        s_tmpBulletDespawn.Clear();

        foreach (Bullet pb in RuntimeRegistry.PlayerBullets)
        {
            if (pb == null || !pb.gameObject.activeInHierarchy) continue;
            // Player bullets carrying BombBulletEraser are never removed by rocks.
            if (pb.GetComponent<BombBulletEraser>() != null) continue;
            if (!PointInCircleSq(pb.transform.position, center, radiusSq)) continue;
            s_tmpBulletDespawn.Add(pb.gameObject);
        }

        foreach (EnemyBullet eb in RuntimeRegistry.EnemyBullets)
        {
            if (eb == null || !eb.gameObject.activeInHierarchy) continue;
            if (eb.gameObject.GetInstanceID() == rockGoId) continue;
            // Skips the rock itself and anything parented under it, since the rock's prefab may
            // still be registered as an enemy bullet.
            if (eb.transform == rockRoot || eb.transform.IsChildOf(rockRoot)) continue;
            if (!PointInCircleSq(eb.transform.position, center, radiusSq)) continue;
            s_tmpBulletDespawn.Add(eb.gameObject);
        }

        // Removal is done only after both loops finish, so no despawn happens while the registries
        // are being enumerated.
        for (int i = 0; i < s_tmpBulletDespawn.Count; i++)
            GameObjectPool.DespawnOrDestroy(s_tmpBulletDespawn[i]);
    }

    private static bool PointInCircleSq(Vector3 worldPos, Vector2 center, float radiusSq)
    {
        float dx = worldPos.x - center.x;
        float dy = worldPos.y - center.y;
        return dx * dx + dy * dy <= radiusSq;
    }

    /// <summary>
    /// One static buffer shared by every instance and cleared at the start of each call. Its
    /// contents are valid only within a single ConsumeBulletsInsideRock.
    /// </summary>
    private static readonly List<GameObject> s_tmpBulletDespawn = new List<GameObject>(48);
}

/// <summary>
/// Extra4_1_Pattern: ボスの周囲を逆向きに回る2つの発射地点から弾を打ち出す。
/// 打ち出すたびに角度をずらし、片側は +step、もう片側は -step で回転させる。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra4_1 Spell (Stage4-3 base)")]
public sealed class Extra4_1_SpellPattern : BulletPattern
{
    /// <summary>
    /// The emit points are placed from Time.time, not from PatternState, so resetting the state
    /// does not reset their orbit position.
    /// </summary>
    [Header("Orbit (emit points around boss)")]
    [SerializeField] private float orbitRadius = 3f;
    [Tooltip("発射地点の周回速度（度/秒）")]
    [SerializeField] private float orbitDegPerSecond = 273f;

    [Header("Fire")]
    [Tooltip("発射間隔（秒）")]
    [SerializeField] private float fireInterval = 0.04f;
    [Tooltip("弾速")]
    [SerializeField] private float bulletSpeed = 1.2f;
    [Tooltip("角度の増分（度）。片側は +step、もう片側は -step")]
    [SerializeField] private float angleStepDeg = 18f;

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        float r = Mathf.Max(0f, orbitRadius);

        // The instance ID becomes a time offset per origin. An ID of 100 adds 1 s, which starts
        // the orbit 273 degrees ahead.
        float phase = origin.GetInstanceID() * 0.01f;
        float rotDeg = (Time.time + phase) * orbitDegPerSecond;
        float aRad = rotDeg * Mathf.Deg2Rad;
        // 180 − θ mirrors the first point across the vertical axis through the boss, so the two
        // points circle in opposite directions and meet at top and bottom.
        float aRad2 = (180f - rotDeg) * Mathf.Deg2Rad;

        Vector3 o = origin.position;
        Vector3 pos1 = o + new Vector3(Mathf.Cos(aRad), Mathf.Sin(aRad), 0f) * r;
        Vector3 pos2 = o + new Vector3(Mathf.Cos(aRad2), Mathf.Sin(aRad2), 0f) * r;

        // Visual markers for the emit points are updated every frame, independent of the fire
        // cooldown.
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, pos1);
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, pos2);

        state.cooldown -= dt;
        if (state.cooldown > 0f)
            return;

        // Floor of 0.01 s keeps a zero interval from firing unbounded.
        state.cooldown = Mathf.Max(0.01f, fireInterval);
        float speed = Mathf.Max(0.01f, bulletSpeed);
        // The absolute value keeps the spiral direction fixed by the signs used in the FireOne
        // calls.
        float step = Mathf.Abs(angleStepDeg);
        float baseDeg = state.angle;

        // The shots are mirrored: the first point fires at +angle from up and the second at
        // −angle. With step 18 a spiral closes after 20 shots, about 0.8 s at 0.04 s intervals.
        FireOne(emitter, pos1, baseDeg, speed);
        FireOne(emitter, pos2, -baseDeg, speed);

        state.angle = NormalizeDeg(baseDeg + step);
    }

    private static void FireOne(BulletEmitter emitter, Vector3 pos, float angleDeg, float speed)
    {
        // Rotating up by the angle counter-clockwise gives the firing direction. An angle of 0
        // fires straight up.
        Vector2 d = (Vector2)(Quaternion.Euler(0f, 0f, angleDeg) * Vector3.up).normalized;
        emitter.Fire(pos, d, speed);
    }

    /// <summary>
    /// Wraps into [0, 360). For example, 378 becomes 18, -30 becomes 330 and 360 becomes 0.
    /// </summary>
    private static float NormalizeDeg(float deg)
    {
        if (deg >= 360f || deg <= -360f) deg %= 360f;
        if (deg < 0f) deg += 360f;
        return deg;
    }
}
