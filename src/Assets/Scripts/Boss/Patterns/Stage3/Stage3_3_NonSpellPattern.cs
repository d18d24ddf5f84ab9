/*
 * Each Tick sways the boss sideways about its anchor and runs two independent volleys: a rain fan
 * aimed down on the shared state.cooldown timer, and a fan aimed at the player on the aimTimer
 * field. Both volleys go through Emit, which rotates a base direction by a degree offset and
 * passes it to the emitter. ResetState zeroes both timers, so the first Tick fires the rain and,
 * if the player is active, an aimed fan.
 */
using UnityEngine;

/// <summary>
/// Stage3-3ノンスペル用の弾発生パターンです。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/NonSpell 3")]
public sealed class Stage3_3_NonSpellPattern : BulletPattern
{
    [Header("Rain")]
    public float rainInterval = 0.1f;
    public float rainSpeed = 12f;
    public float rainSpreadDeg = 25f;

    [Header("Aim Burst")]
    public float aimInterval = 0.5f;
    public float aimSpeed = 4f;
    public float aimSpreadDeg = 15f;

    /// <summary>
    /// This lives on the asset rather than in PatternState, so every boss using the same asset
    /// shares one aim timer.
    /// </summary>
    float aimTimer;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        aimTimer = 0f;
    }

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        // 左右の往復運動
        var anchor = origin.GetComponent<BossAnchor>();
        Vector3 baseAnchor = anchor != null ? anchor.AnchorPosition : origin.position;
        float t = state.phaseElapsed;
        float amp = 2f; // 往復幅（ワールド単位）
        // With amp 2 and rate 0.6, the boss swings ±2 units about the anchor and completes a cycle
        // about every 10.5 s of phaseElapsed (2π / 0.6).
        origin.position = baseAnchor + new Vector3(Mathf.Sin(t * 0.6f) * amp, 0f, 0f);

        // 雨弾: 下向き4方向同時発射
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            // The 0.02 s floor keeps a zero or negative rainInterval from resetting the timer to a
            // non-positive value.
            state.cooldown = Mathf.Max(0.02f, rainInterval);

            float half = rainSpreadDeg * 0.5f;
            // The offsets are +half, +full, -half and -full. With 25° the shots leave at 12.5°,
            // 25°, -12.5° and -25° from straight down, so none goes exactly down.
            Emit(emitter, origin.position, Vector2.down, +half,              rainSpeed);
            Emit(emitter, origin.position, Vector2.down,  rainSpreadDeg,     rainSpeed);
            Emit(emitter, origin.position, Vector2.down, -half,              rainSpeed);
            Emit(emitter, origin.position, Vector2.down, -rainSpreadDeg,     rainSpeed);
        }

        // 自機ねらい4方向バースト
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            // The timer restarts even when no player is active, so a player who returns waits out
            // a full interval before the next aimed fan.
            aimTimer = Mathf.Max(0.2f, aimInterval);

            if (player != null && player.gameObject.activeInHierarchy)
            {
                Vector2 dir = (player.position - origin.position).normalized;
                float half = aimSpreadDeg * 0.5f;
                Emit(emitter, origin.position, dir, +half,          aimSpeed);
                Emit(emitter, origin.position, dir,  aimSpreadDeg,  aimSpeed);
                Emit(emitter, origin.position, dir, -half,          aimSpeed);
                Emit(emitter, origin.position, dir, -aimSpreadDeg,  aimSpeed);
            }
        }
    }

    static void Emit(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        // A positive deg rotates counter-clockwise about Z. The result is normalized again, which
        // also covers a direction shortened when it was converted to Vector2.
        Vector2 d = (Quaternion.Euler(0f, 0f, deg) * dir).normalized;
        emitter.Fire(pos, d, speed);
    }
}
