/*
 * When the cooldown expires, fires one full ring of count bullets from the origin, after snapping
 * the origin to its BossAnchor position if one exists. Each burst turns by rotateDegPerBurst, so
 * successive rings form a spiral. Alternating speeds split each burst into two rings.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX3 Rose Spiral")]
public class EX3_RoseSpiral : BulletPattern
{
    public float burstInterval = 0.6f;
    public int count = 24;
    public float speedFast = 7.0f;
    public float speedSlow = 4.2f;
    public float rotateDegPerBurst = 11f;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null) origin.position = anchor.AnchorPosition;

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;

        // The clamp keeps bursts at least 0.1 s apart.
        state.cooldown = Mathf.Max(0.1f, burstInterval);
        state.angle += rotateDegPerBurst;

        // The Max only guards the division, since a count of zero or less fires nothing in the
        // loop. For example, 24 bullets give 15-degree spacing.
        float step = 360f / Mathf.Max(1, count);

        for (int i = 0; i < count; i++)
        {
            float angle = state.angle + step * i;
            Vector2 dir = (Quaternion.Euler(0, 0, angle) * Vector3.down).normalized;

            // “薔薇”っぽく：偶数は速い列、奇数は遅い列
            float spd = (i % 2 == 0) ? speedFast : speedSlow;

            // Every bullet starts at the same point, so only direction and speed separate them.
            emitter.Fire(origin.position, dir, spd);
        }
    }
}
