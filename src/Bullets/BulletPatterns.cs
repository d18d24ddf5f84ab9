/*
 * Defines shot patterns as ScriptableObject assets that keep no per-emitter state. Each Tick
 * receives a PatternState by ref and counts its cooldown down by frame time. When the cooldown
 * reaches zero or below, Tick resets it to interval and fires through the emitter. ResetState
 * zeroes the fields, so a fresh pattern fires on its first Tick. Fan fires a spread around
 * straight down, Aim3Way fires three shots centered on the player, and Spiral fires one shot per
 * interval at a steadily turning angle.
 */
using UnityEngine;

public abstract class BulletPattern : ScriptableObject
{
    public abstract void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state);

    public virtual void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        state.phaseElapsed = 0f;
    }
}

[CreateAssetMenu(menuName = "Bullets/Patterns/Fan")]
public class FanPattern : BulletPattern
{
    public float interval = 0.35f;
    public int count = 7;
    public float angleRange = 70f;
    public float bulletSpeed = 3f;

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        state.cooldown -= Time.deltaTime;

        if (state.cooldown > 0f)
        {
            return;
        }

        // The cooldown is set to interval rather than added to, so any overshoot is dropped and at
        // most one volley fires per Tick.
        state.cooldown = interval;

        float startAngle = -angleRange * 0.5f;
        // Spaces the shots evenly across angleRange: 7 shots over 70 degrees gives a step of about
        // 11.67, for angles from -35 to 35. A count of 0 or less fires nothing.
        float step = (count <= 1) ? 0f : angleRange / (count - 1);

        for (int i = 0; i < count; i++)
        {
            float angle = startAngle + step * i;
            // Rotates straight down about z by the angle; positive angles turn counterclockwise.
            Vector2 dir = (Vector2)(Quaternion.Euler(0, 0, angle) * Vector2.down).normalized;

            emitter.Fire(origin.position, dir, bulletSpeed);
        }
    }
}

[CreateAssetMenu(menuName = "Bullets/Patterns/Aim3Way")]
public class Aim3WayPattern : BulletPattern
{
    public float interval = 0.6f;
    public float spread = 12f;
    public float bulletSpeed = 6.5f;

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        state.cooldown -= Time.deltaTime;

        if (state.cooldown > 0f)
        {
            return;
        }

        state.cooldown = interval;

        // player が未設定または非アクティブなら、シーンから探し直す。
        if (player == null || !player.gameObject.activeInHierarchy)
        {
            // The scene search runs only on ticks that fire, not every frame.
            var ph = FindFirstObjectByType<PlayerHealth>();
            player = ph != null ? ph.transform : null;
        }

        if (player == null)
        {
            return;
        }

        Vector2 center = (player.position - origin.position).normalized;
        // The left shot turns +spread degrees counterclockwise from the aim line, and the right
        // shot turns the same amount clockwise.
        Vector2 leftDir = (Vector2)(Quaternion.Euler(0, 0, spread) * center).normalized;
        Vector2 rightDir = (Vector2)(Quaternion.Euler(0, 0, -spread) * center).normalized;

        emitter.Fire(origin.position, center, bulletSpeed);
        emitter.Fire(origin.position, leftDir, bulletSpeed);
        emitter.Fire(origin.position, rightDir, bulletSpeed);
    }
}

[CreateAssetMenu(menuName = "Bullets/Patterns/Spiral")]
public class SpiralPattern : BulletPattern
{
    public float interval = 0.08f;
    public float rotateSpeed = 120f;
    public float bulletSpeed = 5.5f;

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        state.cooldown -= Time.deltaTime;

        if (state.cooldown > 0f)
        {
            return;
        }

        state.cooldown = interval;
        // Each shot turns by rotateSpeed * interval: 120 deg/s times 0.08 s is 9.6 degrees. The
        // first shot is already one step past 0.
        state.angle += rotateSpeed * interval;

        Vector2 dir = (Vector2)(Quaternion.Euler(0, 0, state.angle) * Vector2.down).normalized;

        emitter.Fire(origin.position, dir, bulletSpeed);
    }
}
