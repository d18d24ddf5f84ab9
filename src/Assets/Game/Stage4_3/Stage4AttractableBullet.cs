/*
 * Moves a bullet in a straight line. Once attraction is switched on, it steers the bullet toward a
 * fixed world point until the bullet comes within the kill radius or leaves the camera view, then
 * despawns it. Initialize must be called first, because Update does nothing until it runs.
 * Initialize turns off the object's EnemyBullet component. ResetForPoolReuse, which runs on
 * disable and on return to the pool, turns it back on and clears all motion state. Attraction
 * works in two modes: accelerating under a speed cap, or moving at a fixed pull speed.
 */
using UnityEngine;

/// <summary>
/// 生成時は通常の直進弾として扱える（EnemyBulletは無効化しておく）。
/// SetAttraction(true) で「操作キャラ（targetWorldPos）」へ加速しながら近づき、
/// killRadius 以内に来たら消滅させる。
/// 画面外で消滅。
/// </summary>
[DisallowMultipleComponent]
public sealed class Stage4AttractableBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    /// <summary>
    /// Extra degrees added to the facing angle. With 0, the sprite's local up axis points along the
    /// velocity.
    /// </summary>
    [SerializeField] private float rotationOffsetDeg;

    /// <summary>
    /// Margin in viewport units beyond the 0..1 range; 0.6 allows 60% of the view's width or height
    /// past each edge.
    /// </summary>
    [SerializeField] private float outMargin = 0.6f;

    private Vector2 velocity;
    private Camera cam;
    private EnemyBullet cachedEnemyBullet;

    private bool attracting;
    private Vector3 attractTarget;
    private float attractAccel;
    private float attractMaxSpeed;
    /// <summary>
    /// When above zero, velocity is replaced each frame by this speed toward the target, and accel
    /// and max speed are ignored.
    /// </summary>
    private float attractPullSpeed;
    private float killRadius;

    private bool initialized;
    public bool IsInitialized => initialized;

    public void Initialize(Vector2 initialVelocity)
    {
        velocity = initialVelocity;
        attracting = false;
        initialized = true;

        if (cam == null) cam = Camera.main;

        ApplyRotation();

        if (cachedEnemyBullet == null)
            cachedEnemyBullet = GetComponent<EnemyBullet>();

        if (cachedEnemyBullet != null)
            cachedEnemyBullet.enabled = false;

        enabled = true;
    }

    public void SetAttraction(bool active, Vector3 targetWorldPos, float accel, float maxSpeed, float killRadiusWorld)
    {
        attracting = active;
        attractTarget = targetWorldPos;
        attractAccel = Mathf.Max(0f, accel);
        attractMaxSpeed = Mathf.Max(0.01f, maxSpeed);
        // With zero accel, maxSpeed becomes a constant pull speed; e.g. accel 0 and maxSpeed 5
        // move the bullet at 5 units/s straight at the target. With positive accel, a pull speed
        // of 0 selects the accelerating mode.
        attractPullSpeed = (attractAccel <= 0f) ? Mathf.Max(0f, maxSpeed) : 0f;
        killRadius = Mathf.Max(0.01f, killRadiusWorld);
    }

    /// <summary>
    /// 加速・最大速度で追いつき戦になってしまうため、
    /// 「毎フレーム固定速度で近づく」モード。
    /// </summary>
    public void SetAttractionConstantSpeed(bool active, Vector3 targetWorldPos, float pullSpeedUnitsPerSec, float killRadiusWorld)
    {
        attracting = active;
        attractTarget = targetWorldPos;
        attractAccel = 0f;
        attractMaxSpeed = 0f;
        attractPullSpeed = Mathf.Max(0f, pullSpeedUnitsPerSec);
        killRadius = Mathf.Max(0.01f, killRadiusWorld);
    }

    private void OnEnable()
    {
        if (cam == null) cam = Camera.main;
        if (cachedEnemyBullet == null) cachedEnemyBullet = GetComponent<EnemyBullet>();
    }

    private void Update()
    {
        if (!initialized) return;
        float dt = Time.deltaTime;
        // Zero delta time (e.g. timeScale 0) skips moving, despawning and the off-screen check.
        if (dt <= 0f) return;

        if (attracting)
        {
            Vector3 pos = transform.position;
            Vector3 delta = attractTarget - pos;

            float sqr = delta.sqrMagnitude;
            // Squared distances avoid a square root. Because killRadius is at least 0.01 after
            // either setter, reaching the target always despawns.
            if (sqr <= killRadius * killRadius)
            {
                DespawnOrDestroy();
                return;
            }

            // A near-zero offset gives no direction instead of normalizing a tiny vector.
            Vector2 dir = sqr > 0.0001f ? new Vector2(delta.x, delta.y).normalized : Vector2.zero;
            if (attractPullSpeed > 0f)
            {
                velocity = dir * attractPullSpeed;
            }
            else
            {
                // Example: accel 10 and dt 0.02 add 0.2 units/s toward the target. The cap below
                // rescales the speed to the maximum while keeping its direction.
                velocity += dir * (attractAccel * dt);

                float speed = velocity.magnitude;
                if (speed > attractMaxSpeed)
                    velocity = velocity / speed * attractMaxSpeed;
            }
        }

        // Only x and y change; z stays as it was.
        transform.position += (Vector3)(velocity * dt);
        ApplyRotation();

        if (IsOutOfScreen())
            DespawnOrDestroy();
    }

    private bool IsOutOfScreen()
    {
        if (cam == null) cam = Camera.main;
        if (cam == null) return false;

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A point behind the camera counts as off screen.
        if (vp.z < 0f) return true;

        float m = Mathf.Max(0f, outMargin);
        return vp.x < -m || vp.x > 1f + m || vp.y < -m || vp.y > 1f + m;
    }

    private void DespawnOrDestroy()
    {
        GameObjectPool.DespawnOrDestroy(gameObject);
    }

    public void OnReturnedToPool()
    {
        ResetForPoolReuse();
        // Stays disabled so Update cannot run until Initialize enables the component again.
        enabled = false;
    }

    private void ApplyRotation()
    {
        // Keeps the previous rotation when nearly stopped, since the direction would be undefined.
        if (velocity.sqrMagnitude < 0.0001f) return;

        Vector2 dir = velocity.normalized;
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    private void OnDisable()
    {
        ResetForPoolReuse();
    }

    private void ResetForPoolReuse()
    {
        initialized = false;
        attracting = false;
        attractAccel = 0f;
        attractMaxSpeed = 0f;
        attractPullSpeed = 0f;
        killRadius = 0f;
        velocity = Vector2.zero;

        if (cachedEnemyBullet == null)
            cachedEnemyBullet = GetComponent<EnemyBullet>();

        // Turns back on the EnemyBullet that Initialize disabled.
        if (cachedEnemyBullet != null)
            cachedEnemyBullet.enabled = true;
    }
}
