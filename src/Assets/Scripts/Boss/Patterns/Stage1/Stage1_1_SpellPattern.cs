/*
 * Keeps the boss at its anchor and runs two attacks with separate timing. A cooldown in the
 * pattern state fires bursts of bullets in random directions all around the boss. A timer based on
 * global time fires a cluster of 13 bullets at the player.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Boss/Patterns/Stage1/Spell 1")]
public class Stage1_1_SpellPattern : BulletPattern
{
    [Header("Random 360 Burst")]
    [Tooltip("360度ランダム弾を放つ間隔（秒）")]
    public float randomBurstInterval = 0.45f;
    [Tooltip("1回のバーストで撃つ弾数（360度ランダム）")]
    public int randomBurstCount = 10;
    public float randomBulletSpeed = 3;

    [Header("Aim Set (1 center + 12 ring)")]
    [Tooltip("自機狙いの13発セットを放つ間隔（秒）")]
    public float aimSetInterval = 2.0f;
    [Tooltip("周囲12発の円形配置の半径（ワールド単位）")]
    public float ringRadius = 0.45f;
    public float aimSetBulletSpeed = 4;

    public override void ResetState(ref PatternState state)
    {
        // The burst fires on the first Tick. The angle is reset here but not used by this pattern.
        state.cooldown = 0f;
        state.angle = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        // 移動しません。基準位置だけ追従（シーン配置に合わせて）
        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null)
        {
            origin.position = anchor.AnchorPosition;
        }

        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            // Only one burst can fire per frame. The next burst comes a full interval after this
            // frame, with no catching up.
            state.cooldown = Mathf.Max(0.01f, randomBurstInterval);

            // Capped at 200 bullets per burst. Zero or a negative value fires nothing while the
            // timing still runs.
            int count = Mathf.Clamp(randomBurstCount, 0, 200);
            float speed = Mathf.Max(0.01f, randomBulletSpeed);

            for (int i = 0; i < count; i++)
            {
                // Each bullet picks its own angle, so shots can bunch together or leave gaps.
                float angle = Random.Range(0f, 360f);
                Vector2 dir = (Quaternion.Euler(0, 0, angle) * Vector2.right).normalized;
                emitter.Fire(origin.position, dir, speed);
            }
        }

        // ✅ 自機狙いの13発セット（中央1発 + 周囲12発）
        if (player != null && player.gameObject.activeInHierarchy)
        {
            // aimSetInterval を使いつつ、originのIDで少し位相をずらす（全ボスの同時発射を避ける）
            if (Mathf.Repeat(Time.time + origin.GetInstanceID() * 0.01f, Mathf.Max(0.01f, aimSetInterval)) < Time.deltaTime)
            {
                // All 13 bullets share this one direction, so the ring keeps its shape and flies
                // toward the player as a single cluster.
                Vector2 toPlayer = (player.position - origin.position).normalized;
                float speed = Mathf.Max(0.01f, aimSetBulletSpeed);

                // 1発目（中心）
                emitter.Fire(origin.position, toPlayer, speed);

                // 周囲12発（360度を12等分で、発射方向は自機へ向ける）
                float r = Mathf.Max(0f, ringRadius);
                // The 12 spawn points lie 30° apart on a circle of radius ringRadius. With a
                // radius of 0, all 13 bullets spawn on top of each other.
                for (int i = 0; i < 12; i++)
                {
                    float deg = i * 30f;
                    Vector2 offset = (Quaternion.Euler(0, 0, deg) * Vector2.right) * r;
                    Vector3 spawnPos = origin.position + new Vector3(offset.x, offset.y, 0);
                    emitter.Fire(spawnPos, toPlayer, speed);
                }
            }
        }
    }
}
