/*
 * Each time the cooldown in the shared PatternState runs out, fires a fan of bullets centred on
 * the player, or straight down when no active player is far enough from the origin. Only the
 * bullet at a zero offset is fired as a plain shot. Every other bullet gets a
 * Stage1_2_SpellBounceBullet, which moves it in place of its EnemyBullet component.
 */
using UnityEngine;
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra1_1 Slime Bomb")]
public sealed class Extra1_1_SpellPattern : BulletPattern
{
    [Header("Timing")]
    [Tooltip("扇1回分の間隔（秒）。Stage1_2_NonSpellPattern の interval に相当")]
    public float interval = 0.5f;

    [Header("Fan（Stage1_2_NonSpellPattern と同じ）")]
    public int count = 7;
    public float angleRange = 80f;
    public float bulletSpeed = 2f;

    private const float AimAngleEpsilonDeg = 0.001f;

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f) return;

        state.cooldown = Mathf.Max(0.01f, interval);

        int n = Mathf.Max(1, count);
        float start = -angleRange * 0.5f;
        float step = (n <= 1) ? 0f : angleRange / (n - 1);

        Vector2 toPlayer = Vector2.down;
        if (player != null && player.gameObject.activeInHierarchy)
        {
            Vector2 d = (Vector2)(player.position - origin.position);
            if (d.sqrMagnitude > 1e-4f)
                toPlayer = d.normalized;
        }

        float speed = Mathf.Max(0.01f, bulletSpeed);
        Vector3 spawn = origin.position;

        for (int i = 0; i < n; i++)
        {
            float a = start + step * i;
            Vector2 dir = (Quaternion.Euler(0, 0, a) * toPlayer).normalized;
            // Floating-point steps rarely land exactly on zero, so the epsilon catches the middle
            // bullet. With 7 bullets over 80 degrees, -40 + 13.33 × 3 ≈ 0 picks index 3, while an
            // even count has no middle bullet and every shot bounces.
            if (Mathf.Abs(a) < AimAngleEpsilonDeg)
                emitter.Fire(spawn, dir, speed);
            else
                AttachStageSpecificBounce(emitter.FireBullet(spawn, dir, speed), dir, speed);
        }
    }

    private static void AttachStageSpecificBounce(EnemyBullet bullet, Vector2 initialDir, float initialSpeed)
    {
        if (bullet == null) return;
        // The EnemyBullet component is switched off so that only the bounce component moves the
        // object. An existing bounce component is reused, so repeated calls never add a second
        // one.
        bullet.enabled = false;
        var b = bullet.gameObject.GetComponent<Stage1_2_SpellBounceBullet>();
        if (b == null)
            b = bullet.gameObject.AddComponent<Stage1_2_SpellBounceBullet>();
        b.enabled = true;
        b.Initialize(initialDir, initialSpeed);
    }
}
