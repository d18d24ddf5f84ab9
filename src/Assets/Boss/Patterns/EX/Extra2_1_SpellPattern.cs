/*
 * Fires a timed dual spiral: after each interval cooldown it advances a shot counter, turns one
 * direction clockwise and one counterclockwise from straight down, and fires both from two points
 * offset left and right of the origin. ResetState zeroes the counter and cooldown.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Boss/Patterns/EX/Extra2_1 Dual Spiral")]
public sealed class Extra2_1_SpellPattern : BulletPattern
{
    [Header("Timing")]
    public float interval = 0.03f;

    [Header("Spiral")]
    public float bulletSpeed = 2f;
    [Tooltip("基準角（度）。0=真下。")]
    public float startAngleDeg = 0f;
    [Tooltip("右回り（時計回り）の角度ステップ（度/発）")]
    public float rightStepDegPerShot = 7f;
    [Tooltip("左回り（反時計回り）の角度ステップ（度/発）")]
    public float leftStepDegPerShot = 10f;

    [Header("Dual emit")]
    [Tooltip("ボス中心から左右へずらす距離（ワールドX。左口=-X、右口=+X）")]
    public float emitHalfWidth = 0.5f;

    public override void ResetState(ref PatternState state)
    {
        // A zero cooldown makes the first Tick fire at once, because subtracting deltaTime leaves
        // it at or below zero.
        state.cooldown = 0f;
        // Here angle holds a shot counter, not an angle; zero restarts both spirals at
        // startAngleDeg.
        state.angle = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;
        // The 0.01 s floor limits the fire rate even when interval is zero or negative.
        state.cooldown = Mathf.Max(0.01f, interval);

        float index = state.angle;
        state.angle += 1f;

        // The negated step turns this spiral clockwise; with defaults, shot 2 gives -14 degrees
        // here and 20 for the left spiral.
        float rightDeg = startAngleDeg + index * -rightStepDegPerShot;
        float leftDeg = startAngleDeg + index * leftStepDegPerShot;

        Vector2 rightDir = (Vector2)(Quaternion.Euler(0f, 0f, rightDeg) * Vector3.down).normalized;
        Vector2 leftDir = (Vector2)(Quaternion.Euler(0f, 0f, leftDeg) * Vector3.down).normalized;

        float hw = Mathf.Max(0f, emitHalfWidth);
        Vector3 pivotLeft = origin.position + new Vector3(-hw, 0f, 0f);
        Vector3 pivotRight = origin.position + new Vector3(hw, 0f, 0f);

        float spd = Mathf.Max(0.01f, bulletSpeed);

        // Each pivot fires both directions, so each shot emits four bullets.
        emitter.Fire(pivotLeft, rightDir, spd);
        emitter.Fire(pivotLeft, leftDir, spd);
        emitter.Fire(pivotRight, rightDir, spd);
        emitter.Fire(pivotRight, leftDir, spd);
    }
}
