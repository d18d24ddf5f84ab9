/*
 * Sways the boss left and right around an anchor while firing two barrages. Each Tick first sets
 * the boss's x on a sine wave. It then fires a random upward cone of pooled bullets, moved by a
 * gravity component found through reflection. During the first part of each repeating cycle, it
 * also fires single aimed bullets through the emitter. The prefab and reflection lookups are
 * cached in static fields shared by every instance, and PatternState.cooldown and
 * PatternState.angle serve as the two barrage timers.
 */
using UnityEngine;

// Stage2 Spell 1 (2026-03-17)
// - Boss moves only left-right (Sin wave).
// - Barrage 1: From above the boss, BossGravityBullet upward cone spread + gravity; speed randomized 3-5
// - Barrage 2: During the first part of each cycle, fire straight bullets aimed at the player with random spread.
[CreateAssetMenu(menuName = "Boss/Patterns/Stage2/Spell 1")]
public sealed class Stage2_1_SpellPattern : BulletPattern
{
    [Header("Bullet Prefab (Resources)")]
    [SerializeField] private string bulletPrefabPath = "Prefabs/BossBullets/Stage2ShotSakura";

    [Header("Boss Move (left-right)")]
    [SerializeField] private float moveAmplitudeX = 1.8f;
    [Tooltip("Sin波の角速度（小さいほどゆっくり）")]
    [SerializeField] private float moveOmega = 0.35f;

    [Header("Barrage 1 (arc + gravity)")]
    [SerializeField] private float barrage1Interval = 0.50f;
    [SerializeField] private int barrage1Count = 8;
    [Tooltip("上方向中心のコーン角（度）。45 なら ±22.5°。")]
    [SerializeField] private float barrage1ConeDeg = 90f;
    [SerializeField] private float barrage1SpeedMin = 3.0f;
    [SerializeField] private float barrage1SpeedMax = 5.0f;
    [Tooltip("下向きの加速度（units/sec^2）")]
    [SerializeField] private float barrage1GravityY = 2.0f;
    [Tooltip("「ボス上部」から出すためのYオフセット")]
    [SerializeField] private float barrage1SpawnOffsetY = 0.50f;

    [Header("Barrage 2 (aimed random burst, no gravity)")]
    [SerializeField] private float barrage2CycleSeconds = 5.0f;  // state = 5 sec
    [SerializeField] private float barrage2DurationSeconds = 1.0f;  // within state, fire only first 1 sec
    [SerializeField] private float barrage2FireInterval = 0.10f; // inside the first 1 sec
    [Tooltip("狙い方向に対するばらつき角（度）。18 なら ±9°。")]
    [SerializeField] private float barrage2SpreadDeg = 18f;
    [SerializeField] private float barrage2SpeedMin = 3.5f;
    [SerializeField] private float barrage2SpeedMax = 6.0f;

    // cached prefab
    private static GameObject cachedPrefab;
    /// <summary>
    /// Trimmed path the cached prefab was loaded from; a different path triggers a reload.
    /// </summary>
    private static string cachedPrefabPathKey;

