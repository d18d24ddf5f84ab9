/*
 * Fires a pair of straight bullets from the origin every interval seconds. Both start from a base
 * angle measured from straight down. One steps clockwise by rightStepDegPerShot per shot and the
 * other counterclockwise by leftStepDegPerShot, so the two streams sweep out spirals at different
 * rates.
 */
using UnityEngine;

/// <summary>
/// Stage2 ボス: 非スペル弾幕
/// 真下を基準に、右回り・左回りの2方向へ直線弾を発射し続ける螺旋弾幕。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage2/NonSpell 2")]
public class Stage2_2_NonSpellPattern : BulletPattern
{
    [Header("Timing")] public float interval = 0.03f;

    [Header("Spiral")]
    public float bulletSpeed = 2f;
    [Tooltip("右回り（時計回り）の角度ステップ（度/発）")]
    public float rightStepDegPerShot = 7f;
    [Tooltip("左回り（反時計回り）の角度ステップ（度/発）")]
    public float leftStepDegPerShot = 10f;
    [Tooltip("基準角（度）。0=真下。")]
    public float startAngleDeg = 0f;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f; // 発射カウンタ
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        state.cooldown -= Time.deltaTime;
        // The cooldown is reset to the interval rather than added to it, so any overshoot below
        // zero is dropped and at most one pair fires per frame.
        if (state.cooldown > 0f) return;

        //発射間隔を経過で継続発射
        state.cooldown = Mathf.Max(0.01f, interval);

        // 発射カウンタ。初期値は ResetState の angle = 0f。
        float shotIndex = state.angle;
        // state.angle holds a plain shot count here, not an angle. Each pair's directions
        // therefore depend only on how many pairs came before it.
        state.angle = shotIndex + 1f;

        // 角度は発射カウンタのみに依存する。
        float rightDeg = startAngleDeg + shotIndex * (-rightStepDegPerShot);
        float leftDeg = startAngleDeg + shotIndex * (leftStepDegPerShot);

        Vector2 rightDir = (Quaternion.Euler(0, 0, rightDeg) * Vector2.down).normalized;
        Vector2 leftDir = (Quaternion.Euler(0, 0, leftDeg) * Vector2.down).normalized;

        float speed = Mathf.Max(0.01f, bulletSpeed);
        emitter.Fire(origin.position, rightDir, speed);
        emitter.Fire(origin.position, leftDir, speed);
    }
}
