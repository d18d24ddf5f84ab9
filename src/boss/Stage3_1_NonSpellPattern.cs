/*
 * Sways the boss sideways around its anchor and fires two independent three-way fans. One is a
 * downward rain timed by state.cooldown. The other is aimed at the player and timed by the
 * aimTimer field.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/NonSpell 1")]
public sealed class Stage3_1_NonSpellPattern : BulletPattern
{
    [Header("Rain")]
    public float rainInterval = 0.1f;
    public float rainSpeed = 3f;
    public float rainSpreadDeg = 15f;

    [Header("Aim Burst")]
    public float aimInterval = 1f;
    public float aimSpeed = 5f;
    public float aimSpreadDeg = 8f;

    float aimTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f; // rain
        state.angle = 0f;
        aimTimer = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        // 少し横に揺れて存在感
        // アンカー位置（=MOVE後の位置）を基準に揺らして、戻っても揺れが残る問題を回避
        BossAnchor anchor = origin.GetComponent<BossAnchor>();
        // Without a BossAnchor, the sway is based on the current position.
        Vector3 basePos = anchor != null ? anchor.AnchorPosition : origin.position;
        float t = state.phaseElapsed;
        // The sway has amplitude 0.35 and angular rate 0.9 rad/s, a period of about 7 s. Using
        // phaseElapsed makes it start from the base position.
        origin.position = basePos + new Vector3(Mathf.Sin(t * 0.9f) * 0.35f, 0f, 0f);

        // Rain
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            state.cooldown = Mathf.Max(0.02f, rainInterval);

            // 左右に広げる（真下を基準に±角度だけ回す）
            Vector2 dir = Vector2.down;

            // The fan is straight down plus ±rainSpreadDeg. With 15°, the +15° bullet heads
            // down-right.
            Emit(emitter, origin.position, dir, 0f, rainSpeed);
            Emit(emitter, origin.position, dir, rainSpreadDeg, rainSpeed);
            Emit(emitter, origin.position, dir, -rainSpreadDeg, rainSpeed);
        }

        // Aim
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            // aimTimer is an asset field, not part of PatternState, and ResetState zeroes it. It
            // keeps counting while no player is active, so a volley is skipped rather than
            // delayed.
            aimTimer = Mathf.Max(0.2f, aimInterval);
            if (player != null && player.gameObject.activeInHierarchy)
            {
                // If the player is exactly at the origin, this vector is zero, and so are all
                // three fired directions.
                Vector2 toP = (Vector2)(player.position - origin.position).normalized;
                Emit(emitter, origin.position, toP, 0f, aimSpeed);
                Emit(emitter, origin.position, toP, aimSpreadDeg, aimSpeed);
                Emit(emitter, origin.position, toP, -aimSpreadDeg, aimSpeed);
            }
        }
    }

    static void Emit(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        // Positive deg rotates dir counterclockwise about Z, and the result is renormalized before
        // firing.
        Vector2 d = (Vector2)(Quaternion.Euler(0, 0, deg) * (Vector3)dir).normalized;
        emitter.Fire(pos, d, speed);
    }
}
