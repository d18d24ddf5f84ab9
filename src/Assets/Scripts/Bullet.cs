/*
 * Moves a player shot straight along moveDir each frame. On a trigger contact it deals power
 * damage to a boss, through its hitbox or its health, or to a regular enemy. OnEnable resets the
 * direction to up, so a direction set by ConfigureStraight before enabling is overwritten.
 * RuntimeRegistry registration follows enable and disable. Shots carrying a BombBulletEraser stay
 * alive on hit and spawn no hit puff. Other shots are despawned or destroyed on their first hit or
 * when they leave the screen.
 */
using UnityEngine;

public class Bullet : MonoBehaviour
{
    public float speed = 12f;
    public int power = 5;

    /// <summary>
    /// Static and shared by every bullet: at most one boss hit puff per 0.05 s across all shots, so
    /// a dense stream of hits does not spawn a puff each.
    /// </summary>
    private const float BossHitPuffMinInterval = 0.05f;
    private static float s_NextBossHitPuffTime;

    private Camera cam;
    private PooledObject pooled;
    private float outMargin = 0.6f;
    private Vector3 moveDir = Vector3.up;

    private void Update()
    {
        transform.position += moveDir * speed * Time.deltaTime;

        if (IsOutOfScreen())
        {
            DespawnOrDestroy();
        }
    }

    private void OnEnable()
    {
        moveDir = Vector3.up;

        if (pooled == null)
        {
            pooled = GetComponent<PooledObject>();
        }

        RuntimeRegistry.Register(this);
    }

    private void OnDisable()
    {
        RuntimeRegistry.Unregister(this);
    }

    public void ConfigureStraight(float newSpeed, Vector2 dir)
    {
        speed = newSpeed;
        // A zero-length direction falls back to up; the speed is taken as given.
        moveDir = dir.sqrMagnitude > 0.0001f ? new Vector3(dir.x, dir.y, 0f).normalized : Vector3.up;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        bool isBomb = GetComponent<BombBulletEraser>() != null;

        // A BossHitbox is accepted on the hit collider itself or on any parent.
        var bossHitbox = other.GetComponent<BossHitbox>();
        if (bossHitbox == null)
        {
            bossHitbox = other.GetComponentInParent<BossHitbox>();
        }

        if (bossHitbox != null)
        {
            // The BossHealth is looked up from the hitbox's parents, not from the collider, and
            // passed with the hitbox so damage routes through it.
            var bossFromHitbox = bossHitbox.GetComponentInParent<BossHealth>();
            HandleBossHit(bossFromHitbox, bossHitbox, other, isBomb);

            if (!isBomb)
            {
                DespawnOrDestroy();
            }

            return;
        }

        // Colliders with no hitbox that sit under a BossHealth still damage the boss directly.
        var bossHealth = other.GetComponentInParent<BossHealth>();

        if (bossHealth != null)
        {
            HandleBossHit(bossHealth, null, other, isBomb);

            if (!isBomb)
            {
                DespawnOrDestroy();
            }

            return;
        }

        // Regular enemies are matched only on the collider itself, not on its parents.
        EnemyBase enemy = other.GetComponent<EnemyBase>();

        if (enemy != null)
        {
            enemy.Damage(power);
            TrySpawnHitPuff(other, false);

            if (!isBomb)
            {
                DespawnOrDestroy();
            }
        }
    }

    private void HandleBossHit(BossHealth bossHealth, BossHitbox bossHitbox, Collider2D other, bool isBomb)
    {
        if (bossHealth == null)
        {
            return;
        }

        // Blocked damage plays guard feedback instead, and no puff is spawned.
        if (BossGuardFeedback.IsDamageBlocked(bossHealth, isBomb))
        {
            BossGuardFeedback.TryPlayGuard(bossHealth, isBomb);
            return;
        }

        if (bossHitbox != null)
        {
            bossHitbox.ApplyDamage(power);
        }
        else
        {
            bossHealth.Damage(power);
        }

        TrySpawnHitPuff(other, true);
    }

    private void TrySpawnHitPuff(Collider2D other, bool isBoss)
    {
        if (other == null)
        {
            return;
        }

        if (GetComponent<BombBulletEraser>() != null)
        {
            return;
        }

        if (isBoss)
        {
            if (Time.time < s_NextBossHitPuffTime)
            {
                return;
            }

            // A hit at 10.00 s sets the next allowed puff to 10.05 s; boss hits before then still
            // deal damage but show no puff.
            s_NextBossHitPuffTime = Time.time + BossHitPuffMinInterval;
        }

        // The puff appears at the point on the target collider nearest the shot.
        Vector3 point = other.ClosestPoint(transform.position);
        HitPuffFxRuntime.SpawnPlayAt(point, null);
    }

    private void DespawnOrDestroy()
    {
        // A PrefabKey of 0 marks an instance not taken from the pool, so it is destroyed instead.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
            return;
        }

        Destroy(gameObject);
    }

    private bool IsOutOfScreen()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        // Without any camera the shot is never treated as off screen.
        if (cam == null)
        {
            return false;
        }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        if (vp.z < 0)
        {
            return true;
        }

        return vp.x < -outMargin
            || vp.x > 1f + outMargin
            || vp.y < -outMargin
            || vp.y > 1f + outMargin;
    }
}
