/*
 * Fires pairs of bullets in opposite directions from the boss at a random angle. The bullet prefab
 * is loaded from Resources, and each shot is spawned through GameObjectPool. Each bullet is driven
 * by a BossDeceleratingBullet component, found by name through reflection and given direction,
 * speed, decay rate and minimum speed. When that type does not exist, the prefab's
 * EnemyBullet.Init drives it instead. The prefab is cached per asset and dropped by ResetState.
 * The reflected type and method are cached statically. OnPhaseStart fills both caches ahead of the
 * first Tick.
 */
using System.Reflection;
using UnityEngine;

/// <summary>
/// Stage 3-4 のスペルパターンです。
/// 発射間隔ごとに、現在位置からランダムな角度とその反対方向へ各1発を発射します。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/Spell 4")]
public sealed class Stage3_4_SpellPattern : BulletPattern
{
    [Header("Bullet Prefab")]
    [Tooltip("Resources.Load のパス（拡張子なし）。例: Prefabs/BossBullets/Stage3ShotRock")]
    [SerializeField] string bulletPrefabPath = "Prefabs/BossBullets/Stage3ShotRock";

    [Header("Fire")]
    [Tooltip("発射間隔（秒）")]
    [SerializeField] float interval = 0.03f;

    [Tooltip("弾速")]
    [SerializeField] float bulletSpeed = 24f;

    [Tooltip("速度の減衰率（1秒あたり）。指数減衰: v *= exp(-k*dt)")]
    [SerializeField] float speedDecayPerSecond = 4f;

    [Tooltip("下限速度（これより遅くならない）")]
    [SerializeField] float minSpeed = 0.5f;

    /// <summary>
    /// Null until a load succeeds. A failed load logs a warning and is retried, with another
    /// warning, on every later Tick.
    /// </summary>
    GameObject cachedPrefab;

    /// <summary>
    /// Static, so one successful lookup serves every instance. A failed lookup leaves this null and
    /// is repeated on each call.
    /// </summary>
    static System.Type cachedDecelType;
    static MethodInfo cachedDecelInit;

    // Avoid per-shot object[] allocation.
    // Note: NonSerialized + private => Unity won't serialize this runtime cache.
    [System.NonSerialized]
    object[] decelInitArgs;

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        cachedPrefab = null;
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        EnsurePrefabLoaded();
        EnsureDecelReflectionCache();
    }

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        if (origin == null)
        {
            return;
        }

        EnsurePrefabLoaded();
        if (cachedPrefab == null)
        {
            return;
        }

        // The floors keep the catch-up loop below from being handed a zero step and keep bullets
        // from being fired with zero speed.
        float clampedInterval = Mathf.Max(0.001f, interval);
        float speed = Mathf.Max(0.01f, bulletSpeed);

        float dt = Time.deltaTime;
        state.cooldown -= dt;

        int guard = 0;
        // Catch-up loop: each pass adds one interval and fires one pair. A 0.1 s frame with the
        // 0.03 s interval fires 4 pairs (cooldown -0.1 → -0.07 → -0.04 → -0.01 → 0.02). The guard
        // caps this at 50 pairs per frame, and any cooldown still negative carries into the next
        // frame.
        while (state.cooldown <= 0f && guard < 50)
        {
            state.cooldown += clampedInterval;
            guard++;

            float angle = Random.Range(0f, 360f);
            // The opposite shot makes each pair point-symmetric about the boss.
            float oppositeAngle = angle + 180f;

            FireOne(origin.position, angle, speed);
            FireOne(origin.position, oppositeAngle, speed);
        }
    }

    void EnsurePrefabLoaded()
    {
        if (cachedPrefab != null) return;
        if (string.IsNullOrWhiteSpace(bulletPrefabPath)) return;

        // Trim drops whitespace the inspector path may carry. Resources.Load returns null when
        // nothing matches the path.
        cachedPrefab = Resources.Load<GameObject>(bulletPrefabPath.Trim());
        if (cachedPrefab == null)
        {
            Debug.LogWarning($"[Stage3_4_SpellPattern] Bullet prefab not found. path=Resources/{bulletPrefabPath}");
        }
    }

    void FireOne(Vector3 pos, float angleDeg, float speed)
    {
        if (cachedPrefab == null) return;

        // Angle 0 is straight up, and angles increase counter-clockwise.
        Vector2 dir = (Quaternion.Euler(0f, 0f, angleDeg) * Vector2.up).normalized;

        // Manual pooling: use GameObjectPool directly
        GameObject go = GameObjectPool.Spawn(cachedPrefab, pos, Quaternion.identity);
        if (go == null) return;

        var bullet = go.GetComponent<EnemyBullet>();
        if (bullet == null)
        {
            Debug.LogWarning("[Stage3_4_SpellPattern] Spawned bullet prefab has no EnemyBullet component.");
            // The spawned object goes back to the pool instead of staying in play without a mover.
            GameObjectPool.Despawn(go);
            return;
        }

        // First disable, then set up deceleration, then Init once.
        bullet.enabled = false;

        // Optional: attach deceleration behavior if it exists in assembly.
        // Keeping this reflection-based avoids a hard compile dependency.
        EnsureDecelReflectionCache();

        if (cachedDecelType != null)
        {
            // A component already on a pooled object is reused, so AddComponent runs at most once
            // per GameObject.
            var decel = go.GetComponent(cachedDecelType) as MonoBehaviour;
            if (decel == null)
            {
                decel = go.AddComponent(cachedDecelType) as MonoBehaviour;
            }
            if (decel != null)
            {
                decel.enabled = true;
                // Initialize(dir, speed, decayK, minSpeed)
                if (decelInitArgs == null)
                {
                    decelInitArgs = new object[4];
                }
                decelInitArgs[0] = dir;
                decelInitArgs[1] = speed;
                decelInitArgs[2] = speedDecayPerSecond;
                decelInitArgs[3] = minSpeed;
                // The arguments must match Initialize in count and type. Reflection Invoke throws
                // on a mismatch.
                cachedDecelInit?.Invoke(decel, decelInitArgs);
                // Returning here leaves EnemyBullet disabled, so only the decelerating component
                // moves this bullet.
                return;
            }
        }

        // No deceleration behavior: the prefab's own bullet script drives motion.
        bullet.enabled = true;
        bullet.Init(dir, speed);
    }

    static void EnsureDecelReflectionCache()
    {
        if (cachedDecelType != null) return;

        // Implementation script is named BossDeceleratingBullet.cs and may or may not be present.
        // We look up the type by name.
        var asm = typeof(BulletEmitter).Assembly;
        // Assembly.GetType with a bare name finds only a type in the global namespace of the
        // assembly that holds BulletEmitter.
        cachedDecelType = asm.GetType("BossDeceleratingBullet");
        if (cachedDecelType == null) return;

        // The search covers public and non-public instance methods. GetMethod throws
        // AmbiguousMatchException if Initialize is overloaded.
        cachedDecelInit = cachedDecelType.GetMethod(
            "Initialize",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
        );
    }
}
