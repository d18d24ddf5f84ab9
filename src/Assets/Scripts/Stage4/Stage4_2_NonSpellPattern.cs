/*
 * Fires two bullets per interval from two points that circle the origin in opposite directions,
 * aiming them at mirrored angles that widen by a fixed step each shot. The orbit positions come
 * straight from Time.time, so only the fire cooldown and the current angle are kept in
 * PatternState. Both points are reported to the visuals every frame, even when no shot is fired.
 */
using UnityEngine;

/// <summary>
/// Stage4 Non-Spell 2:
/// - Boss（Origin）周辺を互いに逆回転で公転する2ポイントから、interval毎に1発ずつ（合計2発/interval）
/// - 発射方向: 前方（上方向）から片側は +angle、もう片側は -angle
///   angle は発射毎に angleStepDeg ずつ増える
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/NonSpell 2")]
public sealed class Stage4_2_NonSpellPattern : BulletPattern
{
    [Header("Orbit (emit points around boss)")]
    [SerializeField] private float orbitRadius = 1.2f;
    [Tooltip("発射地点の周回速度（度/秒）")]
    [SerializeField] private float orbitDegPerSecond = 60f;

    [Header("Fire")]
    [Tooltip("発射間隔（秒）")]
    [SerializeField] private float fireInterval = 0.1f;
    [Tooltip("弾速")]
    [SerializeField] private float bulletSpeed = 6f;
    [Tooltip("角度の増分（度）。片側は +step、もう片側は -step")]
    [SerializeField] private float angleStepDeg = 13f;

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
        if (dt <= 0f) return;

        float R = Mathf.Max(0f, orbitRadius);
        // Offsets the orbit phase per origin, so different bosses do not orbit in step.
        float seed = origin.GetInstanceID() * 0.01f;

        float degP = (Time.time + seed) * orbitDegPerSecond;
        float radP = degP * Mathf.Deg2Rad;

        // p側とm側で回転を反対方向にする（ずらすのではなく「回転が逆」）
        float degM = (180f - degP);
        float radM = degM * Mathf.Deg2Rad;

        Vector3 bossPos = origin.position;
        Vector3 posP = bossPos + new Vector3(Mathf.Cos(radP), Mathf.Sin(radP), 0f) * R;
        Vector3 posM = bossPos + new Vector3(Mathf.Cos(radM), Mathf.Sin(radM), 0f) * R;

        // visual gizmo data（Boss固定中の可視化用）
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, posP);
        BossEmitPointMahoujinVisuals.TryAddPoint(emitter, posM);

        state.cooldown -= dt;
        // At most one pair of bullets is fired per frame.
        if (state.cooldown > 0f) return;

        state.cooldown = Mathf.Max(0.01f, fireInterval);
        float speed = Mathf.Max(0.01f, bulletSpeed);
        // The sign of the setting is ignored, so the angle always grows.
        float step = Mathf.Abs(angleStepDeg);
        // With a step of 13°, successive pairs fire at 0/0, 13/−13, 26/−26 and so on, measured
        // counterclockwise from up.
        float angleMag = state.angle;

        FireOne(emitter, posP, angleMag, speed);
        FireOne(emitter, posM, -angleMag, speed);

        state.angle = NormalizeDeg(angleMag + step);
    }

    private static void FireOne(BulletEmitter emitter, Vector3 pos, float angleDeg, float speed)
    {
        Vector2 dir = (Quaternion.Euler(0f, 0f, angleDeg) * Vector3.up).normalized;
        emitter.Fire(pos, dir, speed);
    }

    private static float NormalizeDeg(float deg)
    {
        // keep within [0,360)
        if (deg >= 360f || deg <= -360f) deg %= 360f;
        if (deg < 0f) deg += 360f;
        return deg;
    }
}
