/*
 * Runs two independent timers on each Tick. state.cooldown drives rotating rings of ringCount
 * bullets around the origin, and the needleTimer field drives three-bullet fans aimed at the
 * player. The origin is first moved to its BossAnchor position when one exists. needleTimer lives
 * on the asset rather than in PatternState, and only ResetState zeroes it.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX4 Kaleido Rings")]
public class EX4_KaleidoRings : BulletPattern
{
    public float ringInterval = 0.48f;
    public int ringCount = 30;
    public float ringSpeed = 6.8f;
    public float rotateDegPerRing = 17f;

    public float needleInterval = 0.35f;
    public float needleSpeed = 10.0f;
    public float needleSpreadDeg = 10f;

    private float needleTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        needleTimer = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null) origin.position = anchor.AnchorPosition;

        // ==== 連続リング：止まらないやつ ====
        state.cooldown -= Time.deltaTime;
        // The <= test lets a cooldown landing exactly on zero fire, which includes the first Tick
        // after ResetState.
        if (state.cooldown <= 0f)
        {
            state.cooldown = Mathf.Max(0.1f, ringInterval);
            // With 30 bullets the spacing is 12 degrees, so adding 17 each ring offsets every ring
            // from the last instead of repeating it.
            state.angle += rotateDegPerRing;

            float step = 360f / Mathf.Max(1, ringCount);
            for (int i = 0; i < ringCount; i++)
            {
                float angle = state.angle + step * i;
                Vector2 dir = (Quaternion.Euler(0, 0, angle) * Vector3.down).normalized;
                emitter.Fire(origin.position, dir, ringSpeed);
            }
        }

        // ==== 放射針（プレイヤー方向）連続 ====
        needleTimer -= Time.deltaTime;
        if (needleTimer <= 0f)
        {
            // The clamp keeps needle volleys at least 0.12 s apart.
            needleTimer = Mathf.Max(0.12f, needleInterval);

            // Without an active player, no needles fire, but the timer has already been reset, so
            // the next check waits a full interval.
            if (player != null && player.gameObject.activeInHierarchy)
            {
                Vector2 aim = (Vector2)(player.position - origin.position).normalized;

                // 3本針（中央 + 左右）
                Emit(emitter, origin.position, aim, 0f, needleSpeed);
                Emit(emitter, origin.position, aim, needleSpreadDeg, needleSpeed);
                Emit(emitter, origin.position, aim, -needleSpreadDeg, needleSpeed);
            }
        }
    }

    private static void Emit(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        // Rotates the aim by deg degrees about the z axis, giving the centre needle and two side
        // needles at ±needleSpreadDeg.
        Vector2 d = (Quaternion.Euler(0, 0, deg) * dir).normalized;
        emitter.Fire(pos, d, speed);
    }
}
