/*
 * Moves a bullet each frame using its own velocity and adds downward acceleration, then turns it
 * to face its direction of travel. It removes the bullet once it is past a margin outside the
 * camera's viewport. Initialize sets velocity and gravity; OnReturnedToPool disables this
 * behaviour and re-enables EnemyBullet.
 */
using UnityEngine;

/// <summary>
/// Prefab: 初速を与え、下方向に重力加速する弾。
/// 重力加速後も「進行方向を向く」ように回転を更新する。
/// </summary>
public sealed class BossGravityBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    [SerializeField] private float outMargin = 0.6f;

    [SerializeField] private float rotationOffsetDeg = 0f;

    private Vector2 velocity;

    private float gravityY;

    private Camera cam;

    public void Initialize(Vector2 initialVelocity, float gravityYDown)
    {
        velocity = initialVelocity;
        // Negative input is clamped to 0, so the bullet can never be pushed upward.
        gravityY = Mathf.Max(0f, gravityYDown);

        if (cam == null) cam = Camera.main;
        ApplyRotation();
    }

    public void OnReturnedToPool()
    {
        // Disabling stops Update from moving a pooled bullet until the bullet is set up again.
        enabled = false;

        var enemyBullet = GetComponent<EnemyBullet>();
        if (enemyBullet != null)
        {
            enemyBullet.enabled = true;
        }
    }

    private void OnEnable()
    {
        if (cam == null) cam = Camera.main;
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        // 重力加速（Unity 2D座標なので -Y 方向へ加速）
        velocity += Vector2.down * gravityY * dt;
        transform.position += (Vector3)(velocity * dt);

        ApplyRotation();

        if (IsOutOfScreen())
        {
            DespawnOrDestroy();
        }
    }

    private bool IsOutOfScreen()
    {
        if (cam == null) cam = Camera.main;
        if (cam == null) return false;

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A point behind the camera counts as off screen.
        if (vp.z < 0f) return true;

        // The margin is in viewport units; with 0.6 a bullet is removed only past x < -0.6 or x >
        // 1.6, and likewise for y.
        return vp.x < -outMargin || vp.x > 1f + outMargin || vp.y < -outMargin || vp.y > 1f + outMargin;
    }

    private void DespawnOrDestroy()
    {
        var pooled = GetComponent<PooledObject>();
        // Only objects with a nonzero pool key go back to the pool; all others are destroyed.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void ApplyRotation()
    {
        if (velocity.sqrMagnitude < 0.0001f) return;

        Vector2 v = velocity.normalized;
        // Subtracting 90 makes the sprite's up axis follow the velocity. For example, falling
        // straight down gives -90 - 90 = -180.
        float angle = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg - 90f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }
}
