/*
 * Each Tick sways the boss horizontally around its anchor and fires two independent three-way
 * spreads. A straight-down rain spread is timed by state.cooldown, and a spread aimed at the
 * player is timed by aimTimer, which is stored on the asset and cleared in ResetState.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/NonSpell 2")]
public sealed class Stage3_2_NonSpellPattern : BulletPattern
{
    [Header("Rain")]
    public float rainInterval = 0.1f;
    public float rainSpeed = 8f;
    public float rainSpreadDeg = 20f; // 左右 ±を散らす

    [Header("Aim Burst")]
    public float aimInterval = 0.5f;
    public float aimSpeed = 5f;
    public float aimSpreadDeg = 8f; // 誤差 ±

    private float aimTimer;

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

        // -------------------------
        // 動き：アンカー位置から左右に往復
        // -------------------------
        var anchor = origin.GetComponent<BossAnchor>();
        // Without a BossAnchor, the center is the boss's current position.
        var center = anchor != null ? anchor.AnchorPosition : origin.position;

        float t = state.phaseElapsed;
        // The sway has an amplitude of 0.35 units and a period of 2π/0.9, about 7 seconds, driven
        // by state.phaseElapsed.
        origin.position = center + new Vector3(Mathf.Sin(t * 0.9f) * 0.35f, 0f, 0f);

        // -------------------------
        // 雨：縦(Down)へばら撒く（時間で回さない）
        // -------------------------
        state.cooldown -= Time.deltaTime;
        if (state.cooldown <= 0f)
        {
            // Floored at 0.02 seconds, so the rain fires at most 50 volleys per second.
            state.cooldown = Mathf.Max(0.02f, rainInterval);

            Emit(emitter, origin.position, Vector2.down, 0f, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, +rainSpreadDeg, rainSpeed);
            Emit(emitter, origin.position, Vector2.down, -rainSpreadDeg, rainSpeed);
        }

        // -------------------------
        // 自機狙い：左右に小さな誤差を付けて撃つ
        // -------------------------
        aimTimer -= Time.deltaTime;
        if (aimTimer <= 0f)
        {
            // The timer resets even when no player is present, so aiming resumes on the normal
            // schedule.
            aimTimer = Mathf.Max(0.2f, aimInterval);

            if (player != null && player.gameObject.activeInHierarchy)
            {
                Vector2 dir = (player.position - origin.position).normalized;
                Emit(emitter, origin.position, dir, 0f, aimSpeed);
                Emit(emitter, origin.position, dir, +aimSpreadDeg, aimSpeed);
                Emit(emitter, origin.position, dir, -aimSpreadDeg, aimSpeed);
            }
        }
    }

    private static void Emit(BulletEmitter emitter, Vector3 pos, Vector2 dir, float deg, float speed)
    {
        // Rotates the direction about z, so positive degrees turn it counterclockwise. For
        // example, +20 turns straight down toward the right.
        var rot = Quaternion.Euler(0f, 0f, deg);
        var d = (Vector2)(rot * (Vector3)dir).normalized;
        emitter.Fire(pos, d, speed);
    }
}
