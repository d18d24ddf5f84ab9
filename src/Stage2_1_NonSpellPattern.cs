using UnityEngine;

// Stage2_1: Non Spell (2026-03-10)
// Spiral only. Uses BulletEmitter.Fire() per-shot to keep the spiral angle.
[CreateAssetMenu(menuName = "Boss/Patterns/Stage2/NonSpell 1")]
public class Stage2_1_NonSpellPattern : BulletPattern
{
    [Header("Timing")]
    public float interval = 0.05f;

    [Header("Spiral")]
    public float bulletSpeed = 2f;
    [Tooltip("右回り（時計回り）の角度ステップ（度/発）")]
    public float rightStepDegPerShot = 14f;
    [Tooltip("左回り（反時計回り）の角度ステップ（度/発）")]
    public float leftStepDegPerShot = 10f;
    [Tooltip("基準角（度）。0=真下。")]
    public float startAngleDeg = 0f;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;
        // Cooldown is reset, not accumulated, and the 0.01 s floor keeps a zero interval from
        // firing every frame.
        state.cooldown = Mathf.Max(0.01f, interval);

        // Shot counter: the spiral advances one step per shot.
        float shotIndex = state.angle;
        // The counter is stored in state.angle and zeroed by ResetState. Shot 3 with steps 14 and
        // 10 aims the two spirals at -42° and +30° from straight down, so they turn in opposite
        // directions.
        state.angle = shotIndex + 1f;

        // 左右から相殺しにくい：
        // 右回りは(-右ステップ)、左回りは(+左ステップ)にして、角度展開の向きを分離する。
        float angleRight = startAngleDeg + shotIndex * (-rightStepDegPerShot);
        float angleLeft = startAngleDeg + shotIndex * leftStepDegPerShot;

        Vector2 dirR = ((Vector2)(Quaternion.Euler(0f, 0f, angleRight) * (Vector3)Vector2.down)).normalized;
        Vector2 dirL = ((Vector2)(Quaternion.Euler(0f, 0f, angleLeft) * (Vector3)Vector2.down)).normalized;

        // Prevent pool floods when speed is ~0 or negative; guarantee forward motion.
        float spd = Mathf.Max(0.01f, bulletSpeed);

        emitter.Fire(origin.position, dirR, spd);
        emitter.Fire(origin.position, dirL, spd);
    }
}
