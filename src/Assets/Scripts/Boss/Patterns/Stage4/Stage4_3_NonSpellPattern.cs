/*
 * Fires mirrored pairs of bullets from two points that orbit the boss in opposite directions. Each
 * frame both points are placed on a circle around the origin and registered with
 * BossEmitPointMahoujinVisuals. When state.cooldown runs out, one bullet leaves each point, at
 * +state.angle and at −state.angle, and state.angle then steps by angleStepDeg, wrapped to 0..360.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/NonSpell 3")]
public sealed class Stage4_3_NonSpellPattern : BulletPattern
{
    [Header("Orbit (emit points around boss)")]
    [SerializeField] private float orbitRadius = 4.0f;
    [Tooltip("発射地点の周回速度（度/秒）")]
    [SerializeField] private float orbitDegPerSecond = 120f;

    [Header("Fire")]
    [Tooltip("発射間隔（秒）")]
    [SerializeField] private float fireInterval = 0.03f;
    [Tooltip("弾速")]
    [SerializeField] private float bulletSpeed = 0.4f;
    [Tooltip("角度の増分（度）。片側は +step、もう片側は -step")]
    [SerializeField] private float angleStepDeg = 21f;

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        float r = Mathf.Max(0f, orbitRadius);

        // 2つの発射地点：同一円周を逆回転
        // ボス差分：インスタンスIDで位相をずらす
        float timeOffset = origin.GetInstanceID() * 0.01f;
        // The angle comes from Time.time, not from accumulated dt, and the instance-ID offset
        // shifts the phase for each boss; a1 = 180° − deg mirrors a0 across the vertical axis, so
        // at deg 30 the points sit at 30° and 150°.
        float deg = (Time.time + timeOffset) * orbitDegPerSecond;

        float a0 = deg * Mathf.Deg2Rad;
        float a1 = (180f - deg) * Mathf.Deg2Rad;

        Vector3 c = origin.position;
        Vector3 p0 = c + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * r;
        Vector3 p1 = c + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * r;
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, p0);
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, p1);

        state.cooldown -= dt;
        if (state.cooldown > 0f) return;

        // At least 0.01 s between pairs, and a single frame fires no more than one pair.
        state.cooldown = Mathf.Max(0.01f, fireInterval);

        float speed = Mathf.Max(0.01f, bulletSpeed);
        float dAngle = Mathf.Abs(angleStepDeg);
        float baseAngle = state.angle;

        // 左右対称に 2 発（片側は +角度、もう片側は -角度）
        FireOne(emitter, p0, baseAngle, speed);
        FireOne(emitter, p1, -baseAngle, speed);

        // 次の基準角度へ進める
        state.angle = NormalizeDeg(baseAngle + dAngle);
    }

    private static void FireOne(BulletEmitter emitter, Vector3 pos, float angleDeg, float speed)
    {
        var dir = (Vector2)(Quaternion.Euler(0, 0, angleDeg) * Vector3.up).normalized;
        emitter.Fire(pos, dir, speed);
    }

    private static float NormalizeDeg(float deg)
    {
        // 途中で角度が極端に増えないように 0..360 に折りたたむ
        if (deg >= 360f || deg <= -360f) deg %= 360f;
        // For example, −381 % 360 gives −21, and adding 360 then gives 339.
        if (deg < 0f) deg += 360f;
        return deg;
    }
}
