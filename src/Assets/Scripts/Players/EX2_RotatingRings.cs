/*
 * Fires a full ring of count bullets every burstInterval seconds, with a floor of 0.08 s. Each
 * burst rotates the ring by rotateDegPerBurst, so the gaps shift from one burst to the next. The
 * origin is moved to its BossAnchor first, and state.cooldown and state.angle carry the timing and
 * rotation between ticks.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Boss/Patterns/EX2 Rotating Rings")]
public class EX2_RotatingRings : BulletPattern
{
    public float burstInterval = 0.55f;      // 間隔（押し付けの時間）
    public int count = 18;                  // リング1回の弾数
    public float bulletSpeed = 5.6f;
    public float rotateDegPerBurst = 14f;   // 回りながら→迷路性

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

        state.cooldown = Mathf.Max(0.08f, burstInterval);

        // 回転させながら撒く（“戻る時間”を削る）
        state.angle += rotateDegPerBurst;

        // With 18 bullets the spacing is 20 degrees. Max(1, count) avoids dividing by zero, and a
        // count of 0 or less fires nothing.
        float step = 360f / Mathf.Max(1, count);
        for (int i = 0; i < count; i++)
        {
            float deg = state.angle + step * i;
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, deg) * Vector2.down).normalized;
            emitter.Fire(origin.position, dir, bulletSpeed);
        }
    }
}
