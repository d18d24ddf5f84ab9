/*
 * Works like the Stage1_1 fan but fires twice as often with more bullets. It fires at the player
 * on a cooldown stored in the pattern state and aims straight down when there is no player.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage1/NonSpell 2")]
public class Stage1_2_NonSpellPattern : BulletPattern
{

    [Header("Timing")]
    public float interval = 0.5f;

    [Header("Fan")]
    public int count = 7;
    public float angleRange = 80f;
    public float bulletSpeed = 2f;

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        state.cooldown -= Time.deltaTime;
        // Because the cooldown is reset rather than carried over, at most one fan fires per frame.
        if (state.cooldown > 0f)
        {
            return;
        }

        state.cooldown = Mathf.Max(0.01f, interval);

        // 扇状に広げる開始角と刻み
        float start = -angleRange * 0.5f;
        // With the defaults of 7 bullets over 80°, the step is 80/6 ≈ 13.3°, from -40° to +40°.
        float step = (count <= 1) ? 0f : angleRange / (count - 1);

        // プレイヤー方向（指定が無い場合は真下）
        Vector2 baseDir = Vector2.down;
        if (player != null)
        {
            Vector2 toPlayer = (player.position - origin.position);
            // This threshold stops a zero vector from being normalized when the player overlaps
            // the boss.
            if (toPlayer.sqrMagnitude > 0.0001f)
            {
                baseDir = toPlayer.normalized;
            }
        }

        // Bullets fan out counter-clockwise from the most negative angle.
        for (int i = 0; i < count; i++)
        {
            float deg = start + step * i;
            Vector2 dir = (Quaternion.Euler(0, 0, deg) * baseDir).normalized;
            emitter.Fire(origin.position, dir, bulletSpeed);
        }
    }
}
