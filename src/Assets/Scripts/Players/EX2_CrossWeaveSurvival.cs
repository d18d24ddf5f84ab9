/*
 * Fires rotating plus-shaped sets of four bullets from a boss that traces a small figure-eight
 * sway around its anchor, or around its first-seen position when there is no BossAnchor. Each
 * volley turns the set a further rotateDegPerShot, and every few volleys a diagonal set is layered
 * on.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX2 Cross Weave (Survival)")]
public class EX2_CrossWeaveSurvival : BulletPattern
{
    public float interval = 0.20f;
    public float bulletSpeed = 6.2f;
    public float rotateDegPerShot = 6f;
    private float altTimer;
    /// <summary>
    /// Cached on the first Tick without an anchor and cleared by ResetState, so the sway stays
    /// centred on where the origin started.
    /// </summary>
    private Vector3? homePosition;

    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        altTimer = 0f;
        homePosition = null;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        var anchor = origin.GetComponent<BossAnchor>();
        var basePos = anchor != null ? anchor.AnchorPosition : (homePosition ??= origin.position);

        float t = state.phaseElapsed + origin.GetInstanceID() * 0.01f;
        origin.position = basePos + new Vector3(Mathf.Sin(t * 1.1f) * 0.45f, Mathf.Sin(t * 2.2f) * 0.12f, 0f);

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;

        state.cooldown = Mathf.Max(0.05f, interval);

        // 4方向セット（＋）を回しながら連続で撒く
        state.angle += rotateDegPerShot;

        float baseDeg = state.angle;

        // 上下左右（＋）をセットで撒く
        Emit4(emitter, origin.position, baseDeg + 0f, bulletSpeed);

        // 約0.6秒ごとに斜め（×）を重ねる
        altTimer += interval;
        // This counts the configured interval, not elapsed time: with the default 0.2 it reaches
        // 0.6 after about three volleys, then adds a set rotated 45° at 95% speed.
        if (altTimer >= 0.6f)
        {
            altTimer = 0f;
            Emit4(emitter, origin.position, baseDeg + 45f, bulletSpeed * 0.95f);
        }
    }

    private static void Emit4(BulletEmitter emitter, Vector3 pos, float baseDeg, float speed)
    {
        for (int i = 0; i < 4; i++)
        {
            float deg = baseDeg + 90f * i;
            // Four directions 90° apart, starting from straight down turned by baseDeg; for
            // example, baseDeg 6 gives 6°, 96°, 186° and 276°.
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, deg) * Vector2.down).normalized;
            emitter.Fire(pos, dir, speed);
        }
    }
}
