/*
 * Fires evenly spaced arms around the origin, after pinning it to a BossAnchor if present.
 * PatternState holds the cooldown and the accumulated rotation. The asset's field t drives a sine
 * wobble that is added to every arm.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX4 Galaxy (Survival)")]
public class EX4_GalaxySurvival : BulletPattern
{
    public float interval = 0.045f;
    public int arms = 4;
    public float rotateDegPerSec = 260f;
    public float bulletSpeed = 6.6f;

    public float wobbleDeg = 14f;

    private float t;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        t = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null) origin.position = anchor.AnchorPosition;

        // t advances every frame, even between shots, so the wobble follows continuous time. At
        // the defaults it swings ±14 degrees over about 2π / 0.9 ≈ 7 seconds.
        t += Time.deltaTime;

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;

        float shotInterval = Mathf.Max(0.02f, interval);
        state.cooldown = shotInterval;

        state.angle += rotateDegPerSec * shotInterval;
        float wob = Mathf.Sin(t * 0.9f) * wobbleDeg;

        int n = Mathf.Max(1, arms);
        float step = 360f / n;

        for (int i = 0; i < n; i++)
        {
            float a = state.angle + wob + step * i;
            Vector2 dir = (Quaternion.Euler(0, 0, a) * Vector3.down).normalized;
            emitter.Fire(origin.position, dir, bulletSpeed);
        }
    }
}
