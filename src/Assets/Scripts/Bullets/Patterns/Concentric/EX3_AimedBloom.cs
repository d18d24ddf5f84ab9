/*
 * Runs two independent volleys in one Tick, both fired from the origin after it is snapped to a
 * BossAnchor's position when one is attached. The first is a single-bullet spiral whose timing and
 * rotation live in the shared PatternState. The second is an aimed fan whose timer is a field on
 * this asset. ResetState zeroes both timers, so the first Tick fires both.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX3 Aimed Bloom")]
public class EX3_AimedBloom : BulletPattern
{
    public float spiralInterval = 0.06f;
    public float spiralRotateDegPerSec = 220f;
    public float spiralSpeed = 5.4f;

    public float aimInterval = 0.48f;
    public int aimCount = 9;
    public float aimSpreadDeg = 62f;
    public float aimSpeed = 8.2f;

    private float aimTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        aimTimer = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null) origin.position = anchor.AnchorPosition;

        // 連続螺旋（止まらない）
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            float interval = Mathf.Max(0.02f, spiralInterval);
            state.cooldown = interval;
            // The angle advances per shot rather than per frame, by rate × interval. At the
            // defaults that is 220 × 0.06 = 13.2 degrees each shot.
            state.angle += spiralRotateDegPerSec * interval;

            Vector2 dir = (Quaternion.Euler(0, 0, state.angle) * Vector3.down).normalized;
            emitter.Fire(origin.position, dir, spiralSpeed);
        }

        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            aimTimer = Mathf.Max(0.12f, aimInterval);
            // The timer is reset before the player check, so a missing or inactive player skips
            // the volley instead of delaying it.
            if (player != null && player.gameObject.activeInHierarchy)
            {
                Vector2 center = (Vector2)(player.position - origin.position).normalized;
                float start = -aimSpreadDeg * 0.5f;
                float step = (aimCount <= 1) ? 0f : aimSpreadDeg / (aimCount - 1);

                for (int i = 0; i < aimCount; i++)
                {
                    float a = start + step * i;
                    Vector2 dir = (Quaternion.Euler(0, 0, a) * center).normalized;
                    emitter.Fire(origin.position, dir, aimSpeed);
                }
            }
        }
    }
}
