/*
 * Runs a per-boss state machine that loops Aim → Dash → WallWait, while a separate timer drops a
 * bullet at a random point around the boss. State is kept per origin transform instance id, so
 * several bosses sharing the asset get separate phases and timers. Aim snapshots a target and
 * direction in a single frame. Dash accelerates in a straight line until the main camera's
 * viewport is left, then the boss is clamped back inside and WallWait counts down before aiming
 * again. ResetState clears every entry and the cached camera. Tick never reads PatternState.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stage 3-3 スペル用の弾発射パターンです。
///
/// 制御する内容:
/// - 一定間隔でボスの周囲ランダム位置に弾を生成する
/// - 自機の位置を記憶し、その方向へ加速しながら突進する
/// - 画面端に達したら画面内に戻して一定時間待機し、再び狙う
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/Spell 3")]
public sealed class Stage3_3_SpellPattern : BulletPattern
{
    [Header("Bullet Spawn")]
    [SerializeField] float bulletSpawnInterval = 0.1f;
    [SerializeField] float bulletSpawnRadius = 1.0f;
    [Tooltip("生成弾の速度（0ならその場に留まる）")]
    [SerializeField] float bulletSpeed = 0f;

    [Header("Dash")]
    [SerializeField] float dashStartSpeed = 0.4f;
    [SerializeField] float dashAcceleration = 4f;
    [SerializeField] float dashMaxSpeed = 10f;

    [Header("Wall Wait")]
    [SerializeField] float wallWaitSeconds = 2.0f;

    /// <summary>
    /// Entries are created on the first Tick for an origin and are removed only by ResetState.
    /// </summary>
    readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();
    /// <summary>
    /// Cached Camera.main. It is fetched again while null, so a camera that appears later is picked
    /// up.
    /// </summary>
    Camera cam;

    sealed class Runtime
    {
        public Phase phase;
        public float bulletTimer;
        public Vector3 rememberedPlayerPos;
        public Vector2 dashDir;
        public float dashSpeed;
        public float wallWaitTimer;
    }

    enum Phase { Aim, Dash, WallWait }

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        runtimeByOriginId.Clear();
        cam = null;
    }

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        if (cam == null)
        {
            cam = Camera.main;
        }

        int key = origin.GetInstanceID();
        // A new Runtime starts in Aim with bulletTimer at zero, so its first Tick spawns a bullet
        // and picks a target.
        if (!runtimeByOriginId.TryGetValue(key, out Runtime rt) || rt == null)
        {
            rt = new Runtime();
            runtimeByOriginId[key] = rt;
        }

        float dt = Time.deltaTime;

        // Runtime bullet spawn (every 0.1s by default)
        rt.bulletTimer -= dt;
        if (rt.bulletTimer <= 0f)
        {
            // The 0.01 s floor keeps a zero or negative interval from leaving the timer
            // non-positive.
            rt.bulletTimer = Mathf.Max(0.01f, bulletSpawnInterval);
            SpawnOneBulletAroundBoss(emitter, origin.position);
        }

        switch (rt.phase)
        {
            case Phase.Aim:
            {
                // With no active player, the target is one unit below the boss, so the dash goes
                // straight down.
                rt.rememberedPlayerPos = player != null && player.gameObject.activeInHierarchy
                    ? player.position
                    : origin.position + Vector3.down;

                Vector2 to = rt.rememberedPlayerPos - origin.position;
                // A target on top of the boss would normalize to a zero vector. Falling back to
                // down keeps dashDir usable.
                if (to.sqrMagnitude < 0.0001f)
                {
                    to = Vector2.down;
                }

                rt.dashDir = to.normalized;
                // Aim hands over to Dash in the same frame, so the boss does not move on the Aim
                // frame. A non-positive start speed is floored to 0.01.
                rt.dashSpeed = Mathf.Max(0.01f, dashStartSpeed);
                rt.phase = Phase.Dash;
                break;
            }

            case Phase.Dash:
            {
                // Speed grows linearly and is capped. From 0.4 with acceleration 4, it reaches the
                // cap of 10 after 2.4 s ((10 − 0.4) / 4). Negative acceleration counts as zero.
                rt.dashSpeed = Mathf.Min(
                    Mathf.Max(0.01f, dashMaxSpeed),
                    rt.dashSpeed + Mathf.Max(0f, dashAcceleration) * dt
                );

                Vector3 step = rt.dashDir * (rt.dashSpeed * dt);
                origin.position += step;

                // Only the position after the step is tested, so the boss can pass the edge by up
                // to one step before it is pulled back.
                if (IsOutsideViewport(origin.position))
                {
                    origin.position = ClampToViewport(origin.position);
                    rt.phase = Phase.WallWait;
                    // A negative wait becomes 0, so the next Tick switches back to Aim.
                    rt.wallWaitTimer = Mathf.Max(0f, wallWaitSeconds);
                }

                break;
            }

            case Phase.WallWait:
            {
                rt.wallWaitTimer -= dt;
                if (rt.wallWaitTimer <= 0f)
                {
                    rt.phase = Phase.Aim;
                }
                break;
            }
        }
    }

    void SpawnOneBulletAroundBoss(BulletEmitter emitter, Vector3 bossPos)
    {
        if (emitter == null) return;
        float r = Mathf.Max(0f, bulletSpawnRadius);
        // Scaling insideUnitCircle by r gives a random point within radius r in the XY plane. With
        // r = 0 the bullet spawns on the boss.
        Vector2 p = Random.insideUnitCircle * r;
        Vector3 pos = bossPos + new Vector3(p.x, p.y, 0f);
        // Bullets always head down. With the default speed of 0 they stay where they were spawned.
        emitter.Fire(pos, Vector2.down, Mathf.Max(0f, bulletSpeed));
    }

    bool IsOutsideViewport(Vector3 worldPos)
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cam == null)
        {
            // With no camera this returns false, so Dash keeps moving the boss.
            return false;
        }

        Vector3 vp = cam.WorldToViewportPoint(worldPos);
        // A negative z means the point is behind the camera, where the viewport x and y cannot be
        // trusted.
        if (vp.z < 0f)
        {
            return true;
        }

        return vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f;
    }

    Vector3 ClampToViewport(Vector3 worldPos)
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cam == null)
        {
            return worldPos;
        }

        Vector3 vp = cam.WorldToViewportPoint(worldPos);
        // World z distance to the camera equals view depth when the camera faces along +Z.
        // ViewportToWorldPoint uses it to put the clamped point back on the boss's plane.
        float keepVisibleDepth = worldPos.z - cam.transform.position.z;
        float x = Mathf.Clamp01(vp.x);
        float y = Mathf.Clamp01(vp.y);

        Vector3 clamped = cam.ViewportToWorldPoint(new Vector3(x, y, keepVisibleDepth));
        // The original z is restored, so clamping moves the boss only in x and y.
        return new Vector3(clamped.x, clamped.y, worldPos.z);
    }
}
