/*
 * Fires a survival barrage: a three-bullet downward curtain on a short cooldown, plus a slower
 * three-bullet spread aimed at the player, while the origin sways sideways about its anchor. Each
 * Tick drains two independent timers by Time.deltaTime and fires at most one volley of each kind.
 * After ResetState, both kinds fire on the next Tick.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX1 Rain Curtain (Survival)")]
public class EX1_RainCurtain : BulletPattern
{
    public float rainInterval = 0.07f;   // 弾幕の密度
    public float rainSpeed = 5.2f;
    public float rainSpreadDeg = 10f;    // 左右のブレ角

    public float aimInterval = 0.9f;     // 自機狙いの間隔
    public float aimSpeed = 7.0f;
    public float aimSpreadDeg = 8f;

    /// <summary>
    /// The aim countdown is held on the pattern object rather than in PatternState, so every caller
    /// ticking this same instance shares it.
    /// </summary>
    private float aimTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        aimTimer = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        var basePos = anchor != null ? anchor.AnchorPosition : origin.position;

        // ちょっとだけ横に揺らして“生存ゲー感”を出す（弾の軌道そのものは変えない）
        float t = state.phaseElapsed + origin.GetInstanceID() * 0.01f;
        // Amplitude 0.35 at 0.9 rad/s gives a swing of ±0.35 units about every 7 seconds; the
        // instance-ID term offsets the phase per origin object.
        origin.position = basePos + new Vector3(Mathf.Sin(t * 0.9f) * 0.35f, 0f, 0f);

        // 下向き弾幕
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            // The cooldown is reset instead of added to, so at 60 fps (dt≈0.0167) a 0.07 interval
            // actually fires every fifth frame, about every 0.083 s.
            state.cooldown = Mathf.Max(0.02f, rainInterval);

            // 縦線1 + 少しブレた斜め2本
            Emit(emitter, origin.position, Vector2.down, 0f, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, +rainSpreadDeg, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, -rainSpreadDeg, rainSpeed);
        }

        // 低頻度の自機狙い（プレイヤーの逃げ道を潰す基本）
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            aimTimer = Mathf.Max(0.2f, aimInterval);

            // A missing or inactive player just skips this volley, because the timer has already
            // been reset.
            if (player != null && player.gameObject.activeInHierarchy)
            {
                var toPlayer = (Vector2)(player.position - origin.position).normalized;
                Emit(emitter, origin.position, toPlayer, 0f, aimSpeed);
                Emit(emitter, origin.position, toPlayer, +aimSpreadDeg, aimSpeed);
                Emit(emitter, origin.position, toPlayer, -aimSpreadDeg, aimSpeed);
            }
        }
    }

    private static void Emit(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        var rot = Quaternion.Euler(0f, 0f, deg);
        var d = (Vector2)(rot * (Vector3)dir).normalized;
        emitter.Fire(pos, d, speed);
    }
}
