/*
 * Fires a downward fan of bullets every interval seconds, with the whole fan slowly swinging left
 * and right. Each tick moves the origin to its BossAnchor if it has one and counts down
 * state.cooldown. When the cooldown expires, it resets the cooldown and fires count bullets spread
 * evenly across angleRange.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX1 Petal Fan")]
public class EX1_PetalFan : BulletPattern
{
    public float interval = 0.28f;
    public int count = 11;
    public float angleRange = 86f;
    public float bulletSpeed = 4.6f;
    public float swayDeg = 18f;
    public float swaySpeed = 1.25f;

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

        state.cooldown = Mathf.Max(0.02f, interval);

        // 花弁は「下方向に扇状」、少し揺らして表示を柔らかくする
        float sway = Mathf.Sin((Time.time + origin.GetInstanceID() * 0.01f) * swaySpeed) * swayDeg;

        float start = -angleRange * 0.5f;
        // The defaults give start -43 and step 8.6, so the 11 bullets leave at -43, -34.4 … 43
        // degrees from straight down. A count of 1 fires one bullet at the start angle.
        float step = (count <= 1) ? 0f : (angleRange / (count - 1));

        for (int i = 0; i < count; i++)
        {
            float deg = sway + start + step * i;
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, deg) * Vector2.down).normalized;
            emitter.Fire(origin.position, dir, bulletSpeed);
        }
    }
}
