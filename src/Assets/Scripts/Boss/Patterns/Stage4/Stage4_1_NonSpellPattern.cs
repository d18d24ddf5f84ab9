/*
 * Each Tick places two emit points on a circle around the boss, mirrored left to right, and
 * registers both with BossEmitPointMahoujinVisuals. On the state.cooldown timer it fires one
 * bullet from each point. The firing angle in state.angle advances by angleStepDeg per volley. The
 * second point uses the negated angle, so the two streams spiral as mirror images.
 */
using UnityEngine;

/// <summary>
/// Stage4 1つ目のノンスペル用の弾発射パターンです。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/NonSpell 1")]
public sealed class Stage4_1_NonSpellPattern : BulletPattern
{
    [Header("Orbit (emit points around boss)")]
    [SerializeField] float orbitRadius = 1.2f;
    [Tooltip("発射地点の周回速度（度/秒）")]
    [SerializeField] float orbitDegPerSecond = 120f;

    [Header("Fire")]
    [Tooltip("発射間隔（秒）")]
    [SerializeField] float fireInterval = 0.06f;

    [Tooltip("弾速")]
    [SerializeField] float bulletSpeed = 2f;

    [Tooltip("角度の増分（度）。片側は +step、もう片側は -step")]
    [SerializeField] float angleStepDeg = 10f;

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
    }

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        float dt = Time.deltaTime;
        // A paused frame returns here before the emit points are registered.
        if (dt <= 0f) return;

        float orbitR = Mathf.Max(0f, orbitRadius);

        // The instance id gives each origin its own phase offset. The orbit position comes from
        // Time.time, not from saved state.
        float orbitOffset = origin.GetInstanceID() * 0.01f;
        float baseA = (Time.time + orbitOffset) * orbitDegPerSecond;
        float a0 = baseA * Mathf.Deg2Rad;
        // Using 180 − baseA reflects p0 across the boss's vertical axis: at baseA 30°, p0 sits at
        // 30° and p1 at 150°.
        float a1 = (180f - baseA) * Mathf.Deg2Rad;

        // ボスの周囲を左右対称に回る2つの発射地点
        Vector3 bossPos = origin.position;
        Vector3 p0 = bossPos + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * orbitR;
        Vector3 p1 = bossPos + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * orbitR;

        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, p0);
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, p1);

        state.cooldown -= dt;
        if (state.cooldown > 0f) return;

        // The cooldown is set rather than added to, so time overshot in a long frame is dropped
        // and at most one volley fires per Tick.
        state.cooldown = Mathf.Max(0.01f, fireInterval);

        float speed = Mathf.Max(0.01f, bulletSpeed);
        float step = Mathf.Abs(angleStepDeg);

        float baseAngle = state.angle;

        FireOne(emitter, p0, baseAngle, speed);
        // With step 10, p0 fires at 0°, 10°, 20°… and p1 at 0°, -10°, -20°…, where 0° is up.
        FireOne(emitter, p1, -baseAngle, speed);

        // Wrapping keeps the stored angle within [0, 360) instead of growing without bound.
        state.angle = NormalizeDeg(baseAngle + step);
    }

    static void FireOne(BulletEmitter emitter, Vector3 pos, float angleDeg, float speed)
    {
        Vector2 dir = (Quaternion.Euler(0f, 0f, angleDeg) * Vector2.up).normalized;
        emitter.Fire(pos, dir, speed);
    }

    static float NormalizeDeg(float deg)
    {
        // 0~360 の範囲に丸め直す（±360以上も安全に処理）
        if (deg >= 360f || deg <= -360f) deg %= 360f;
        // For example, -370 becomes -10 after %, then 350. 720 becomes 0.
        if (deg < 0f) deg += 360f;
        return deg;
    }
}
