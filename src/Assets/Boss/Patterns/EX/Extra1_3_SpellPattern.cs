/*
 * Drives one boss spell phase. Each Tick moves the boss between random points in the upper part of
 * the screen, fires an aimed shot at the player and a burst of randomly directed bullets, and,
 * once the boss's HP ratio falls to a threshold, also fires a rotating pair of opposite bullets.
 * Timers, the current move target, the camera, the health component and the loaded prefabs are
 * kept in a per-origin Runtime record. That record is keyed by the origin transform's instance ID
 * and created on first Tick. OnPhaseStart preloads the Resources assets and swaps the boss
 * portrait sprite. ResetState and OnPhaseEnd discard every Runtime record, so cooldowns restart at
 * zero.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra1_3 Bullet Copy")]
public sealed class Extra1_3_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    [Header("Portrait (Resources, no ext)")]
    [SerializeField] private string bossPortraitSpritePath = "Portraits/Bosses/ex1_3_dot";
    [Header("Prefabs (Resources/Prefabs/BossBullets, no ext)")]
    [SerializeField] private string mainPrefabPath = "Prefabs/BossBullets/ex1_3_main";
    [SerializeField] private string subPrefabPath = "Prefabs/BossBullets/ex1_3_sub";
    [SerializeField] private string bomPrefabPath = "Prefabs/BossBullets/ex1_3_bom";

    [Header("Boss Movement (same idea as Stage4_4)")]
    [SerializeField] private float moveSpeed = 0.5f;
    [SerializeField] private float arriveDistance = 0.15f;
    [SerializeField] private float arriveWaitSeconds = 5f;
    /// <summary>
    /// Radius of the disk around the current position in which the next move target is sampled.
    /// </summary>
    [SerializeField] private float moveStepRadius = 2f;
    /// <summary>
    /// Viewport bounds (0..1) for move targets. Each is clamped to 0..1, a reversed pair is
    /// swapped, and the lower Y bound is raised to at least 0.67.
    /// </summary>
    [SerializeField] private float moveXMinViewport = 0.12f;
    [SerializeField] private float moveXMaxViewport = 0.88f;
    [SerializeField] private float moveYMinViewport = 0.7f;
    [SerializeField] private float moveYMaxViewport = 0.93f;

    [Header("Type1 - Main (aim)")]
    [SerializeField] private float mainShotIntervalSeconds = 0.5f;
    [SerializeField] private float mainBulletSpeed = 6f;

    [Header("Type2 - Sub burst")]
    [SerializeField] private float subBurstIntervalSeconds = 0.5f;
    [SerializeField] private int subBurstCount = 12;
    [SerializeField] private float subBulletSpeed = 2f;

    [Header("Type3 - Bomb pair (HP gate)")]
    [SerializeField] private float halfHpRatio = 0.6f;
    [SerializeField] private float bombIntervalSeconds = 0.2f;
    [SerializeField] private float bombAngleStepDeg = 10f;
    [SerializeField] private float bomBulletSpeed = 4f;

    /// <summary>
    /// One Runtime per boss origin, so several origins ticking this asset keep separate timers and
    /// targets.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        WarmupPrefabs();
        ApplyBossPortrait(controller);
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        runtimeByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (origin == null) return;
        int originId = origin.GetInstanceID();
        // A missing or null entry is replaced. All cooldowns start at 0, so every attack fires on
        // the first tick that gets past the checks below.
        if (!runtimeByOriginId.TryGetValue(originId, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                cam = Camera.main,
                bossHealth = origin.GetComponentInParent<BossHealth>(),
                mainCd = 0f,
                subBurstCd = 0f,
                bombCd = 0f,
                bombAngleDeg = 0f
            };
            runtimeByOriginId[originId] = r;
        }
        // Camera.main may be unavailable when the record is created, so it is looked up again each
        // tick until found. Without a camera nothing moves or fires, because target picking needs
        // it.
        if (r.cam == null)
            r.cam = Camera.main;
        if (r.cam == null)
            return;

        float dt = Time.deltaTime;
        // A zero or negative frame delta skips the whole tick, so no timer advances.
        if (dt <= 0f)
            return;

        // Prefabs are loaded on demand per Runtime. A failed load leaves the field null and is
        // retried next tick, while the matching attack stays silent.
        EnsurePrefabsLoaded(r);

        // Movement runs before firing, so this frame's bullets spawn from the updated position.
        TickMovement(r, origin, dt);

        TickType1Main(r, origin, player, dt);
        TickType2SubBurst(r, origin, dt);

        // If no BossHealth is found the ratio counts as 1, so bombs then fire only when
        // halfHpRatio is 1 or more.
        float hpRatio = r.bossHealth != null ? r.bossHealth.GetHpRatio() : 1f;
        float threshold = Mathf.Clamp01(halfHpRatio);
        if (hpRatio <= threshold)
        {
            TickType3BombPair(r, origin, dt);
        }
    }

    private void TickMovement(Runtime r, Transform origin, float dt)
    {
        // After arriving, the boss stays still until this timer runs out; only then is a new
        // target picked.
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
        Vector3 p = origin.position;
        Vector3 target = r.moveTarget;
        // The target is forced onto the boss's current z, so only the x/y distance counts.
        target.z = p.z;
        float arrive = Mathf.Max(0.01f, arriveDistance);
        // Within arriveDistance (default 0.15) the boss snaps onto the target, clears it and waits
        // arriveWaitSeconds (default 5) before picking another.
        if ((target - p).sqrMagnitude <= arrive * arrive)
        {
            origin.position = target;
            r.hasTarget = false;
            r.waitTimer = Mathf.Max(0f, arriveWaitSeconds);
            return;
        }

        origin.position = Vector3.MoveTowards(p, target, speed * dt);
    }

    /// <summary>
    /// Samples up to 24 random points in a disk of radius moveStepRadius around the current
    /// position and returns the first whose viewport position lies in the allowed box. If none
    /// fits, it returns the current position clamped into that box.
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

        // Hard floor on the lower Y bound: a yMin of 0.7 stays 0.7, but a configured 0.5 becomes
        // 0.67.
        float minTopY = 0.67f;
        float clampedYMin = Mathf.Max(minTopY, yMin);

        // Distance from the camera to the boss plane, the depth ViewportToWorldPoint needs to land
        // back on that plane.
        float viewZ = zPlane - r.cam.transform.position.z;
        float step = Mathf.Max(0.01f, moveStepRadius);

        Vector3 around = aroundWorld;
        around.z = zPlane;

        for (int tryIndex = 0; tryIndex < 24; tryIndex++)
        {
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            // The square root of a uniform value spreads samples evenly over the disk's area
            // instead of bunching them at its center.
            float dist = Mathf.Sqrt(Random.value) * step;
            Vector3 candidate = around + new Vector3(Mathf.Cos(angle) * dist, Mathf.Sin(angle) * dist, 0f);
            candidate.z = zPlane;

            Vector3 viewport = r.cam.WorldToViewportPoint(candidate);
            // Points behind the camera are rejected.
            if (viewport.z < 0f) continue;
            if (viewport.x < xMin || viewport.x > xMax) continue;
            if (viewport.y < clampedYMin || viewport.y > yMax) continue;

            return candidate;
        }

        Vector3 vp = r.cam.WorldToViewportPoint(around);
        vp.x = Mathf.Clamp(vp.x, xMin, xMax);
        vp.y = Mathf.Clamp(vp.y, clampedYMin, yMax);
        Vector3 clamped = r.cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, viewZ));
        clamped.z = zPlane;
        return clamped;
    }

    private void TickType1Main(Runtime r, Transform origin, Transform player, float dt)
    {
        if (player == null || !player.gameObject.activeInHierarchy)
            return;
        if (r.mainPrefab == null)
            return;

        r.mainCd -= dt;
        if (r.mainCd > 0f)
            return;

        // The cooldown is reset to the interval (at least 0.01 s) rather than accumulated, so this
        // frame's overshoot is dropped.
        r.mainCd = Mathf.Max(0.01f, mainShotIntervalSeconds);

        Vector3 from = origin.position;
        Vector2 dir = (Vector2)(player.position - from);
        // If the player is within 0.01 units of the boss, the shot goes straight down rather than
        // normalizing a near-zero vector.
        if (dir.sqrMagnitude < 0.0001f)
            dir = Vector2.down;
        dir.Normalize();

        SpawnEnemyBullet(r.mainPrefab, from, dir, mainBulletSpeed);
    }

    private void TickType2SubBurst(Runtime r, Transform origin, float dt)
    {
        if (r.subPrefab == null)
            return;

        r.subBurstCd -= dt;
        if (r.subBurstCd > 0f)
            return;

        r.subBurstCd = Mathf.Max(0.05f, subBurstIntervalSeconds);

        // The count is clamped to 1..64. Each bullet gets its own random angle, so a burst is not
        // an evenly spaced ring.
        int n = Mathf.Clamp(subBurstCount, 1, 64);
        float spd = Mathf.Max(0.01f, subBulletSpeed);
        Vector3 from = origin.position;

        for (int i = 0; i < n; i++)
        {
            float ang = Random.Range(0f, 360f);
            Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, ang) * Vector3.up).normalized;
            SpawnEnemyBullet(r.subPrefab, from, dir, spd);
        }
    }

    private void TickType3BombPair(Runtime r, Transform origin, float dt)
    {
        if (r.bomPrefab == null)
            return;

        r.bombCd -= dt;
        if (r.bombCd > 0f)
            return;

        r.bombCd = Mathf.Max(0.01f, bombIntervalSeconds);

        // The running angle rotates Vector3.up; the second bullet flies the opposite way.
        Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, r.bombAngleDeg) * Vector3.up).normalized;
        Vector2 opp = -dir;

        float spd = Mathf.Max(0.01f, bomBulletSpeed);
        Vector3 from = origin.position;
        SpawnEnemyBullet(r.bomPrefab, from, dir, spd);
        SpawnEnemyBullet(r.bomPrefab, from, opp, spd);

        // With the defaults (10° per pair, one pair every 0.2 s) the pair turns 50° per second.
        // Since each pair covers two opposite directions, the directions repeat after 18 pairs
        // (3.6 s). The modulo keeps the angle inside (-360, 360) for either sign of step.
        r.bombAngleDeg += bombAngleStepDeg;
        if (r.bombAngleDeg >= 360f || r.bombAngleDeg <= -360f)
            r.bombAngleDeg %= 360f;
    }

    /// <summary>
    /// Takes an instance from GameObjectPool. An instance without an EnemyBullet component is
    /// returned to the pool at once; otherwise the component is enabled before Init receives
    /// direction and speed.
    /// </summary>
    private static void SpawnEnemyBullet(GameObject prefab, Vector3 position, Vector2 dir, float speed)
    {
        if (prefab == null) return;
        GameObject bulletObj = GameObjectPool.Spawn(prefab, position, Quaternion.identity);
        if (bulletObj == null) return;
        EnemyBullet bullet = bulletObj.GetComponent<EnemyBullet>();
        if (bullet == null)
        {
            GameObjectPool.Despawn(bulletObj);
            return;
        }
        bullet.enabled = true;
        bullet.Init(dir, speed);
    }

    private void EnsurePrefabsLoaded(Runtime r)
    {
        if (r == null) return;
        if (r.mainPrefab == null && !string.IsNullOrWhiteSpace(mainPrefabPath))
            r.mainPrefab = Resources.Load<GameObject>(mainPrefabPath.Trim());
        if (r.subPrefab == null && !string.IsNullOrWhiteSpace(subPrefabPath))
            r.subPrefab = Resources.Load<GameObject>(subPrefabPath.Trim());
        if (r.bomPrefab == null && !string.IsNullOrWhiteSpace(bomPrefabPath))
            r.bomPrefab = Resources.Load<GameObject>(bomPrefabPath.Trim());
    }

    /// <summary>
    /// Loads each configured asset once at phase start and discards the references; the Runtime
    /// fields are still filled later by EnsurePrefabsLoaded.
    /// </summary>
    private void WarmupPrefabs()
    {
        if (!string.IsNullOrWhiteSpace(mainPrefabPath))
            _ = Resources.Load<GameObject>(mainPrefabPath.Trim());
        if (!string.IsNullOrWhiteSpace(subPrefabPath))
            _ = Resources.Load<GameObject>(subPrefabPath.Trim());
        if (!string.IsNullOrWhiteSpace(bomPrefabPath))
            _ = Resources.Load<GameObject>(bomPrefabPath.Trim());
        if (!string.IsNullOrWhiteSpace(bossPortraitSpritePath))
            _ = Resources.Load<Sprite>(bossPortraitSpritePath.Trim());
    }

    /// <summary>
    /// Loads the portrait sprite and assigns it to every SpriteRenderer under the controller,
    /// inactive ones included, except those ShouldSkipPortraitSpriteSwap excludes. A missing sprite
    /// only logs a warning.
    /// </summary>
    private void ApplyBossPortrait(BossSpellCardController controller)
    {
        if (controller == null) return;
        string path = bossPortraitSpritePath != null ? bossPortraitSpritePath.Trim() : "";
        if (string.IsNullOrWhiteSpace(path)) return;

        Sprite sprite = Resources.Load<Sprite>(path);
        if (sprite == null)
        {
            Debug.LogWarning($"[Extra1_3_SpellPattern] Sprite not found: Resources/{path}");
            return;
        }

        var renderers = controller.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var r in renderers)
        {
            if (r == null) continue;
            if (ShouldSkipPortraitSpriteSwap(r)) continue;
            r.sprite = sprite;
        }
    }

    /// <summary>
    /// Excludes renderers whose own name starts with EmitMahoujinSmall_, and renderers at or below
    /// a transform named BossMahoujinPivot, checking the renderer's own transform and every
    /// ancestor.
    /// </summary>
    private static bool ShouldSkipPortraitSpriteSwap(SpriteRenderer sr)
    {
        if (sr == null) return true;
        if (sr.name.StartsWith("EmitMahoujinSmall_", System.StringComparison.Ordinal)) return true;
        for (Transform t = sr.transform; t != null; t = t.parent)
        {
            if (t.name == "BossMahoujinPivot") return true;
        }
        return false;
    }

    /// <summary>
    /// Mutable per-origin state. Each cooldown counts down by the frame delta and fires its attack
    /// when it reaches zero or below.
    /// </summary>
    private sealed class Runtime
    {
        public Camera cam;
        public BossHealth bossHealth;
        public Vector3 moveTarget;
        public bool hasTarget;
        public float waitTimer;

        public float mainCd;
        public float subBurstCd;
        public float bombCd;
        public float bombAngleDeg;

        public GameObject mainPrefab;
        public GameObject subPrefab;
        public GameObject bomPrefab;
    }
}
