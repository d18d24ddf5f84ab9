/*
 * Runs a repeating dash attack for one or more boss transforms, with separate state for each
 * transform. Each cycle waits, records where the player is, shows a magic-circle marker there for
 * the warning time, then dashes in a straight line through that point until the boss is off
 * screen, spraying a fan of bullets behind it. After the first dash, each new dash starts where
 * the previous one stopped. Tick picks the handler for the current state, and each handler sets up
 * the next state before it hands over. OnPhaseEnd drops all dash state and puts the boss back at
 * its anchor.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extra5-4：自機の現在地に魔法陣を1s予告したあと、
/// ビューポートを横断する突進を行い、
/// 突進中は尾部側へ散弾を発火する。
/// Idle → 最初はcharge、それ以降は dash 完了後に同様 → 次の往復。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra5_4 Shooting Star Pass")]
public sealed class Extra5_4_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    /// <summary>
    /// The states repeat in the order Idle, Warning, Dashing, Idle. Each state is advanced only by
    /// its own Tick handler.
    /// </summary>
    private enum DashState
    {
        Idle,
        Warning,
        Dashing,
    }

    /// <summary>
    /// Holds the dash state for one origin transform, so one asset can drive several bosses without
    /// their timers or paths mixing.
    /// </summary>
    private sealed class Runtime
    {
        public Camera cam;
        public ExStage5TwinBossRig rig;
        public DashState phase = DashState.Idle;
        public float phaseTimer;
        public float scatterCd;
        public float idleWaitRem;
        public Vector3 passWorld;
        public Vector3 dashStartWorld;
        public Vector3 dashEndWorld;
        public Vector2 dashDir;
        public bool hasExitPosition;
        public Vector3 lastOffscreenExitWorld;
    }

    /// <summary>
    /// Keyed by Transform.GetInstanceID(). Because the asset is shared, this map is the only place
    /// state for each boss is kept between frames.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    [Header("Charge cycle")]
    [Tooltip("最初の魔法陣予告までの待ち（秒）")]
    [SerializeField] private float firstChargeDelaySeconds = 0.5f;
    /// <summary>
    /// Floored at 0.05 s in EndDash, so a value of zero still leaves a short gap.
    /// </summary>
    [Tooltip("突進完了後、次の魔法陣予告までの待ち（秒）")]
    [SerializeField] private float postDashDelayBeforeWarnSeconds = 2.0f;
    [Header("Warning")]
    [SerializeField] private float warnSeconds = 1.0f;
    [Header("Dash")]
    [SerializeField] private float dashSpeed = 15f;
    /// <summary>
    /// Squared and compared with the squared distance to the end point. MoveTowards lands exactly
    /// on the target, so every dash finishes.
    /// </summary>
    [SerializeField] private float dashArriveEpsilon = 0.25f;
    /// <summary>
    /// With the default 0.8, a dash ends once the viewport x or y goes below -0.8 or above 1.8.
    /// </summary>
    [Tooltip("突進ラインがビューポート外まで伸びる余裕（ビューポート単位）。大きいほど画面外深くで停止する。")]
    [SerializeField] private float viewportEdgeOvershoot = 0.80f;

    [Header("Scatter (tail fan)")]
    [SerializeField] private float scatterInterval = 0.035f;
    [SerializeField] private int bulletsPerScatter = 4;
    [Tooltip("進行方向の後ろ向きを0として、左右に広げる半角（度）")]
    [SerializeField] private float tailSpreadHalfDeg = 52f;
    /// <summary>
    /// FireScatter swaps these if min is larger than max, so the order in the Inspector does not
    /// matter.
    /// </summary>
    [SerializeField] private float bulletSpeedMin = 1.2f;
    [SerializeField] private float bulletSpeedMax = 2.6f;

    /// <summary>
    /// Clears the state for every origin, so the next Tick starts each boss again from Idle with
    /// the first-charge delay.
    /// </summary>
    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    // ---------------------------------------------------------
    // IBossPhaseLifecycle
    // ---------------------------------------------------------

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // EnsureOn gets a null object when the controller is missing. The finale entry plays only
        // when a rig comes back.
        var rig = ExStage5TwinBossRig.EnsureOn(controller != null ? controller.gameObject : null);
        if (rig != null)
        {
            rig.PlaySakuraJoinFromTopForFinale(controller);
        }
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Runs before the null checks, so dash state is dropped even when the boss cannot be moved
        // back home.
        runtimeByOriginId.Clear();
        if (controller == null)
        {
            return;
        }

        var origin = controller.PatternOrigin;
        if (origin == null)
        {
            return;
        }

        RestoreBossHome(origin);
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        var id = origin.GetInstanceID();
        // State is created on the first Tick for an origin, and the first warning waits for
        // firstChargeDelaySeconds (at least 0.05 s).
        if (!runtimeByOriginId.TryGetValue(id, out var r) || r == null)
        {
            r = new Runtime
            {
                cam = Camera.main,
                rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject),
                phase = DashState.Idle,
                phaseTimer = 0f,
                scatterCd = 0f,
                idleWaitRem = Mathf.Max(0.05f, firstChargeDelaySeconds),
                hasExitPosition = false,
                lastOffscreenExitWorld = Vector3.zero,
            };
            runtimeByOriginId[id] = r;
        }

        // Camera.main is looked up again while no camera is stored. Without a camera nothing
        // moves, because ExtendPastViewportEdge needs one.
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

        // A zero or negative delta, such as while the game is paused, freezes every timer and any
        // movement.
        var dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }

        // All dash points are flattened onto the boss's current z, so moving along the path never
        // changes its depth.
        var zPlane = origin.position.z;

        switch (r.phase)
        {
            case DashState.Idle:
                TickIdle(emitter, r, origin, player, zPlane, dt);
                break;
            case DashState.Warning:
                TickWarning(emitter, r, origin, player, zPlane, dt);
                break;
            case DashState.Dashing:
                TickDashing(emitter, r, origin, zPlane, dt);
                break;
        }
    }

    // ---------------------------------------------------------
    // State ticks
    // ---------------------------------------------------------

    private void TickIdle(BulletEmitter emitter, Runtime r, Transform origin, Transform player, float zPlane, float dt)
    {
        // Idle does not move the boss, so between dashes it stays at the off-screen point where
        // the last dash stopped.
        r.idleWaitRem -= dt;
        if (r.idleWaitRem > 0f)
        {
            return;
        }

        // With no active player the pattern polls again every 0.2 s instead of dropping the
        // charge.
        if (player == null || !player.gameObject.activeInHierarchy)
        {
            r.idleWaitRem = 0.2f;
            return;
        }

        // Only this one snapshot is taken: the warning and the dash aim at where the player stood
        // when the warning began, not where the player moves later.
        r.passWorld = player.position;
        r.passWorld.z = zPlane;
        r.phase = DashState.Warning;
        r.phaseTimer = Mathf.Max(0.05f, warnSeconds);
    }

    private void TickWarning(BulletEmitter emitter, Runtime r, Transform origin, Transform player, float zPlane, float dt)
    {
        // The marker is requested on every Warning frame, so it stays visible for the whole
        // countdown.
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, r.passWorld);

        r.phaseTimer -= dt;
        if (r.phaseTimer > 0f)
        {
            return;
        }

        // The first dash starts from the BossAnchor position, or from the current position if
        // there is no anchor. Later dashes start from the previous exit point.
        var startPos = GetDashEntryWorld(origin, zPlane, r.hasExitPosition, r.lastOffscreenExitWorld);
        Vector2 toPass = r.passWorld - startPos;
        // If the start point and the marked point coincide, a random direction is used so
        // normalizing never gives a zero vector.
        if (toPass.sqrMagnitude < 0.0001f)
        {
            toPass = RandomUnitDirection2D();
        }

        Vector2 dir = toPass.normalized;
        r.dashDir = dir;
        r.dashStartWorld = startPos;
        r.dashStartWorld.z = zPlane;
        // The end point is pushed out past the marked point along the dash direction, so the boss
        // crosses the marker and keeps going off screen.
        r.dashEndWorld = ExtendPastViewportEdge(r.cam, r.passWorld, dir, zPlane, viewportEdgeOvershoot);
        r.dashEndWorld.z = zPlane;

        // The boss jumps to the start point at once. This is invisible when that point is the
        // previous off-screen exit.
        origin.position = r.dashStartWorld;
        r.phase = DashState.Dashing;
        // A zero cooldown makes the first tail volley fire on the very first Dashing frame.
        r.scatterCd = 0f;
    }

    private void TickDashing(BulletEmitter emitter, Runtime r, Transform origin, float zPlane, float dt)
    {
        var dir = r.dashDir.sqrMagnitude > 1e-6f ? r.dashDir.normalized : Vector2.right;
        var speed = Mathf.Max(0.01f, dashSpeed);

        // Moves at a fixed speed. For example, at 15 units/s and a 1/60 s frame the boss covers
        // 0.25 units.
        origin.position = Vector3.MoveTowards(origin.position, r.dashEndWorld, speed * dt);

        // Bullets fire from the position after this frame's move, so the fan trails the boss along
        // its path.
        r.scatterCd -= dt;
        if (r.scatterCd <= 0f)
        {
            r.scatterCd = Mathf.Max(0.01f, scatterInterval);
            FireScatter(emitter, origin.position, dir, zPlane);
        }

        var epsilon = Mathf.Max(0.01f, dashArriveEpsilon);
        if ((origin.position - r.dashEndWorld).sqrMagnitude <= epsilon * epsilon)
        {
            EndDash(r, origin);
        }
    }

    /// <summary>
    /// Chooses the dash start in this order: the last exit point if there is one, then the
    /// BossAnchor position, then the current position, with z always forced to the dash plane.
    /// </summary>
    private static Vector3 GetDashEntryWorld(Transform origin, float zPlane, bool useLastExit, Vector3 lastExit)
    {
        if (useLastExit)
        {
            var p = lastExit;
            p.z = zPlane;
            return p;
        }

        var anchor = origin != null ? origin.GetComponent<BossAnchor>() : null;
        if (anchor != null)
        {
            var a = anchor.AnchorPosition;
            a.z = zPlane;
            return a;
        }

        if (origin == null)
        {
            return Vector3.zero;
        }

        var o = origin.position;
        o.z = zPlane;
        return o;
    }

    /// <summary>
    /// Spreads n bullets evenly across ±tailSpreadHalfDeg around the direction opposite to travel,
    /// each at its own random speed.
    /// </summary>
    private void FireScatter(BulletEmitter emitter, Vector3 fireWorld, Vector2 moveDir, float zPlane)
    {
        var origin = fireWorld;
        origin.z = zPlane;

        var travelBack = -moveDir;
        var spread = Mathf.Abs(tailSpreadHalfDeg);
        var n = Mathf.Clamp(bulletsPerScatter, 1, 24);
        var vMin = Mathf.Min(bulletSpeedMin, bulletSpeedMax);
        var vMax = Mathf.Max(bulletSpeedMin, bulletSpeedMax);

        for (var i = 0; i < n; i++)
        {
            // For example, with 4 bullets and a 52° half-angle, t is 0, 1/3, 2/3 and 1, giving
            // offsets of -52°, -17.3°, 17.3° and 52°.
            float t = n <= 1 ? 0f : i / (float)(n - 1);
            var offDeg = Mathf.Lerp(-spread, spread, t);
            var d = Rotate2D(travelBack, offDeg * Mathf.Deg2Rad);
            if (d.sqrMagnitude < 1e-6f)
            {
                d = travelBack.sqrMagnitude > 1e-6f ? travelBack : Vector2.down;
            }

            d.Normalize();
            var v = Random.Range(vMin, vMax);
            emitter.Fire(origin, d, Mathf.Max(0.01f, v));
        }
    }

    /// <summary>
    /// Rotates the vector counter-clockwise by the given angle in radians, using the standard 2D
    /// rotation matrix.
    /// </summary>
    private static Vector2 Rotate2D(Vector2 v, float rad)
    {
        var c = Mathf.Cos(rad);
        var s = Mathf.Sin(rad);
        return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
    }

    private static Vector2 RandomUnitDirection2D()
    {
        var a = Random.Range(0f, Mathf.PI * 2f);
        return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
    }

    /// <summary>
    /// 通過点を進行方向にずらしたワールド点が、ビューポートの外側に確実に出るまで伸ばす。
    /// </summary>
    private static Vector3 ExtendPastViewportEdge(Camera cam, Vector3 fromWorld, Vector2 dir2, float zPlane, float overshootVp)
    {
        dir2.Normalize();
        var o = Mathf.Max(0f, overshootVp);

        var best = fromWorld;
        best.z = zPlane;

        // Steps out from the pass point in 0.25-unit steps up to 96 units (384 samples). If the
        // overshoot band is never reached, the result is the last point sampled.
        for (float d = 0.25f; d <= 96f; d += 0.25f)
        {
            var world = fromWorld + new Vector3(dir2.x, dir2.y, 0f) * d;
            world.z = zPlane;
            var vp = cam.WorldToViewportPoint(world);
            // A negative viewport z means the point is behind the camera. The last point in front
            // of the camera is kept instead.
            if (vp.z < 0f)
            {
                break;
            }

            best = world;

            // The point that first passes the band is the one returned, so the dash ends just
            // beyond viewportEdgeOvershoot.
            if (vp.x < -o || vp.x > 1f + o || vp.y < -o || vp.y > 1f + o)
            {
                break;
            }
        }

        return best;
    }

    /// <summary>
    /// Saves the stopping point as the start of the next dash and begins the post-dash wait, which
    /// lasts at least 0.05 s.
    /// </summary>
    private void EndDash(Runtime r, Transform origin)
    {
        r.lastOffscreenExitWorld = origin.position;
        r.hasExitPosition = true;
        r.phase = DashState.Idle;
        r.idleWaitRem = Mathf.Max(0.05f, postDashDelayBeforeWarnSeconds);
    }

    /// <summary>
    /// Does nothing without a BossAnchor, so in that case the boss stays wherever its last dash
    /// left it.
    /// </summary>
    private static void RestoreBossHome(Transform origin)
    {
        if (origin == null)
        {
            return;
        }

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null)
        {
            origin.position = anchor.AnchorPosition;
        }
    }
}
