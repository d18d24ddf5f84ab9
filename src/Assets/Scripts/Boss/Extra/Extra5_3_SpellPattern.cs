/*
 * A boss spell pattern fires a fan of small bullets upward from an emit point on a repeating
 * cooldown, while the boss root wanders between random targets in the upper band of the viewport.
 * Each fired bullet has its EnemyBullet disabled and gets a converter component that moves it in a
 * straight line. Once the bullet is older than a short minimum age and its viewport position lies
 * within an inset of any edge, the converter spawns a sword bullet aimed at the player and removes
 * itself. Pattern state lives in a per-origin Runtime that Tick creates lazily and that ResetState
 * and OnPhaseEnd clear.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 発射された玉を直進させ、ビューポート端に触れた瞬間に剣（<c>stage4_shot_sword</c>）へ変換する自己完結コンポーネント。
/// </summary>
[DisallowMultipleComponent]
public sealed class Extra5_3RadialBloomToSwordBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    /// <summary>
    /// Unit heading of the bullet. Initialize replaces a near-zero input with Vector2.down, so
    /// movement and rotation always have a defined direction.
    /// </summary>
    private Vector2 dir;
    private float speed;
    private Camera cam;
    private float swordSpeed;
    private GameObject swordPrefab;
    private float edgeInsetVp;
    private float minAliveSeconds;
    /// <summary>
    /// Grows only on frames where the bullet actually moves. Edge checks stay suppressed until it
    /// reaches minAliveSeconds.
    /// </summary>
    private float aliveTimer;
    /// <summary>
    /// Blocks a second conversion. Only Initialize and OnReturnedToPool reset it.
    /// </summary>
    private bool converted;

    /// <summary>
    /// Clamps both speeds to at least 0.01, the inset to 0..1 and the minimum age to zero or more.
    /// It falls back to Camera.main when no camera is given, and it resets the timer and flag so a
    /// reused pooled instance starts fresh.
    /// </summary>
    public void Initialize(
        Vector2 initialDir,
        float initialSpeed,
        Camera camera,
        float swordSpd,
        GameObject swordPrefabNonNull,
        float viewportEdgeInset,
        float minSecondsBeforeEdgeConvert)
    {
        dir = initialDir.sqrMagnitude < 1e-4f ? Vector2.down : initialDir.normalized;
        speed = Mathf.Max(0.01f, initialSpeed);
        cam = camera != null ? camera : Camera.main;
        swordSpeed = Mathf.Max(0.01f, swordSpd);
        swordPrefab = swordPrefabNonNull;
        edgeInsetVp = Mathf.Clamp01(viewportEdgeInset);
        minAliveSeconds = Mathf.Max(0f, minSecondsBeforeEdgeConvert);
        aliveTimer = 0f;
        converted = false;
        // The heading never changes after launch, so the rotation is set once here.
        ApplyRotation();
        enabled = true;
    }

    /// <summary>
    /// Clears the motion state and re-enables the EnemyBullet that FireRingBurst disabled. It then
    /// disables this component so Update stops while the object sits in the pool.
    /// </summary>
    public void OnReturnedToPool()
    {
        dir = Vector2.down;
        speed = 0f;
        aliveTimer = 0f;
        converted = false;
        swordPrefab = null;
        EnemyBullet eb = GetComponent<EnemyBullet>();
        if (eb != null)
        {
            eb.enabled = true;
        }

        enabled = false;
    }

    private void Update()
    {
        if (converted)
        {
            return;
        }

        // Reacquires the main camera when it has been lost, and skips the frame if none exists.
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cam == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        // With a zero or negative delta, such as a paused time scale, the bullet neither moves nor
        // ages.
        if (dt <= 0f)
        {
            return;
        }

        aliveTimer += dt;
        // For example, at speed 4.5 and dt 0.02, the bullet advances 0.09 units along dir.
        transform.position += (Vector3)(dir * speed * dt);

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A negative viewport z means the point is behind the camera, so the bullet is removed
        // without converting.
        if (vp.z < 0f)
        {
            DespawnSelf();
            return;
        }

        // 生成直後の誤変換を避ける。
        if (aliveTimer < minAliveSeconds)
        {
            return;
        }

        // With inset 0.02, x <= 0.02, x >= 0.98, y <= 0.02 or y >= 0.98 counts as touching an
        // edge. Any one side triggers conversion.
        bool nearLeft = vp.x <= edgeInsetVp;
        bool nearRight = vp.x >= 1f - edgeInsetVp;
        bool nearBottom = vp.y <= edgeInsetVp;
        bool nearTop = vp.y >= 1f - edgeInsetVp;
        if (nearLeft || nearRight || nearBottom || nearTop)
        {
            ConvertToSword();
        }
    }

    /// <summary>
    /// Sets converted first so later calls return at once. It aims from the current position at the
    /// first PlayerHealth found. If there is no player, or the player is within 0.01 units (squared
    /// length under 1e-4), it keeps the bullet's own travel direction.
    /// </summary>
    private void ConvertToSword()
    {
        if (converted)
        {
            return;
        }

        converted = true;
        Vector3 pos = transform.position;
        Transform player = Object.FindFirstObjectByType<PlayerHealth>()?.transform;
        Vector2 aimDir = player != null
            ? (Vector2)(player.position - pos)
            : dir;
        if (aimDir.sqrMagnitude < 1e-4f)
        {
            aimDir = dir;
        }

        aimDir.Normalize();

        SpawnSword(pos, aimDir, swordSpeed, swordPrefab);
        DespawnSelf();
    }

    /// <summary>
    /// Does nothing if the prefab or the spawn is null. Otherwise it makes the sword a kinematic,
    /// gravity-free body, adds or enables Stage4SwordMarker, and disables any Stage4SwordEraser. It
    /// hands direction and speed to EnemyBullet.Init, and only when an EnemyBullet exists does this
    /// code give the sword motion.
    /// </summary>
    private static void SpawnSword(Vector3 pos, Vector2 aimDir, float spd, GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }

        GameObject go = GameObjectPool.Spawn(prefab, pos, Quaternion.identity);
        if (go == null)
        {
            return;
        }

        Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
        if (rb == null)
        {
            rb = go.AddComponent<Rigidbody2D>();
        }

        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;

        Stage4SwordMarker marker = go.GetComponent<Stage4SwordMarker>();
        if (marker == null)
        {
            marker = go.AddComponent<Stage4SwordMarker>();
        }

        marker.enabled = true;

        Stage4SwordEraser eraser = go.GetComponent<Stage4SwordEraser>();
        if (eraser != null)
        {
            eraser.enabled = false;
        }

        EnemyBullet eb = go.GetComponent<EnemyBullet>();
        if (eb != null)
        {
            eb.enabled = true;
            eb.Init(aimDir, Mathf.Max(0.01f, spd));
        }
    }

    /// <summary>
    /// Returns the object to the pool only when a PooledObject with a non-zero PrefabKey is
    /// present; otherwise the object is destroyed.
    /// </summary>
    private void DespawnSelf()
    {
        PooledObject pooled = GetComponent<PooledObject>();
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void ApplyRotation()
    {
        // Atan2 measures from +x, and subtracting 90° turns the sprite's up axis onto dir. For
        // example, (0,1) gives 0° and (1,0) gives -90°.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }
}

/// <summary>
/// Extra5_3 Yukino solo:
/// 発射ポイント（<see cref="ExStage5TwinBossRig.YukinoEmitPoint"/>）から半円扇
/// （-90°〜+90°、真上が 0°）で <c>stage4_shot_smalle</c> プレハブを
/// <see cref="ringIntervalSeconds"/> ごとに <see cref="ringBulletCount"/> 発撃ち出す。
/// 撃った玉はビューポート端に触れた瞬間に <c>stage4_shot_sword</c>
/// （<see cref="Stage4SwordMarker"/> 付き <see cref="EnemyBullet"/>）へ変換する。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra5_3 Yukino Solo")]
public sealed class Extra5_3_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    /// <summary>
    /// Paths are relative to Resources, without extension, and are trimmed before loading.
    /// </summary>
    [Header("Prefabs (Resources/Prefabs/BossBullets, no ext)")]
    [SerializeField] private string bloomBulletPrefabPath = "Prefabs/BossBullets/stage4_shot_smalle";
    [SerializeField] private string swordPrefabPath = "Prefabs/BossBullets/stage4_shot_sword";

    [Header("Boss root — top patrol (magic circle / origin moves with children)")]
    [SerializeField] private float yukinoMoveSpeed = 0.5f;
    [SerializeField] private float yukinoArriveDistance = 0.15f;
    [SerializeField] private float yukinoArriveWaitSeconds = 5f;
    [SerializeField] private float yukinoMoveStepRadius = 2.0f;
    /// <summary>
    /// Viewport rectangle for patrol targets. Reversed bounds are swapped, and the lower Y is
    /// raised to at least 0.67 when targets are picked.
    /// </summary>
    [SerializeField] private float yukinoMoveXMinViewport = 0.12f;
    [SerializeField] private float yukinoMoveXMaxViewport = 0.88f;
    [SerializeField] private float yukinoMoveYMinViewport = 0.7f;
    [SerializeField] private float yukinoMoveYMaxViewport = 0.93f;

    [Header("Burst (aim fan: up=0°, spread -90°〜+90°)")]
    [SerializeField] private float ringIntervalSeconds = 1f;
    [SerializeField] private int ringBulletCount = 10;
    [SerializeField] private float bloomBulletSpeed = 4.5f;
    [SerializeField] private float swordSpeed = 5.5f;

    [Header("Viewport edge → sword")]
    [Tooltip("ビューポート上下左右からのインセット。これ以下/以上で「端接触」とみなす")]
    [SerializeField] private float viewportEdgeInset = 0.02f;
    [Tooltip("生成直後に端判定しないための最短時間（誤変換防止）")]
    [SerializeField] private float bloomMinAliveBeforeEdgeSeconds = 0.03f;

    /// <summary>
    /// Per-origin mutable state, kept here rather than in serialized fields so that several origins
    /// using this pattern keep separate cooldowns and targets.
    /// </summary>
    private sealed class Runtime
    {
        public Camera cam;
        public ExStage5TwinBossRig rig;
        public Vector3 bossMoveTarget;
        public bool bossHasMoveTarget;
        public float bossMoveWaitTimer;
        public float ringCd;
        public GameObject bloomBulletPrefab;
        public GameObject swordPrefab;
    }

    /// <summary>
    /// Keyed by Transform instance ID. Entries persist across ticks until ResetState or OnPhaseEnd
    /// clears them.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Resets the twin layout and shows only Yukino. The runtime entries are left alone.
        ExStage5TwinBossRig rig = ExStage5TwinBossRig.EnsureOn(controller != null ? controller.gameObject : null);
        if (rig != null)
        {
            rig.ResetTwinLayoutToBaseline();
            rig.SetVisible(sakura: false, yukino: true);
        }
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Clearing here makes the next phase start with a fresh cooldown, a new patrol target and
        // prefabs loaded again.
        runtimeByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        int originId = origin.GetInstanceID();
        // A new entry starts with ringCd 0, so the first tick with positive dt fires a burst,
        // provided both prefabs load.
        if (!runtimeByOriginId.TryGetValue(originId, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                cam = Camera.main,
                rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject),
                bossHasMoveTarget = false,
                bossMoveWaitTimer = 0f,
                ringCd = 0f
            };
            runtimeByOriginId[originId] = r;
        }

        if (r.cam == null)
        {
            r.cam = Camera.main;
        }

        if (r.cam == null)
        {
            return;
        }

        if (r.rig == null)
        {
            r.rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject);
        }

        float dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }

        EnsurePrefabsLoaded(r);
        TickBossTopPatrol(r, origin, dt);

        // The cooldown is reset to the interval, floored at 0.05, rather than having the interval
        // added back. A long frame therefore fires one burst, not several catch-up bursts.
        r.ringCd -= dt;
        if (r.ringCd <= 0f)
        {
            r.ringCd = Mathf.Max(0.05f, ringIntervalSeconds);
            FireRingBurst(r, origin);
        }
    }

    /// <summary>
    /// Retries on every tick while a prefab is still null, so a failed load is attempted again next
    /// frame.
    /// </summary>
    private void EnsurePrefabsLoaded(Runtime r)
    {
        if (r.bloomBulletPrefab == null && !string.IsNullOrEmpty(bloomBulletPrefabPath))
        {
            r.bloomBulletPrefab = Resources.Load<GameObject>(bloomBulletPrefabPath.Trim());
        }

        if (r.swordPrefab == null && !string.IsNullOrEmpty(swordPrefabPath))
        {
            r.swordPrefab = Resources.Load<GameObject>(swordPrefabPath.Trim());
        }
    }

    private void TickBossTopPatrol(Runtime r, Transform origin, float dt)
    {
        if (origin == null)
        {
            return;
        }

        // After arriving, the boss holds still until this timer runs out.
        if (r.bossMoveWaitTimer > 0f)
        {
            r.bossMoveWaitTimer -= dt;
            return;
        }

        if (!r.bossHasMoveTarget)
        {
            r.bossMoveTarget = PickRandomTopBossTarget(r, origin.position, origin.position.z);
            r.bossHasMoveTarget = true;
        }

        float speed = Mathf.Max(0.01f, yukinoMoveSpeed);
        Vector3 pos = origin.position;
        Vector3 target = r.bossMoveTarget;
        target.z = pos.z;
        float arrive = Mathf.Max(0.01f, yukinoArriveDistance);

        float distSq = (target - pos).sqrMagnitude;
        // With an arrive distance of 0.15, any position within 0.15 units snaps onto the target.
        // The boss then waits yukinoArriveWaitSeconds (5 s by default) before picking a new
        // target.
        if (distSq <= arrive * arrive)
        {
            origin.position = target;
            r.bossHasMoveTarget = false;
            r.bossMoveWaitTimer = Mathf.Max(0f, yukinoArriveWaitSeconds);
            return;
        }

        // Moves at most speed × dt toward the target; at 0.5 and dt 0.02 that is 0.01 units.
        origin.position = Vector3.MoveTowards(pos, target, speed * dt);
    }

    /// <summary>
    /// Tries up to 24 random points in a disc of stepRadius around the current position and returns
    /// the first one inside the allowed viewport rectangle. Taking the square root of Random.value
    /// spreads the samples evenly over the disc's area. If every sample fails, it clamps the
    /// current position into the rectangle instead.
    /// </summary>
    private Vector3 PickRandomTopBossTarget(Runtime r, Vector3 aroundWorld, float zPlane)
    {
        float minX = Mathf.Clamp01(yukinoMoveXMinViewport);
        float maxX = Mathf.Clamp01(yukinoMoveXMaxViewport);
        if (maxX < minX)
        {
            (minX, maxX) = (maxX, minX);
        }

        float minY = Mathf.Clamp01(yukinoMoveYMinViewport);
        float maxY = Mathf.Clamp01(yukinoMoveYMaxViewport);
        if (maxY < minY)
        {
            (minY, maxY) = (maxY, minY);
        }

        float topMinY = Mathf.Max(0.67f, minY);
        // Distance along world z from the camera to the boss plane, used as the depth when the
        // fallback converts back from viewport to world space.
        float depthFromCamera = zPlane - r.cam.transform.position.z;
        float stepRadius = Mathf.Max(0.01f, yukinoMoveStepRadius);
        Vector3 aroundPoint = aroundWorld;
        aroundPoint.z = zPlane;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            float ang = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float dist = Mathf.Sqrt(Random.value) * stepRadius;
            Vector3 candidateWorld = aroundPoint + new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist, 0f);
            candidateWorld.z = zPlane;
            Vector3 vp = r.cam.WorldToViewportPoint(candidateWorld);
            if (vp.z < 0f)
            {
                continue;
            }

            if (vp.x >= minX && vp.x <= maxX && vp.y >= topMinY && vp.y <= maxY)
            {
                return candidateWorld;
            }
        }

        Vector3 fallbackVp = r.cam.WorldToViewportPoint(aroundPoint);
        fallbackVp.x = Mathf.Clamp(fallbackVp.x, minX, maxX);
        fallbackVp.y = Mathf.Clamp(fallbackVp.y, topMinY, maxY);
        Vector3 fallbackWorld = r.cam.ViewportToWorldPoint(new Vector3(fallbackVp.x, fallbackVp.y, depthFromCamera));
        fallbackWorld.z = zPlane;
        return fallbackWorld;
    }

    private void FireRingBurst(Runtime r, Transform origin)
    {
        // No burst fires while either prefab is missing, but Tick has already reset the cooldown,
        // so the next try comes one interval later.
        if (r.bloomBulletPrefab == null || r.swordPrefab == null)
        {
            return;
        }

        // Fires from the rig's Yukino emit point when there is one, otherwise from the origin,
        // always on the origin's z plane.
        Vector3 pos = r.rig != null && r.rig.YukinoEmitPoint != null
            ? r.rig.YukinoEmitPoint.position
            : origin.position;
        pos.z = origin.position.z;

        // Between 1 and 64 bullets per burst.
        int n = Mathf.Clamp(ringBulletCount, 1, 64);
        float spd = Mathf.Max(0.01f, bloomBulletSpeed);
        const float halfAngleDeg = 90f;
        for (int i = 0; i < n; i++)
        {
            // 真上を 0° に、-90°〜+90° の間で均等配置する。
            float angDeg = n <= 1
                ? 0f
                : Mathf.Lerp(-halfAngleDeg, halfAngleDeg, i / (float)(n - 1));
            float angRad = angDeg * Mathf.Deg2Rad;
            // Using (sin, cos) puts 0° straight up, with positive angles leaning right. For n = 10
            // the step is 180/9 = 20°, giving -90°, -70° and so on up to 90°; i = 0 heads (-1, 0),
            // to the left.
            Vector2 dir = new Vector2(Mathf.Sin(angRad), Mathf.Cos(angRad));

            GameObject go = GameObjectPool.Spawn(r.bloomBulletPrefab, pos, Quaternion.identity);
            if (go == null)
            {
                continue;
            }

            EnemyBullet eb = go.GetComponent<EnemyBullet>();
            if (eb == null)
            {
                // Spawned objects without an EnemyBullet get no converter.
                continue;
            }

            // Disabling EnemyBullet leaves the converter as the only thing moving the bullet.
            // OnReturnedToPool turns it back on.
            eb.enabled = false;
            Extra5_3RadialBloomToSwordBullet conv = go.GetComponent<Extra5_3RadialBloomToSwordBullet>();
            if (conv == null)
            {
                conv = go.AddComponent<Extra5_3RadialBloomToSwordBullet>();
            }

            conv.enabled = true;
            conv.Initialize(dir, spd, r.cam, swordSpeed, r.swordPrefab, viewportEdgeInset, bloomMinAliveBeforeEdgeSeconds);
        }
    }
}
