/*
 * Drives a four-step boss spell for each origin transform. The boss eases to the screen center and
 * waits there, then scatters still bullets across the viewport away from the player. A black-hole
 * sprite then grows at the center, and after that bullets and the player are pulled toward the
 * boss. Tick keeps one Runtime per origin instance ID and advances its Phase each frame;
 * OnPhaseStart preloads the sprite and reflection handles, and OnPhaseEnd destroys the indicator
 * and player attractor and drops all Runtimes. Bullets are pulled through a
 * Stage4AttractableBullet component added to each one, the player through a PlayerAttractor
 * component reached by reflection, and both pulls and the offscreen spawn rate rise at or below
 * half boss HP.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Reflection;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/Spell 2")]
public sealed class Stage4_2_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    [Header("Boss Move")]
    [SerializeField] private float moveToCenterSeconds = 1.0f;
    /// <summary>
    /// Wait at the center before the scatter fires; at the default zero the scatter fires on the
    /// first SpawnScatter tick, because the countdown drops below zero at once.
    /// </summary>
    [SerializeField] private float centerLockSeconds;

    [Header("Initial Scatter (Stage3_1-like)")]
    [SerializeField] private int scatterCount = 300;
    [SerializeField] private float scatterViewportInset = 0.01f; // 0 = edge
    [SerializeField] private float playerExcludeRadius = 0.5f; // world units
    /// <summary>
    /// Random positions drawn per bullet while looking for one outside the player circle; clamped
    /// to 1..500.
    /// </summary>
    [SerializeField] private int scatterTryPerBullet = 60;

    [Header("Indicator")]
    [SerializeField] private string indicatorSpritePath = "Prefabs/BossBullets/stage4_shot_blackhole";
    [SerializeField] private float indicatorTweenSeconds = 0.5f;
    /// <summary>
    /// Clamped to 0.01..1 in ApplyIndicatorScale; the tween runs from this fraction of
    /// indicatorScale up to the full value.
    /// </summary>
    [SerializeField] private float indicatorMinScaleFactor = 0.1f; // 0..1 (start scale)
    [SerializeField] private float indicatorScale = 1.0f;
    [SerializeField] private int indicatorSortingOrder = 5000;

    [Header("Gravity (Bullets)")]
    [Tooltip("一定量で吸い寄せる速度（units/s）。例: 0.5")]
    [SerializeField] private float attractPullSpeed = 0.5f;
    /// <summary>
    /// Passed unchanged to every Stage4AttractableBullet.SetAttraction call made here.
    /// </summary>
    [SerializeField] private float killRadius = 0.35f;
    /// <summary>
    /// Seconds between scans of the bullet registry for new enemy bullets; floored at 0.02.
    /// </summary>
    [SerializeField] private float gravityScanInterval = 0.10f;

    [Header("Gravity Power Up (HP<=50%)")]
    [SerializeField] private float powerUpPullSpeedMul = 1.8f;
    /// <summary>
    /// Divides the offscreen interval, e.g. 0.08 / 1.5 ≈ 0.053 s between volleys.
    /// </summary>
    [SerializeField] private float powerUpOffscreenRateMul = 1.5f; // higher => faster spawn

    [Header("Offscreen Spawn (during gravity)")]
    [SerializeField] private float offscreenSpawnInterval = 0.08f;
    /// <summary>
    /// Bullets per offscreen volley; clamped to 0..50.
    /// </summary>
    [SerializeField] private int offscreenSpawnCount = 2;
    /// <summary>
    /// Viewport distance beyond the 0..1 frame where offscreen bullets appear.
    /// </summary>
    [SerializeField] private float offscreenViewportMargin = 0.08f;
    /// <summary>
    /// Order of min and max does not matter, since SpawnOffscreen swaps them; both default to zero,
    /// so offscreen bullets start with no speed of their own unless these are set.
    /// </summary>
    [SerializeField] private float offscreenSpeedMin;
    [SerializeField] private float offscreenSpeedMax;

    [Header("Gravity (Player)")]
    [Tooltip("一定量で吸い寄せる速度（units/s）。例: 0.5")]
    [SerializeField] private float playerPullSpeed = 0.5f;

    /// <summary>
    /// Per-boss state keyed by origin.GetInstanceID(), so several bosses using this asset keep
    /// separate phases and timers; cleared by ResetState and OnPhaseEnd.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    /// <summary>
    /// Static reflection handles shared by every instance: the dir and speed fields of EnemyBullet
    /// and the PlayerAttractor type and methods, each looked up lazily.
    /// </summary>
    private static FieldInfo cachedEnemyDir;
    private static FieldInfo cachedEnemySpeed;
    private static Type cachedPlayerAttractorType;
    private static MethodInfo cachedPlayerAttractorActivate;
    private static MethodInfo cachedPlayerAttractorActivateConstant;

    /// <summary>
    /// The loaded sprite together with the trimmed path it came from, so a changed path causes a
    /// reload.
    /// </summary>
    private Sprite cachedIndicatorSprite;
    private string cachedIndicatorSpriteKey;

    /// <summary>
    /// Drops all Runtimes without destroying their indicator objects or player attractors; those
    /// are destroyed in OnPhaseEnd.
    /// </summary>
    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();

        // Reset reflection caches (script recompilation safety)
        cachedEnemyDir = null;
        cachedEnemySpeed = null;
        cachedPlayerAttractorType = null;
        cachedPlayerAttractorActivate = null;
        cachedPlayerAttractorActivateConstant = null;
    }

    /// <summary>
    /// Resolves the sprite and the reflection handles up front; later calls return early while the
    /// cache holds.
    /// </summary>
    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        EnsureIndicatorSpriteLoaded();
        EnsurePlayerAttractorReflectionCache();
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Clean up any per-origin helpers.
        foreach (var kv in runtimeByOriginId)
        {
            // Destroys each boss's indicator object and the PlayerAttractor component that
            // StartGravity found or added on the player; bullets and their attractable components
            // are left in place.
            var r = kv.Value;
            if (r == null) continue;

            if (r.indicatorRoot != null) Destroy(r.indicatorRoot);
            if (r.playerAttractor != null) Destroy(r.playerAttractor);
        }

        runtimeByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        // A new Runtime starts in Phase.MoveToCenter with all timers at zero.
        int id = origin.GetInstanceID();
        if (!runtimeByOriginId.TryGetValue(id, out var r) || r == null)
        {
            r = new Runtime();
            runtimeByOriginId[id] = r;
        }

        // One argument array per Runtime, reused for every reflected ActivateConstantSpeed call.
        if (r.playerAttractorArgs == null)
            r.playerAttractorArgs = new object[2];

        // Camera is taken once per Runtime; with no main camera the whole tick does nothing.
        if (r.cam == null)
            r.cam = Camera.main;

        if (r.cam == null) return;

        float dt = Time.deltaTime;
        // A zero deltaTime, as when Time.timeScale is 0, freezes every phase timer.
        if (dt <= 0f) return;

        // Cache center (viewport 0.5, 0.5)
        r.centerWorld = GetViewportWorld(r.cam, 0.5f, 0.5f, origin.position.z);

        // Keep indicator position in sync (in case it was created late)
        EnsureIndicator(r, origin.position.z);

        // Each case returns, so a phase switch takes effect on the next frame; each phase's timer
        // is set by the phase before it.
        switch (r.phase)
        {
            case Phase.MoveToCenter:
                {
                    // The first tick records the start position and starts the countdown at
                    // moveToCenterSeconds, at least 0.01.
                    if (!r.moveInit)
                    {
                        r.moveInit = true;
                        r.moveFrom = origin.position;
                        r.phaseTimer = Mathf.Max(0.01f, moveToCenterSeconds);
                    }

                    // Progress runs from 0 to 1 as the timer falls: with 1 s total and 0.25 s
                    // left, t = 0.75 and the ease gives 0.84375, so the boss is about 84% of the
                    // way to the center.
                    float t = 1f - Mathf.Clamp01(r.phaseTimer / Mathf.Max(1e-4f, moveToCenterSeconds));
                    float u = SmoothStep01(t);
                    origin.position = Vector3.LerpUnclamped(r.moveFrom, r.centerWorld, u);

                    r.phaseTimer -= dt;
                    if (r.phaseTimer <= 0f)
                    {
                        // Snaps to the exact center, since the last lerp step may stop short of
                        // it.
                        origin.position = r.centerWorld;
                        r.phase = Phase.SpawnScatter;
                        // The center lock reuses phaseTimer as the countdown for SpawnScatter.
                        r.phaseTimer = Mathf.Max(0f, centerLockSeconds);
                    }
                    return;
                }

            case Phase.SpawnScatter:
                {
                    // Keep boss pinned to center during scatter phase.
                    origin.position = r.centerWorld;
                    // Once the lock runs out, the scatter fires, the indicator appears at minimum
                    // scale, and the tween countdown begins.
                    r.phaseTimer -= dt;
                    if (r.phaseTimer <= 0f)
                    {
                        // stage3_1-like: spawn across the screen, excluding a circle around the player
                        SpawnScatter(emitter, player, r, origin.position.z);
                        StartIndicatorIn(r, origin.position.z);

                        r.phase = Phase.IndicatorIn;
                        // At least 0.01 s, so a zero tween setting still lasts one frame.
                        r.phaseTimer = Mathf.Max(0.01f, indicatorTweenSeconds);
                    }
                    return;
                }

            case Phase.IndicatorIn:
                {
                    // Keep boss pinned to center while indicator tweens in.
                    origin.position = r.centerWorld;

                    // Same countdown-to-progress mapping as the move: with 0.5 s total and 0.1 s
                    // left, p = 0.8 and u = 0.896.
                    float d = Mathf.Max(1e-4f, indicatorTweenSeconds);
                    float p = 1f - Mathf.Clamp01(r.phaseTimer / d);
                    float u = SmoothStep01(p);

                    // start tiny -> grow to full
                    ApplyIndicatorScale(r, u);

                    r.phaseTimer -= dt;
                    if (r.phaseTimer <= 0f)
                    {
                        // Forces full size before switching, because the last tween frame can
                        // leave u below 1.
                        ApplyIndicatorScale(r, 1f);
                        // Turns on the pull for the bullets already tracked and attaches the
                        // player attractor before the first GravityActive tick.
                        StartGravity(r, origin, player);
                        r.phase = Phase.GravityActive;
                    }
                    return;
                }

            case Phase.GravityActive:
                {
                    // Keep boss pinned to center during gravity phase.
                    origin.position = r.centerWorld;

                    // Full scale is reapplied every frame, keeping the indicator steady while
                    // gravity is active.
                    ApplyIndicatorScale(r, 1f);

                    // Negative settings are floored at zero, which turns the pull off.
                    float pullBullets = Mathf.Max(0f, attractPullSpeed);
                    float pullPlayer = Mathf.Max(0f, playerPullSpeed);
                    float offscreenInterval = offscreenSpawnInterval;

                    // HP<=50% で吸引速度アップ + オフスクリーン頻度アップ
                    var bossHealth = origin.GetComponentInParent<BossHealth>();
                    // The HP check runs every frame, so the boost can begin partway through the
                    // phase.
                    if (bossHealth != null && bossHealth.GetHpRatio() <= 0.5f)
                    {
                        pullBullets *= Mathf.Max(0.01f, powerUpPullSpeedMul);
                        pullPlayer *= Mathf.Max(0.01f, powerUpPullSpeedMul);
                        offscreenInterval /= Mathf.Max(0.01f, powerUpOffscreenRateMul);
                    }

                    // Player attractor
                    if (r.playerAttractor != null)
                    {
                        // The target is refreshed each frame with the boss's position; a missing
                        // ActivateConstantSpeed method leaves the null-conditional call doing
                        // nothing.
                        r.playerAttractorArgs[0] = origin.position;
                        r.playerAttractorArgs[1] = pullPlayer;
                        cachedPlayerAttractorActivateConstant?.Invoke(r.playerAttractor, r.playerAttractorArgs);
                    }

                    // Bullet attractors:
                    // - keep updating existing ones
                    // - scan and attach to new bullets
                    UpdateAllAttractables(r, origin.position, pullBullets);

                    // StartGravity zeroes this timer, so the first gravity frame scans at once.
                    r.scanTimer -= dt;
                    if (r.scanTimer <= 0f)
                    {
                        r.scanTimer = Mathf.Max(0.02f, gravityScanInterval);
                        RegisterNewEnemyBullets(r, origin.position, pullBullets);
                    }

                    // Offscreen spawn (speed up if HP<=50%)
                    offscreenInterval = Mathf.Max(0.01f, offscreenInterval);
                    // Zero means the first gravity frame after StartGravity, when there is no
                    // previous interval to compare against.
                    if (r.lastOffscreenSpawnInterval <= 0f)
                        r.lastOffscreenSpawnInterval = offscreenInterval;

                    // If interval decreases while counting down, don't make the next spawn wait longer.
                    if (offscreenInterval < r.lastOffscreenSpawnInterval)
                        r.offscreenSpawnTimer = Mathf.Min(r.offscreenSpawnTimer, offscreenInterval);

                    // Remembered so the next frame can tell whether the HP boost has just
                    // shortened the interval.
                    r.lastOffscreenSpawnInterval = offscreenInterval;

                    r.offscreenSpawnTimer -= dt;
                    // Catches up on volleys missed during a long frame, at most 12 per frame; e.g.
                    // timer 0, dt 0.3 s and interval 0.08 s give −0.3, and the loop fires 4
                    // volleys, leaving the timer at 0.02.
                    for (int safety = 0; r.offscreenSpawnTimer <= 0f && safety < 12; safety++)
                    {
                        r.offscreenSpawnTimer += offscreenInterval;
                        SpawnOffscreen(emitter, r, origin.position, offscreenSpawnCount, pullBullets);
                    }

                    return;
                }
        }
    }

    private void SpawnScatter(BulletEmitter emitter, Transform player, Runtime r, float zPlane)
    {
        if (emitter == null || r == null || r.cam == null) return;

        // Hard cap of 600 scatter bullets regardless of the serialized value.
        int n = Mathf.Clamp(scatterCount, 0, 600);
        if (n <= 0) return;

        float inset = Mathf.Clamp01(scatterViewportInset);

        // Build a rectangle of candidate points in viewport space, then convert both corners.
        float zOffset = zPlane - r.cam.transform.position.z;
        // zOffset is the camera-to-plane distance along z, so both corners land on the boss's
        // plane, inset from each edge.
        var p0 = r.cam.ViewportToWorldPoint(new Vector3(0f + inset, 0f + inset, zOffset));
        var p1 = r.cam.ViewportToWorldPoint(new Vector3(1f - inset, 1f - inset, zOffset));

        // Taking min and max keeps the ranges valid whatever the camera's axis orientation.
        float xMin = Mathf.Min(p0.x, p1.x);
        float xMax = Mathf.Max(p0.x, p1.x);
        float yMin = Mathf.Min(p0.y, p1.y);
        float yMax = Mathf.Max(p0.y, p1.y);

        // NaN marks a missing player, and then the first candidate is always accepted.
        var playerPos = (player != null) ? (Vector2)player.position : new Vector2(float.NaN, float.NaN);
        float exclude = Mathf.Max(0f, playerExcludeRadius);
        float excludeSqr = exclude * exclude;

        int tries = Mathf.Clamp(scatterTryPerBullet, 1, 500);

        for (int i = 0; i < n; i++)
        {
            Vector3 world = new Vector3(0f, 0f, zPlane);
            bool ok = false;

            // Rejection sampling: uniform points are drawn until one lies at or beyond the
            // exclusion radius.
            for (int t = 0; t < tries; t++)
            {
                float x = UnityEngine.Random.Range(xMin, xMax);
                float y = UnityEngine.Random.Range(yMin, yMax);
                world = new Vector3(x, y, zPlane);

                if (float.IsNaN(playerPos.x))
                {
                    ok = true;
                    break;
                }

                float dx = world.x - playerPos.x;
                float dy = world.y - playerPos.y;
                if (dx * dx + dy * dy >= excludeSqr)
                {
                    ok = true;
                    break;
                }
            }

            // If we couldn't find a point away from player, just take a random point anyway.
            if (!ok)
            {
                // The fallback point is drawn without the distance check, so it may fall inside
                // the player circle.
                float x = UnityEngine.Random.Range(xMin, xMax);
                float y = UnityEngine.Random.Range(yMin, yMax);
                world = new Vector3(x, y, zPlane);
            }

            // Scatter bullets start still (speed=0), so the direction does not matter.
            var eb = emitter.FireBullet(world, Vector2.down, 0f);
            // Each scatter bullet gets an attractable component with its pull off; StartGravity
            // later switches the pull on through UpdateAllAttractables.
            if (eb == null) continue;

            // Mark as attractable for later gravity.
            EnsureAttractableBullet(eb, r, attracting: false, targetWorld: r.centerWorld, pullNow: 0f);
        }
    }

    private void StartIndicatorIn(Runtime r, float zPlane)
    {
        // Does nothing when EnsureIndicator could not create the object for lack of a sprite.
        if (r == null || r.indicatorRoot == null) return;

        r.indicatorRoot.transform.position = new Vector3(r.centerWorld.x, r.centerWorld.y, zPlane);
        r.indicatorRoot.SetActive(true);

        // Starts at the minimum scale factor; the IndicatorIn case then grows it.
        ApplyIndicatorScale(r, 0f);
    }

    private void StartGravity(Runtime r, Transform origin, Transform player)
    {
        // Zeroing both spawn timers and the last interval makes the first GravityActive tick scan
        // and spawn immediately.
        if (r == null || origin == null) return;

        r.gravityActive = true;
        r.scanTimer = 0f;
        r.offscreenSpawnTimer = 0f;
        r.lastOffscreenSpawnInterval = 0f;

        // HP<=50% boost also applies at gravity start (scatter bullets included)
        float pullBullets = Mathf.Max(0f, attractPullSpeed);
        float pullPlayer = Mathf.Max(0f, playerPullSpeed);
        // Same HP boost as the GravityActive case, so scatter bullets start at the boosted speed
        // when it applies.
        var bossHealth = origin.GetComponentInParent<BossHealth>();
        if (bossHealth != null && bossHealth.GetHpRatio() <= 0.5f)
        {
            pullBullets *= Mathf.Max(0.01f, powerUpPullSpeedMul);
            pullPlayer *= Mathf.Max(0.01f, powerUpPullSpeedMul);
        }

        // Start gravity for scatter bullets immediately (so they get pulled once we enter gravity).
        UpdateAllAttractables(r, origin.position, pullBullets);

        // Attach player attractor immediately.
        if (player != null && player.gameObject.activeInHierarchy)
        {
            // Without a PlayerAttractor type in the assembly, the player is never pulled.
            EnsurePlayerAttractorReflectionCache();
            if (cachedPlayerAttractorType != null)
            {
                // An existing component on the player is reused, otherwise one is added; either
                // way it is stored, so OnPhaseEnd destroys it.
                var pa = player.GetComponent(cachedPlayerAttractorType) as MonoBehaviour;
                if (pa == null)
                    pa = player.gameObject.AddComponent(cachedPlayerAttractorType) as MonoBehaviour;

                r.playerAttractor = pa;
                if (pa != null)
                {
                    if (r.playerAttractorArgs == null)
                        r.playerAttractorArgs = new object[2];

                    r.playerAttractorArgs[0] = origin.position;
                    r.playerAttractorArgs[1] = pullPlayer;
                    cachedPlayerAttractorActivateConstant?.Invoke(pa, r.playerAttractorArgs);
                }
            }
        }
    }

    private void SpawnOffscreen(BulletEmitter emitter, Runtime r, Vector3 targetWorld, int count, float pullNow)
    {
        // Reads Camera.main directly instead of the Runtime's cached camera.
        if (emitter == null || r == null) return;

        var cam = Camera.main;
        if (cam == null) return;

        int n = Mathf.Clamp(count, 0, 50);
        if (n <= 0) return;

        float m = Mathf.Max(0f, offscreenViewportMargin);
        float zPlane = targetWorld.z;
        float zOffset = zPlane - cam.transform.position.z;

        // Speeds are drawn between the smaller and the larger setting, so reversed values still
        // work.
        float sMin = Mathf.Min(offscreenSpeedMin, offscreenSpeedMax);
        float sMax = Mathf.Max(offscreenSpeedMin, offscreenSpeedMax);

        for (int i = 0; i < n; i++)
        {
            // Random point on a border strip (outside visible viewport).
            int edge = UnityEngine.Random.Range(0, 4);
            // Both coordinates are drawn across the widened range, then the chosen edge pins one
            // of them outside the frame; e.g. edge 2 with m = 0.08 sets vx = −0.08, just left of
            // the screen, with vy anywhere from −0.08 to 1.08.
            float vx = UnityEngine.Random.Range(-m, 1f + m);
            float vy = UnityEngine.Random.Range(-m, 1f + m);
            if (edge == 0) vy = 1f + m;       // top
            else if (edge == 1) vy = -m;      // bottom
            else if (edge == 2) vx = -m;      // left
            else vx = 1f + m;                 // right

            var world = cam.ViewportToWorldPoint(new Vector3(vx, vy, zOffset));
            // ViewportToWorldPoint may not return exactly the plane's z, so it is forced back.
            world.z = zPlane;

            // Direction is random over the full circle; the pull toward the boss is applied
            // through the attractable component.
            float angle = UnityEngine.Random.Range(0f, 360f);
            Vector2 dir = (Quaternion.Euler(0f, 0f, angle) * Vector3.up).normalized;

            float speed = UnityEngine.Random.Range(sMin, sMax);

            var eb = emitter.FireBullet(world, dir, speed);
            if (eb == null) continue;

            // Offscreen bullets are attracting from the start, aimed at the boss position passed
            // in.
            EnsureAttractableBullet(eb, r, attracting: true, targetWorld: targetWorld, pullNow: pullNow);
        }
    }

    private void RegisterNewEnemyBullets(Runtime r, Vector3 targetWorld, float pullNow)
    {
        // Copies the active registry bullets into a static buffer, then gives the attractable
        // component to each one that lacks it.
        if (r == null) return;

        tmpGravityEnemyBullets.Clear();
        foreach (var b in RuntimeRegistry.EnemyBullets)
        {
            if (b == null) continue;
            if (!b.gameObject.activeInHierarchy) continue;
            tmpGravityEnemyBullets.Add(b);
        }

        for (int i = 0; i < tmpGravityEnemyBullets.Count; i++)
        {
            var b = tmpGravityEnemyBullets[i];
            if (b == null) continue;
            if (!b.gameObject.activeInHierarchy) continue;
            // Bullets that already carry the component, whether from the scatter, an offscreen
            // volley or an earlier scan, are skipped.
            if (b.GetComponent<Stage4AttractableBullet>() != null) continue;

            EnsureAttractableBullet(b, r, attracting: true, targetWorld: targetWorld, pullNow: pullNow);
        }
    }

    private void UpdateAllAttractables(Runtime r, Vector3 targetWorld, float pullNow)
    {
        // Dead or inactive entries are collected first and removed in a second pass, because a
        // HashSet cannot be changed while it is enumerated.
        if (r == null) return;

        // Remove dead/inactive ones
        tmpDeadAttractables.Clear();
        foreach (var a in r.attractables)
        {
            if (a == null || !a.gameObject.activeInHierarchy)
            {
                tmpDeadAttractables.Add(a);
                continue;
            }

            // Entries not yet initialized are kept but not given an attraction update.
            if (!a.IsInitialized)
                continue;

            // Do not destroy the bullets on contact; allow layer-based hit animation.
            a.SetAttraction(true, targetWorld, 0f, pullNow, killRadius);
        }

        for (int i = 0; i < tmpDeadAttractables.Count; i++)
            r.attractables.Remove(tmpDeadAttractables[i]);
    }

    private Stage4AttractableBullet EnsureAttractableBullet(EnemyBullet eb, Runtime r, bool attracting, Vector3 targetWorld, float pullNow)
    {
        // Adds the component if missing, seeds it once with the bullet's current velocity, sets
        // the pull on or off, and tracks the component in the Runtime; since attractables is a
        // HashSet, adding it again does nothing.
        if (eb == null || r == null) return null;

        var go = eb.gameObject;
        var a = go.GetComponent<Stage4AttractableBullet>();
        if (a == null)
            a = go.AddComponent<Stage4AttractableBullet>();

        if (!a.IsInitialized)
        {
            var v0 = ReadEnemyBulletVelocityOrFallback(eb);
            a.Initialize(v0);
        }

        // Do not destroy the bullets on contact; allow layer-based hit animation.
        if (attracting)
            a.SetAttraction(true, targetWorld, 0f, pullNow, killRadius);
        else
            a.SetAttraction(false, targetWorld, 0f, 0f, killRadius);

        r.attractables.Add(a);
        return a;
    }

    private static void EnsurePlayerAttractorReflectionCache()
    {
        // Returns early once the type is found, so the method lookups run only after a failed or
        // reset lookup.
        if (cachedPlayerAttractorType != null) return;

        // Same assembly as BulletEmitter; looked up via reflection.
        cachedPlayerAttractorType = typeof(BulletEmitter).Assembly.GetType("PlayerAttractor");
        if (cachedPlayerAttractorType == null) return;

        cachedPlayerAttractorActivate = cachedPlayerAttractorType.GetMethod(
            "Activate",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // Of the two handles, only ActivateConstantSpeed is invoked here, with the arguments (boss
        // position, pull speed).
        cachedPlayerAttractorActivateConstant = cachedPlayerAttractorType.GetMethod(
            "ActivateConstantSpeed",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    private static Vector2 ReadEnemyBulletVelocityOrFallback(EnemyBullet eb)
    {
        // Builds a velocity from EnemyBullet's dir and speed fields; dir (3, 4) with speed 2 gives
        // (1.2, 1.6). A near-zero dir falls back to the transform's up, negative speed becomes
        // zero, and missing fields or a failed cast give zero velocity.
        if (eb == null) return Vector2.zero;

        EnsureEnemyBulletFieldCache();

        try
        {
            if (cachedEnemyDir != null && cachedEnemySpeed != null)
            {
                var dir = (Vector2)cachedEnemyDir.GetValue(eb);
                float speed = (float)cachedEnemySpeed.GetValue(eb);

                if (dir.sqrMagnitude < 1e-4f)
                    dir = eb.transform.up;

                return dir.normalized * Mathf.Max(0f, speed);
            }
        }
        catch
        {
            // ignore
        }

        return Vector2.zero;
    }

    private static void EnsureEnemyBulletFieldCache()
    {
        // Both fields are looked up again whenever either one is null, as after ResetState.
        if (cachedEnemyDir != null && cachedEnemySpeed != null) return;

        var t = typeof(EnemyBullet);
        cachedEnemyDir = t.GetField("dir", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        cachedEnemySpeed = t.GetField("speed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    private void EnsureIndicator(Runtime r, float zPlane)
    {
        // Builds the indicator once per Runtime, inactive and tiny, until StartIndicatorIn places
        // and shows it; if the sprite is missing, every Tick retries and logs the warning again.
        if (r.indicatorRoot != null) return;

        EnsureIndicatorSpriteLoaded();
        var spr = cachedIndicatorSprite;
        if (spr == null)
        {
            Debug.LogWarning($"[Stage4_2_SpellPattern] Indicator sprite not found. Resources/{indicatorSpritePath}");
            return;
        }

        var go = new GameObject("Stage4_2_Spell2_Blackhole");
        go.SetActive(false);

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = spr;
        sr.sortingOrder = indicatorSortingOrder;

        go.transform.position = new Vector3(0f, 0f, zPlane);
        go.transform.localScale = new Vector3(0.01f, 0.01f, 1f);

        r.indicatorRoot = go;
        r.indicatorSr = sr;
    }

    private void EnsureIndicatorSpriteLoaded()
    {
        string path = indicatorSpritePath != null ? indicatorSpritePath.Trim() : "";
        if (string.IsNullOrEmpty(path)) return;

        // Reloads only when nothing is cached yet or the trimmed path differs from the path of the
        // cached sprite.
        if (cachedIndicatorSprite != null && cachedIndicatorSpriteKey == path)
            return;

        cachedIndicatorSpriteKey = path;
        cachedIndicatorSprite = Resources.Load<Sprite>(path);
    }

    private void ApplyIndicatorScale(Runtime r, float u01)
    {
        // Scale is max(0.01, indicatorScale) × lerp(min, 1, u); with the defaults, u = 0 gives 0.1
        // and u = 1 gives 1.0.
        if (r == null || r.indicatorRoot == null) return;

        float min = Mathf.Clamp(indicatorMinScaleFactor, 0.01f, 1f);
        float u = Mathf.Clamp01(u01);
        float factor = Mathf.Lerp(min, 1f, u);
        float v = Mathf.Max(0.01f, indicatorScale) * factor;
        r.indicatorRoot.transform.localScale = new Vector3(v, v, 1f);
    }

    private static float SmoothStep01(float u)
    {
        // Cubic ease 3u² − 2u³ with zero slope at both ends; an input of 0.5 stays 0.5.
        u = Mathf.Clamp01(u);
        return u * u * (3f - 2f * u);
    }

    private static Vector3 GetViewportWorld(Camera cam, float vx, float vy, float zPlane)
    {
        // Converts a viewport point to the world at the given z plane, then restores that exact z.
        float zOffset = zPlane - cam.transform.position.z;
        var w = cam.ViewportToWorldPoint(new Vector3(vx, vy, zOffset));
        w.z = zPlane;
        return w;
    }

    /// <summary>
    /// Mutable per-boss state; a boss's phase, timers, indicator and tracked bullets all live here.
    /// </summary>
    private sealed class Runtime
    {
        public Phase phase;
        public float phaseTimer;

        // Boss move
        public Vector3 moveFrom;
        public bool moveInit;

        public Camera cam;
        public Vector3 centerWorld;

        public GameObject indicatorRoot;
        public SpriteRenderer indicatorSr;

        public bool gravityActive;
        public float scanTimer;
        public float offscreenSpawnTimer;
        public float lastOffscreenSpawnInterval;

        public MonoBehaviour playerAttractor;
        public object[] playerAttractorArgs;
        /// <summary>
        /// Every attractable component this boss has set up; UpdateAllAttractables prunes entries
        /// that are destroyed or inactive.
        /// </summary>
        public readonly HashSet<Stage4AttractableBullet> attractables = new HashSet<Stage4AttractableBullet>(512);
    }

    private enum Phase
    {
        MoveToCenter,
        SpawnScatter,
        IndicatorIn,
        GravityActive
    }

    /// <summary>
    /// Static scratch buffers shared by all instances, cleared before each use.
    /// </summary>
    private static readonly List<EnemyBullet> tmpGravityEnemyBullets = new List<EnemyBullet>(2048);
    private static readonly List<Stage4AttractableBullet> tmpDeadAttractables = new List<Stage4AttractableBullet>(256);
}
