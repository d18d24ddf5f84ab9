/*
 * Fires an evenly spaced fan of bullets centred on the direction to the player at fixed intervals,
 * aiming straight down when there is no player. The countdown is kept in the shared pattern state.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage1/NonSpell 1")]
public class Stage1_1_NonSpellPattern : BulletPattern
{
    [Header("Timing")]
    public float interval = 1.0f;

    [Header("Fan")]
    public int count = 5;
    public float angleRange = 80f;   // 左右に広がる総角度
    public float bulletSpeed = 2f;

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        state.cooldown -= Time.deltaTime;
        // When the cooldown starts at zero, the first volley fires on the first Tick.
        if (state.cooldown > 0f)
        {
            return;
        }

        state.cooldown = Mathf.Max(0.01f, interval);

        // 真下基準（2Dの下が(0,-1)）
        float start = -angleRange * 0.5f;
        // For example, 5 bullets over 80° starts at -40° with a 20° step, giving -40°, -20°, 0°,
        // 20° and 40°. A single bullet uses a step of 0 and flies at -angleRange/2.
        float step = (count <= 1) ? 0f : angleRange / (count - 1);

        // プレイヤー方向（指定が無い場合は真下）
        Vector2 baseDir = Vector2.down;
        if (player != null)
        {
            Vector2 toPlayer = (player.position - origin.position);
            // If the player is on top of the boss there is no usable direction, so the fan stays
            // aimed straight down.
            if (toPlayer.sqrMagnitude > 0.0001f)
            {
                baseDir = toPlayer.normalized;
            }
        }

        // A count of zero or less fires nothing, but the cooldown is still reset.
        for (int i = 0; i < count; i++)
        {
            float deg = start + step * i;
            Vector2 dir = (Quaternion.Euler(0, 0, deg) * baseDir).normalized;
            emitter.Fire(origin.position, dir, bulletSpeed);
        }
    }
}
