/*
 * A boss bullet pattern that keeps separate timers for each origin transform and, every frame,
 * fires random-direction bullet bursts and runs a warn-then-fire laser cycle. Tick creates a
 * Runtime entry on first use, keyed by the origin's instance ID. It takes the fire position from
 * the rig's Sakura emit point, or the origin if there is none, runs TickLaser, then runs the burst
 * timer. Phase start shows only Sakura. Phase end clears all runtime state and calls the rig's
 * PlaySakuraWithdrawThenYukinoEnter.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extra5_2 Sakura solo: <see cref="ExStage5TwinBossRig.SakuraEmitPoint"/> からランダム方向のバーストを撃ち、
/// 一定間隔でプレイヤー位置をスナップ＋warn 後にビームを撃つ。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra5_2 Sakura Solo")]
public sealed class Extra5_2_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    [Header("Random burst")]
    [SerializeField] private float burstInterval = 0.5f;
    /// <summary>
    /// Clamped to 1–64 bullets per burst when fired.
    /// </summary>
    [SerializeField] private int burstCount = 10;
    /// <summary>
    /// The minimum and maximum may be set in either order, because Tick takes the smaller and
    /// larger of the two.
    /// </summary>
    [SerializeField] private float speedMin = 1f;
    [SerializeField] private float speedMax = 3f;

    [Header("Laser")]
    [SerializeField] private float laserInterval = 5f;
    [SerializeField] private float laserWarnSeconds = 1f;
    [SerializeField] private float laserHoldSeconds = 2f;
    /// <summary>
    /// Initial laser cooldown of a new Runtime, floored at 0.1 s, so by default the first warn
    /// begins 2.5 s after the first Tick.
    /// </summary>
    [SerializeField] private float laserFirstDelay = 2.5f;
    [SerializeField] private float laserWidthWorld = 3f;

    /// <summary>
    /// Timers are kept per origin, so one pattern asset can drive several emitters without them
    /// sharing cooldowns.
    /// </summary>
    private sealed class Runtime
    {
        public ExStage5TwinBossRig rig;
        public Camera cam;
        public float burstCd;
        public float laserRepeatCd;
        /// <summary>
        /// True from the moment the player position is snapped until the beam fires, while
        /// laserWarnRem counts down.
        /// </summary>
        public bool laserWinding;
        public float laserWarnRem;
        public Vector3 laserSnapWorld;
    }

    /// <summary>
    /// Cleared by ResetState and OnPhaseEnd, so the next Tick rebuilds every entry with fresh
    /// timers.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        ExStage5TwinBossRig rig = ExStage5TwinBossRig.EnsureOn(controller != null ? controller.gameObject : null);
        if (rig != null)
        {
            rig.ResetTwinLayoutToBaseline();
            rig.SetVisible(sakura: true, yukino: false);
        }
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        runtimeByOriginId.Clear();
        ExStage5TwinBossRig rig = controller != null ? ExStage5TwinBossRig.EnsureOn(controller.gameObject) : null;
        if (rig != null)
        {
            rig.PlaySakuraWithdrawThenYukinoEnter(controller);
        }
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }

        float zPlane = origin.position.z;
        int originId = origin.GetInstanceID();
        // A stored null entry is replaced the same way as a missing one.
        if (!runtimeByOriginId.TryGetValue(originId, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject),
                cam = Camera.main,
                burstCd = 0f,
                laserRepeatCd = Mathf.Max(0.1f, laserFirstDelay),
                laserWinding = false,
                laserWarnRem = 0f,
                laserSnapWorld = Vector3.zero
            };
            runtimeByOriginId[originId] = r;
        }

        if (r.rig == null)
        {
            r.rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject);
        }

        if (r.cam == null)
        {
            r.cam = Camera.main;
        }

        // The beam end is computed from the camera, so without one the whole tick is skipped,
        // bursts included.
        if (r.cam == null)
        {
            return;
        }

        Vector3 firePos = r.rig != null && r.rig.SakuraEmitPoint != null
            ? r.rig.SakuraEmitPoint.position
            : origin.position;

        TickLaser(emitter, r, player, firePos, zPlane, dt);

        r.burstCd -= dt;
        if (r.burstCd <= 0f)
        {
            // The timer is reset rather than carried over, so at most one burst fires per frame,
            // at least 0.02 s apart.
            r.burstCd = Mathf.Max(0.02f, burstInterval);
            int n = Mathf.Clamp(burstCount, 1, 64);
            float smin = Mathf.Min(speedMin, speedMax);
            float smax = Mathf.Max(speedMin, speedMax);
            for (int i = 0; i < n; i++)
            {
                float angle = Random.Range(0f, 360f);
                // Rotates the up vector about Z. For example, 90° gives (-1, 0), pointing left.
                Vector2 dir = (Quaternion.Euler(0f, 0f, angle) * Vector2.up).normalized;
                float spd = Random.Range(smin, smax);
                emitter.Fire(firePos, dir, Mathf.Max(0.01f, spd));
            }
        }
    }

    private void TickLaser(BulletEmitter emitter, Runtime r, Transform player, Vector3 firePos, float zPlane, float dt)
    {
        if (r.laserWinding)
        {
            r.laserWarnRem -= dt;
            // The marker is added at the snapped point on every frame of the warn.
            BossEmitPointMahoujinVisuals.TryAddPoint(emitter, r.laserSnapWorld);

            if (r.laserWarnRem > 0f)
            {
                return;
            }

            Vector3 end = r.laserSnapWorld;
            end.z = zPlane;
            Vector3 start = firePos;
            start.z = zPlane;
            Vector2 dir = (Vector2)(end - start);
            // If the snapped point coincides with the fire point, the beam aims straight down.
            if (dir.sqrMagnitude < 1e-4f)
            {
                dir = Vector2.down;
            }

            dir.Normalize();

            Vector3 beamEnd = ComputeBeamEndWorld(r.cam, start, dir, zPlane);
            SpawnLaser(start, beamEnd);

            r.laserWinding = false;
            // The cooldown restarts only after firing, so with the defaults, lasers fire about 5 +
            // 1 = 6 s apart.
            r.laserRepeatCd = Mathf.Max(0.1f, laserInterval);
            return;
        }

        r.laserRepeatCd -= dt;
        if (r.laserRepeatCd > 0f)
        {
            return;
        }

        if (player == null || !player.gameObject.activeInHierarchy)
        {
            // While the player is missing or inactive, this retries every 0.25 s without starting
            // a warn.
            r.laserRepeatCd = 0.25f;
            return;
        }

        r.laserWinding = true;
        r.laserWarnRem = Mathf.Max(0.05f, laserWarnSeconds);
        // The aim is captured once, so player movement during the warn does not change it.
        r.laserSnapWorld = player.position;
        r.laserSnapWorld.z = zPlane;
    }

    private void SpawnLaser(Vector3 start, Vector3 end)
    {
        GameObject beamGo = new GameObject("ExStage5Laser");
        beamGo.tag = "EnemyBullet";
        int enemyBulletLayer = LayerMask.NameToLayer("EnemyBullet");
        if (enemyBulletLayer >= 0)
        {
            beamGo.layer = enemyBulletLayer;
        }

        EnemyBullet eb = beamGo.AddComponent<EnemyBullet>();
        eb.enabled = false;
        ExStage5LaserBeam beam = beamGo.AddComponent<ExStage5LaserBeam>();
        // Hold time is floored at 0.1 s.
        beam.Initialize(start, end, Mathf.Max(0.1f, laserHoldSeconds), laserWidthWorld);
    }

    private static Vector3 ComputeBeamEndWorld(Camera cam, Vector3 start, Vector2 dir, float zPlane)
    {
        dir.Normalize();
        // The fallback end is 18 units along dir. It is used if the first sample is already behind
        // the camera.
        Vector3 end = start + (Vector3)(dir * 18f);
        float step = 0.35f;
        // Marches in 0.35-unit steps up to 96 units. The result is the last sample in front of the
        // camera. Marching stops at the first sample more than 12% outside the viewport, and that
        // sample is kept, so the beam slightly overshoots the screen edge.
        for (float t = step; t <= 96f; t += step)
        {
            Vector3 p = start + (Vector3)(dir * t);
            p.z = zPlane;
            Vector3 vp = cam.WorldToViewportPoint(p);
            // A negative viewport z means the point is behind the camera. That sample is not kept.
            if (vp.z < 0f)
            {
                break;
            }

            end = p;
            const float margin = 0.12f;
            if (vp.x < -margin || vp.x > 1f + margin || vp.y < -margin || vp.y > 1f + margin)
            {
                break;
            }
        }

        return end;
    }
}
