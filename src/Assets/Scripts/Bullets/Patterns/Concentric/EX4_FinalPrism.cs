/*
 * Fires three volleys on separate timers stored on this asset, after pinning the origin to a
 * BossAnchor when one is attached. The first is a full ring that turns by ringRotateDeg each
 * volley using the angle in PatternState. The second is a downward fan whose centre sways with
 * game time. The third is a narrow spread aimed at the player. All three timers lose the same
 * frame delta before any of them is checked, and ResetState zeroes them so the first Tick fires
 * the ring and fan.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Boss/Patterns/EX4 Final Prism")]
public class EX4_FinalPrism : BulletPattern
{
    public float ringInterval = 0.62f;
    public int ringCount = 36;
    public float ringSpeed = 7.4f;
    public float ringRotateDeg = 9f;

    public float fanInterval = 0.38f;
    public int fanCount = 13;
    public float fanRangeDeg = 80f;
    public float fanSpeed = 6.2f;

    public float aimInterval = 0.55f;
    public int aimCount = 5;
    public float aimSpreadDeg = 16f;
    public float aimSpeed = 10.5f;

    private float ringTimer;
    private float fanTimer;
    private float aimTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        ringTimer = 0f;
        fanTimer = 0f;
        aimTimer = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null) origin.position = anchor.AnchorPosition;

        float dt = Time.deltaTime;
        ringTimer -= dt;
        fanTimer -= dt;
        aimTimer -= dt;

        // --- 中央リング：回転し続ける ---
        if (ringTimer <= 0f)
        {
            ringTimer = Mathf.Max(0.12f, ringInterval);
            state.angle += ringRotateDeg;

            // The default 36 bullets are spaced 10 degrees apart. Max only guards the division,
            // because a count of zero or less makes the loop fire nothing.
            float step = 360f / Mathf.Max(1, ringCount);
            for (int i = 0; i < ringCount; i++)
            {
                float a = state.angle + step * i;
                Vector2 dir = (Quaternion.Euler(0, 0, a) * Vector3.down).normalized;
                emitter.Fire(origin.position, dir, ringSpeed);
            }
        }

        // --- 扇：角度を揺らす ---
        if (fanTimer <= 0f)
        {
            fanTimer = Mathf.Max(0.1f, fanInterval);

            // ゆれの中心角
            float sway = Mathf.Sin(Time.time * 1.15f) * 20f;

            // The sway comes from Time.time, so ResetState does not restart it. It swings ±20
            // degrees with a period of about 2π / 1.15 ≈ 5.5 seconds. At the defaults, 13 bullets
            // span 80 degrees in steps of 80 / 12 ≈ 6.67.
            float start = -fanRangeDeg * 0.5f;
            float step = (fanCount <= 1) ? 0f : fanRangeDeg / (fanCount - 1);

            for (int i = 0; i < fanCount; i++)
            {
                float a = sway + start + step * i;
                Vector2 dir = (Quaternion.Euler(0, 0, a) * Vector3.down).normalized;
                emitter.Fire(origin.position, dir, fanSpeed);
            }
        }

        // --- 散弾（本体固定）：プレイヤー方向へ ---
        if (aimTimer <= 0f && player != null && player.gameObject.activeInHierarchy)
        {
            // This timer is reset only inside the branch. While no active player is present it
            // keeps running down, so a volley fires on the first frame the player is back.
            aimTimer = Mathf.Max(0.12f, aimInterval);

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
