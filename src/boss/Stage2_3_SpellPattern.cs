/*
 * Loads a bullet prefab from Resources and spawns its clones through GameObjectPool; the emitter
 * argument is not used. At the start of a pattern run it spawns one ring of evenly spaced orbiting
 * bullets around the origin. After that it spawns one spiral bullet per fireInterval. Each clone
 * has EnemyBullet and any BossGravityBullet disabled, and its motion comes from a component found
 * by type name via reflection: BossSpiralOutBullet for the stream and BossOrbitRingBullet for the
 * ring, each set up through an Initialize call. Spin direction flips every switchSeconds, and
 * every spiral bullet gets a random speed, outward angle and start angle.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Stage2 ボス: スペル弾幕 3
///
/// ■ 発射元
///   ボスの原点（Transform.position）から生成。
///
/// ■ 生成弾
///   Prefab（Resources/Prefabs/BossBullets/Stage2ShotSakura）を流用。
///   生成後に EnemyBullet と重力挙動を無効化し、螺旋（渦巻きカーブ）の挙動だけで動かす。
///
/// ■ スパイラル
///   - 右/左回りが switchSeconds ごとに切り替わる
///   - 速度と外向き角を毎回ランダムにして螺旋が安定するのを防ぐ
///
/// ■ リング
///   - フェーズ開始時に一度だけ、円周上に均等配置した弾を生成する
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage2/Spell 3")]
public sealed class Stage2_3_SpellPattern : BulletPattern
{
    [Header("Bullet Prefab (Resources)")]
    [SerializeField] string bulletPrefabPath = "Prefabs/BossBullets/Stage2ShotSakura";

    [Header("Fire")]
    [SerializeField] float fireInterval = 0.1f; //発射間隔

    [Header("Spiral (randomized per bullet)")]
    [Tooltip("中心からの初期半径（小さすぎると角速度が暴れるので少しだけ持たせる）")]
    [SerializeField] float initialRadius = 0.12f;
    [Tooltip("初期角（位相）のランダム幅（度）。狭い範囲でずらす。例: 8 なら ±8°")]
    [SerializeField] float initialAngleJitterDeg = 8f;
    [Tooltip("基準速度（units/sec）のランダム範囲")]
    [SerializeField] float baseSpeedMin = 1f;
    [SerializeField] float baseSpeedMax = 3f;

    [Tooltip("外へ向かう角度（度）。0=円周方向のみ（外へ出ない）、大きいほど外へ出やすい")]
    [SerializeField] float outwardAngleMinDeg = 15f;
    [SerializeField] float outwardAngleMaxDeg = 40f;

    [Header("Direction Switch")]
    [Tooltip("右回り/左回りを切り替える秒数")]
    [SerializeField] float switchSeconds = 8f;

    [Header("Ring (spawn once at phase start)")]
    [SerializeField] int ringCount = 20;
    [SerializeField] float ringInitialRadius = 0.1f;
    [SerializeField] float ringMaxRadius = 0.8f;
    [SerializeField] float ringRadialSpeed = 0.5f;
    [SerializeField] float ringTangentialSpeed = 2f;
    [Tooltip("初期角（位相）の小さいジッター（度）。大きくずらさない")]
    [SerializeField] float ringAngleJitterDeg = 4f;
    [SerializeField] bool ringClockwise = true;

    // Cache prefab
    static GameObject cachedPrefab;
    static string cachedPrefabPathKey;

    // Cache types/methods (no [RuntimeInitializeOnLoadMethod])
    static Type cachedSpiralType = null;
    static MethodInfo cachedSpiralInit = null;

    static Type cachedRingType = null;
    static MethodInfo cachedRingInit = null;

    static Type cachedGravityType = null;

    /// <summary>
    /// These argument arrays are reused for every Initialize call, with 6 slots for the spiral and
    /// 7 for the ring.
    /// </summary>
    [NonSerialized]
    object[] spiralInitArgs = null;
    [NonSerialized]
    object[] ringInitArgs = null;

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Warms the prefab and reflection caches so the first Tick does not pay for the load and
        // the lookups.
        EnsurePrefabLoaded();
        EnsureReflectionCache();
    }

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (origin == null) return;

        EnsurePrefabLoaded();
        if (cachedPrefab == null) return;

        // Once: spawn ring bullets at phase start
        if (state.angle < 0.5f)
        {
            state.angle = 1f;
            SpawnRingOnce(origin.position);
        }

        state.cooldown -= Time.deltaTime;
        // At most one spiral bullet spawns per frame.
        if (state.cooldown > 0f) return;
        state.cooldown = Mathf.Max(0.001f, fireInterval);

        // direction switching
        float switchSec = Mathf.Max(0.01f, switchSeconds);
        // This uses global Time.time, not phase time. Example: with 8 s, Time.time 5 gives 0
        // (clockwise) and 12 gives 1 (counterclockwise).
        bool clockwise = (int)(Time.time / switchSec) % 2 == 0;

        // Randomize per-bullet parameters to avoid stable spiral patterns.
        float minV = Mathf.Min(baseSpeedMin, baseSpeedMax);
        float maxV = Mathf.Max(baseSpeedMin, baseSpeedMax);
        float baseSpeed = UnityEngine.Random.Range(minV, maxV);

        float minOutDeg = Mathf.Min(outwardAngleMinDeg, outwardAngleMaxDeg);
        float maxOutDeg = Mathf.Max(outwardAngleMinDeg, outwardAngleMaxDeg);
        float outwardRad = UnityEngine.Random.Range(minOutDeg, maxOutDeg) * Mathf.Deg2Rad;

        float radialSpeed = Mathf.Sin(outwardRad) * baseSpeed;
        float tangentialSpeed = Mathf.Cos(outwardRad) * baseSpeed;

        float jitter = Mathf.Abs(initialAngleJitterDeg);
        float initialAngleDeg = UnityEngine.Random.Range(-jitter, jitter);

        Vector3 center = origin.position;

        GameObject clone = GameObjectPool.Spawn(cachedPrefab, center, Quaternion.identity);
        if (clone == null) return;

        EnemyBullet eb = clone.GetComponent<EnemyBullet>();
        if (eb != null) eb.enabled = false;

        // Called again here because Tick can run without OnPhaseStart having filled the cache.
        EnsureReflectionCache();

        // Disable gravity behavior if present
        if (cachedGravityType != null)
        {
            MonoBehaviour g = clone.GetComponent(cachedGravityType) as MonoBehaviour;
            if (g != null) g.enabled = false;
        }

        if (cachedSpiralType != null)
        {
            MonoBehaviour s = clone.GetComponent(cachedSpiralType) as MonoBehaviour;
            if (s == null) s = clone.AddComponent(cachedSpiralType) as MonoBehaviour;
            if (s != null)
            {
                s.enabled = true;

                // Reflection passes these by position, so the order must match Initialize's
                // parameter list: center, radius, angle, radial speed, tangential speed,
                // clockwise.
                if (spiralInitArgs == null) spiralInitArgs = new object[6];
                spiralInitArgs[0] = center;
                spiralInitArgs[1] = Mathf.Max(0f, initialRadius);
                spiralInitArgs[2] = initialAngleDeg;
                spiralInitArgs[3] = radialSpeed;
                spiralInitArgs[4] = tangentialSpeed;
                spiralInitArgs[5] = clockwise;

                cachedSpiralInit?.Invoke(s, spiralInitArgs);
            }
        }
    }

    static void EnsureReflectionCache()
    {
        // Spiral
        if (cachedSpiralType == null)
        {
            cachedSpiralType = typeof(BulletEmitter).Assembly.GetType("BossSpiralOutBullet");
            if (cachedSpiralType != null)
            {
                cachedSpiralInit = cachedSpiralType.GetMethod("Initialize",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        // Ring
        if (cachedRingType == null)
        {
            cachedRingType = typeof(BulletEmitter).Assembly.GetType("BossOrbitRingBullet");
            if (cachedRingType != null)
            {
                cachedRingInit = cachedRingType.GetMethod("Initialize",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        // Gravity (disabled on spawned bullets)
        if (cachedGravityType == null)
        {
            cachedGravityType = typeof(BulletEmitter).Assembly.GetType("BossGravityBullet");
        }
    }

    /// <summary>
    /// Spawns nothing unless the prefab, the ring type and its Initialize method are all available.
    /// The count is clamped to the range 0–400.
    /// </summary>
    void SpawnRingOnce(Vector3 center)
    {
        EnsureReflectionCache();
        if (cachedPrefab == null) return;
        if (cachedRingType == null || cachedRingInit == null) return;

        int count = Mathf.Clamp(ringCount, 0, 400);
        if (count <= 0) return;

        float r0 = Mathf.Max(0f, ringInitialRadius);
        // rMax is raised to at least r0, so the ring never starts outside its own limit.
        float rMax = Mathf.Max(r0, ringMaxRadius);
        float radialSpeed = Mathf.Max(0f, ringRadialSpeed);
        float tangential = Mathf.Max(0f, ringTangentialSpeed);

        float jitter = Mathf.Abs(ringAngleJitterDeg);

        for (int i = 0; i < count; i++)
        {
            // Example: 20 bullets are spaced 18° apart, and each is nudged by up to ±4°.
            float baseAngle = i * (360f / count);
            float initialAngleDeg = baseAngle + UnityEngine.Random.Range(-jitter, jitter);

            GameObject clone = GameObjectPool.Spawn(cachedPrefab, center, Quaternion.identity);
            if (clone == null) continue;

            EnemyBullet eb = clone.GetComponent<EnemyBullet>();
            if (eb != null) eb.enabled = false;

            if (cachedGravityType != null)
            {
                MonoBehaviour g = clone.GetComponent(cachedGravityType) as MonoBehaviour;
                if (g != null) g.enabled = false;
            }

            // Disable spiral behavior if present
            if (cachedSpiralType != null)
            {
                MonoBehaviour s = clone.GetComponent(cachedSpiralType) as MonoBehaviour;
                if (s != null) s.enabled = false;
            }

            MonoBehaviour r = clone.GetComponent(cachedRingType) as MonoBehaviour;
            if (r == null) r = clone.AddComponent(cachedRingType) as MonoBehaviour;
            if (r == null) continue;

            r.enabled = true;
            if (ringInitArgs == null) ringInitArgs = new object[7];
            ringInitArgs[0] = center;
            ringInitArgs[1] = r0;
            ringInitArgs[2] = rMax;
            ringInitArgs[3] = initialAngleDeg;
            ringInitArgs[4] = radialSpeed;
            ringInitArgs[5] = tangential;
            ringInitArgs[6] = ringClockwise;

            cachedRingInit.Invoke(r, ringInitArgs);
        }
    }

    void EnsurePrefabLoaded()
    {
        // A null path is treated as empty. An empty path returns early and leaves any previously
        // cached prefab in place.
        string path = bulletPrefabPath != null ? bulletPrefabPath.Trim() : "";
        if (string.IsNullOrEmpty(path)) return;
        if (cachedPrefab != null && cachedPrefabPathKey == path) return;

        cachedPrefabPathKey = path;
        cachedPrefab = Resources.Load<GameObject>(path);
        // On a failed load cachedPrefab stays null, so every later call tries again and logs the
        // warning again.
        if (cachedPrefab == null)
        {
            Debug.LogWarning($"[Stage2_3_SpellPattern] Bullet prefab not found. path=Resources/{path}");
        }
    }
}
