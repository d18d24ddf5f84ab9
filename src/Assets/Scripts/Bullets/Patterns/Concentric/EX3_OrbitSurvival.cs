/*
 * Each Tick moves the origin to its BossAnchor position, or keeps its own position, and advances
 * the orbit clock t. When the cooldown runs out, it fires one bullet from each of several points
 * spaced evenly on a circle around that base. Each of those bullets heads roughly downward with a
 * small sine wobble. The clock t lives on the asset rather than in PatternState, and only
 * ResetState clears it.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX3 Orbit (Survival)")]
public class EX3_OrbitSurvival : BulletPattern
{
    public float interval = 0.1f;
    public float bulletSpeed = 6.0f;

    public float orbitRadius = 0.8f;
    public float orbitSpeed = 1.3f;
    public int satellites = 3;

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
        Vector3 basePos = (anchor != null) ? anchor.AnchorPosition : origin.position;
        origin.position = basePos;

        t += Time.deltaTime;

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;

        // Intervals below 0.03 s are clamped, which caps volleys at about 33 per second.
        state.cooldown = Mathf.Max(0.03f, interval);

        int sat = Mathf.Max(1, satellites);
        for (int i = 0; i < sat; i++)
        {
            // With 3 satellites the offsets are 0, 2π/3 and 4π/3 radians, and adding t *
            // orbitSpeed rotates the whole circle as t grows.
            float a = (Mathf.PI * 2f) * (i / (float)Mathf.Max(1, sat)) + t * orbitSpeed;
            Vector3 p = basePos + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * orbitRadius;

            // 進行方向は少しうねらせる（微上下）
            float wobble = Mathf.Sin(t * 0.7f + i) * 10f;
            // The wobble stays within ±10 degrees, and the +i phase keeps the satellites out of
            // step.
            Vector2 dir = (Quaternion.Euler(0, 0, wobble) * Vector3.down).normalized;

            emitter.Fire(p, dir, bulletSpeed);
        }
    }
}
