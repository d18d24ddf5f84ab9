/*
 * Runs two independent timers on the boss. A fast timer fires a mirrored pair of bullets whose
 * angle advances each shot, tracing two spirals that turn in opposite directions. A slow timer
 * fires a spread aimed at the player. The spiral timing and angle live in PatternState, while the
 * aim timer is a field on the asset that only ResetState clears. Both fire from the anchor
 * position when the origin has a BossAnchor.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Boss/Patterns/EX1 Twin Spiral")]
public class EX1_TwinSpiral : BulletPattern
{
    public float interval = 0.06f;        // 渦（密度）
    public float rotateSpeedDegPerSec = 190f;
    public float spiralSpeed = 5.3f;

    public float aimInterval = 1.1f;      // 広範囲の自機狙い
    public int aimCount = 5;
    public float aimSpreadDeg = 26f;
    public float aimSpeed = 7.2f;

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

        // 渦：2方向（左右対称）で小弾を連続
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            float iv = Mathf.Max(0.02f, interval);
            state.cooldown = iv;

            // The angle advances by the clamped interval rather than the elapsed time. With the
            // defaults that is 190 × 0.06 = 11.4 degrees per pair, and b mirrors a about the
            // downward axis.
            state.angle += rotateSpeedDegPerSec * iv;
            var a = (Vector2)(Quaternion.Euler(0f, 0f, state.angle) * Vector3.down).normalized;
            var b = (Vector2)(Quaternion.Euler(0f, 0f, -state.angle) * Vector3.down).normalized;

            emitter.Fire(origin.position, a, spiralSpeed);
            emitter.Fire(origin.position, b, spiralSpeed);
        }

        // 低頻度の広範囲自機狙い
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            // The timer restarts even when the player is missing or inactive, so a skipped volley
            // waits a full interval before the next try.
            aimTimer = Mathf.Max(0.15f, aimInterval);

            if (player != null && player.gameObject.activeInHierarchy)
            {
                var toPlayer = (Vector2)(player.position - origin.position).normalized;

                float start = -aimSpreadDeg * 0.5f;
                // The defaults give offsets of -13, -6.5, 0, 6.5 and 13 degrees around the direct
                // line to the player.
                float step = (aimCount <= 1) ? 0f : (aimSpreadDeg / (aimCount - 1));

                for (int i = 0; i < aimCount; i++)
                {
                    float deg = start + step * i;
                    var rot = Quaternion.Euler(0f, 0f, deg);
                    var dir = (Vector2)(rot * (Vector3)toPlayer).normalized;

                    emitter.Fire(origin.position, dir, aimSpeed);
                }
            }
        }
    }
}
