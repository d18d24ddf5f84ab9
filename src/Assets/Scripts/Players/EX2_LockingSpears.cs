/*
 * Runs two independent streams from the boss: a single-bullet spiral that keeps turning, and a fan
 * of aimed bullets that periodically cuts across the player's view. Each Tick snaps the origin to
 * its BossAnchor when one exists. It then drains each timer by Time.deltaTime and fires at most
 * one shot of each kind.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Boss/Patterns/EX2 Locking Spears")]
public class EX2_LockingSpears : BulletPattern
{
    public float spiralInterval = 0.08f;
    public float spiralRotateDegPerSec = 170f;
    public float spiralSpeed = 4.8f;

    public float aimInterval = 0.55f;     // 高頻度の狙い（“視界の分断”用）
    public int aimCount = 7;              // 扇の弾数
    public float aimSpreadDeg = 22f;
    public float aimSpeed = 8.0f;

    private float aimTimer;
    private float aimFlipTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        aimTimer = 0f;
        aimFlipTimer = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null) origin.position = anchor.AnchorPosition;

        // 渦（常時）
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            float iv = Mathf.Max(0.02f, spiralInterval);
            state.cooldown = iv;

            // The angle grows by rate × interval per shot, so the spiral turns at about
            // spiralRotateDegPerSec: 170 × 0.08 = 13.6° per bullet.
            state.angle += spiralRotateDegPerSec * iv;
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, state.angle) * Vector3.down).normalized;
            emitter.Fire(origin.position, dir, spiralSpeed);
        }

        // 高頻度の扇状狙い
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            aimTimer = Mathf.Max(0.12f, aimInterval);

            if (player != null && player.gameObject.activeInHierarchy)
            {
                var toPlayer = (Vector2)(player.position - origin.position).normalized;

                // 発射ごとに扇の向きを左右へ振って、“壁（視界の分断）”の位置を変える
                aimFlipTimer += aimInterval;
                // aimFlipTimer grows by exactly one interval per fan, so the quotient counts fans:
                // the first gives 1 (odd, −8°) and the second gives 2 (+8°), so the fan's lean
                // alternates.
                float flip = (Mathf.FloorToInt(aimFlipTimer / aimInterval) % 2 == 0) ? 8f : -8f;
                toPlayer = (Vector2)(Quaternion.Euler(0f, 0f, flip) * toPlayer).normalized;

                float start = -aimSpreadDeg * 0.5f;
                // Spreads aimCount bullets evenly across aimSpreadDeg; with 22° and 7 bullets, a
                // start of −11° and a step of ≈3.67° give −11° … +11°. A count of one skips the
                // division.
                float step = (aimCount <= 1) ? 0f : (aimSpreadDeg / (aimCount - 1));

                for (int i = 0; i < aimCount; i++)
                {
                    float deg = start + step * i;
                    var rot = Quaternion.Euler(0f, 0f, deg);
                    var d = (Vector2)(rot * toPlayer).normalized;

                    emitter.Fire(origin.position, d, aimSpeed);
                }
            }
        }
    }
}