    // reflection cache for BossGravityBullet
    private static System.Type cachedGravityType;
    /// <summary>
    /// Looked up by name in the assembly that defines BulletEmitter; if no such type exists, these
    /// stay null and barrage 1 bullets get no gravity component.
    /// </summary>
    private static System.Reflection.MethodInfo cachedGravityInit;

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        EnsurePrefabLoaded();
        EnsureGravityReflectionCache();
    }
    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        // Makes the next Tick recompute the sine phase from the boss's current position.
        sinPhaseOffsetSet = false;
    }

    /// <summary>
    /// One argument array reused for every reflective Initialize call, holding the initial velocity
    /// and the downward acceleration.
    /// </summary>
    [System.NonSerialized] private object[] gravityInitArgs;
    [System.NonSerialized] private float sinPhaseOffset = 0f;
    [System.NonSerialized] private bool sinPhaseOffsetSet = false;

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (origin == null) return;

        // If the spell boss uses BossAnchor, anchor to its AnchorPosition.
        Vector3 anchor = origin.position;
        var ba = origin.GetComponent<BossAnchor>();
        // BossAnchor supplies the sway centre when the boss has one.
        if (ba != null) anchor = ba.AnchorPosition;

        // Initialize Sin phase offset from the current position so that the pattern
        // starts smoothly from wherever the boss currently is (avoids a glitch on entry).
        if (!sinPhaseOffsetSet)
        {
            sinPhaseOffsetSet = true;
            float amp = Mathf.Max(0.001f, moveAmplitudeX);
            // Example: amplitude 1.8 with the boss 0.9 right of the anchor gives dx 0.5 and an
            // offset of asin(0.5) ≈ 0.52 rad, so at phaseElapsed 0 the sine keeps the boss at
            // +0.9. The clamp keeps Asin within -1..1 when the boss starts beyond the amplitude.
            float dx = Mathf.Clamp((origin.position.x - anchor.x) / amp, -1f, 1f);
            sinPhaseOffset = Mathf.Asin(dx);
        }
        // Only x is offset from the anchor, so y and z follow the anchor.
        origin.position = anchor + new Vector3(Mathf.Sin(state.phaseElapsed * moveOmega + sinPhaseOffset) * moveAmplitudeX, 0f, 0f);

        EnsurePrefabLoaded();
        // Without the prefab, neither barrage runs this frame, but the sway above has already been
        // applied.
        if (cachedPrefab == null) return;

        // ---- Barrage 1
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            state.cooldown = Mathf.Max(0.01f, barrage1Interval);

            int count = Mathf.Clamp(barrage1Count, 0, 200);
            float halfCone = Mathf.Max(0f, barrage1ConeDeg) * 0.5f;
            // Min and Max allow the speed range to be entered in either order.
            float vMin = Mathf.Min(barrage1SpeedMin, barrage1SpeedMax);
            float vMax = Mathf.Max(barrage1SpeedMin, barrage1SpeedMax);
            float gy = Mathf.Max(0f, barrage1GravityY);

            Vector3 spawnPos = origin.position + new Vector3(0f, barrage1SpawnOffsetY, 0f);

            for (int i = 0; i < count; i++)
            {
                // Up direction = (0,1). Random angle in cone (around up).
                float a = Random.Range(-halfCone, halfCone);
                Vector2 d = ((Vector2)(Quaternion.Euler(0f, 0f, a) * (Vector3)Vector2.up)).normalized;
                float sp = Random.Range(vMin, vMax);
                Vector2 v0 = d * Mathf.Max(0.01f, sp);

                var go = GameObjectPool.Spawn(cachedPrefab, spawnPos, Quaternion.identity);
                if (go == null) continue;

                // If prefab has EnemyBullet, disable it; we drive on our own with additional movement.
                var eb = go.GetComponent<EnemyBullet>();
                if (eb != null) eb.enabled = false;

                EnsureGravityReflectionCache();
                if (cachedGravityType != null)
                {
                    var gravityBullet = go.GetComponent(cachedGravityType) as MonoBehaviour;
                    // A pooled bullet may already carry the component from an earlier spawn; it is
                    // added only when missing and is re-enabled either way.
                    if (gravityBullet == null) gravityBullet = go.AddComponent(cachedGravityType) as MonoBehaviour;
                    if (gravityBullet != null)
                    {
                        gravityBullet.enabled = true;
                        if (gravityInitArgs == null) gravityInitArgs = new object[2];
                        gravityInitArgs[0] = v0;
                        gravityInitArgs[1] = gy;
                        cachedGravityInit?.Invoke(gravityBullet, gravityInitArgs);
                    }
                }
            }
        }

        // ---- Barrage 2
        if (player != null && player.gameObject.activeInHierarchy)
        {
            float period = Mathf.Max(0.01f, barrage2CycleSeconds);
            float window = Mathf.Max(0f, barrage2DurationSeconds);

            // Example: period 5 and window 1 fire during phaseElapsed 0–1, 5–6, 10–11 and so on;
            // at interval 0.1, that is about ten shots per window.
            float timeInCycle = Mathf.Repeat(state.phaseElapsed, period);
            if (timeInCycle < window)
            {
                // Here state.angle holds the barrage 2 cooldown, not an angle.
                state.angle -= Time.deltaTime;
                if (state.angle <= 0f)
                {
                    state.angle = Mathf.Max(0.01f, barrage2FireInterval);

                    Vector2 baseDir = (Vector2)(player.position - origin.position);
                    if (baseDir.sqrMagnitude < 1e-4f) baseDir = Vector2.down;
                    baseDir.Normalize();

                    float half = Mathf.Max(0f, barrage2SpreadDeg) * 0.5f;
                    float a = Random.Range(-half, half);
                    Vector2 d = ((Vector2)(Quaternion.Euler(0f, 0f, a) * (Vector3)baseDir)).normalized;

                    float vMin = Mathf.Min(barrage2SpeedMin, barrage2SpeedMax);
                    float vMax = Mathf.Max(barrage2SpeedMin, barrage2SpeedMax);
                    float spd = Random.Range(vMin, vMax);

                    emitter.Fire(origin.position, d, Mathf.Max(0.01f, spd));
                }
            }
            else
            {
                // Clearing the cooldown outside the window makes the next window fire on its first
                // frame.
                state.angle = 0f;
            }
        }
    }

    private static void EnsureGravityReflectionCache()
    {
        if (cachedGravityType != null) return;
        // Type lookup by name string; GetMethod also searches non-public instance methods named
        // Initialize.
        cachedGravityType = typeof(BulletEmitter).Assembly.GetType("BossGravityBullet");
        if (cachedGravityType == null) return;
        cachedGravityInit = cachedGravityType.GetMethod("Initialize",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
    }

    private void EnsurePrefabLoaded()
    {
        string key = bulletPrefabPath != null ? bulletPrefabPath.Trim() : "";
        if (string.IsNullOrEmpty(key)) return;
        // A failed load leaves cachedPrefab null, so each later call loads and warns again.
        if (cachedPrefab != null && cachedPrefabPathKey == key) return;

        cachedPrefabPathKey = key;
        cachedPrefab = Resources.Load<GameObject>(key);
        if (cachedPrefab == null)
            Debug.LogWarning($"[Stage2_1_SpellPattern] Bullet prefab not found. path=Resources/{key}");
    }
}
