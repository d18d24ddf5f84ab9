/*
 * Keeps the boss fixed at its anchor while firing two streams that run independently. One is a
 * rotating single-bullet spiral driven by the state cooldown and angle. The other is an occasional
 * three-way shot at the player, timed from global time.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Sample Spell")]
public class SampleSpellPattern : BulletPattern
{
    [Header("Spiral")]
    public float spiralInterval = 0.08f;
    public float rotateSpeedDegPerSec = 140f;
    public float spiralSpeed = 4.5f;

    [Header("Aim 3Way")]
    public float aimInterval = 0.75f;
    public float aimSpreadDeg = 12f;
    public float aimSpeed = 6f;

    /// <summary>
    /// Resets the cooldown and angle only, so the spiral fires on the first Tick and starts again
    /// from straight down.
    /// </summary>
    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f; // 角度を管理
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        // 移動しません。基準位置だけ追従（シーン配置に合わせて）
        var anchor = origin.GetComponent<BossAnchor>();
        // The position is set again every frame, so anything else that moves the boss is undone
        // here.
        if (anchor != null)
        {
            origin.position = anchor.AnchorPosition;
        }

        state.cooldown -= Time.deltaTime;
        // At most one spiral bullet fires per frame, however far the cooldown has fallen below
        // zero.
        if (state.cooldown <= 0f)
        {
            float interval = Mathf.Max(0.01f, spiralInterval);
            state.cooldown = interval;

            // ✅ 回転して撃つ（らせん風）
            state.angle += rotateSpeedDegPerSec * interval;

            // Rotates straight down by the accumulated angle. With the defaults, each shot turns
            // 140 × 0.08 = 11.2°.
            Vector2 dir = (Quaternion.Euler(0, 0, state.angle) * Vector2.down).normalized;
            emitter.Fire(origin.position, dir, spiralSpeed);
        }

        // ✅ 自機狙いの3連も少し混ぜると見栄えが上がる
        if (player != null && player.gameObject.activeInHierarchy)
        {
            // True on a frame whose wrapped time falls inside the first deltaTime of a cycle, so
            // this fires about once per aimInterval. The instance-ID offset staggers separate
            // bosses.
            if (Mathf.Repeat(Time.time + origin.GetInstanceID() * 0.01f, Mathf.Max(0.01f, aimInterval)) < Time.deltaTime)
            {
                // Normalized once, then turned by 0° and ±aimSpreadDeg to make the three shots.
                Vector2 toPlayer = (player.position - origin.position).normalized;
                EmitRot(emitter, origin.position, toPlayer, 0f, aimSpeed);
                EmitRot(emitter, origin.position, toPlayer, +aimSpreadDeg, aimSpeed);
                EmitRot(emitter, origin.position, toPlayer, -aimSpreadDeg, aimSpeed);
            }
        }
    }

    /// <summary>
    /// Turns the direction counter-clockwise by deg degrees around z and fires a single bullet
    /// along it.
    /// </summary>
    private static void EmitRot(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        Vector2 d = (Quaternion.Euler(0, 0, deg) * dir).normalized;
        emitter.Fire(pos, d, speed);
    }
}
