/*
 * Moves a bullet in a straight line while its speed decays exponentially toward a floor, and
 * removes it once it leaves the camera view plus a margin. Initialize sets the direction, speeds
 * and sprite rotation, and Update then applies decay and movement each frame. While this component
 * is enabled it switches off any EnemyBullet on the same object. On disable or return to the pool
 * it turns that EnemyBullet back on.
 */
using UnityEngine;

/// <summary>
/// Prefab: 直進しつつ、時間経過で速度を指数的に減速させる弾。
/// 共通EnemyBulletが付いていたらenabled=falseにして自前更新へ切り替え。
/// </summary>
public sealed class BossDeceleratingBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    [SerializeField] private float outMargin = 0.6f;

    [SerializeField] private float rotationOffsetDeg = 0f;

    private Vector2 dir = Vector2.down;
    private float speed;
    private float minSpeed;
    private float decayPerSecond;

    private Camera cam;

    private EnemyBullet cachedEnemyBullet;

    public void Initialize(Vector2 direction, float initialSpeed, float speedDecayPerSecond, float minSpeedClamp)
    {
        // A near-zero direction falls back to straight down, so normalizing never yields a zero
        // vector.
        if (direction.sqrMagnitude < 0.0001f) direction = Vector2.down;
        dir = direction.normalized;
        speed = Mathf.Max(0f, initialSpeed);
        minSpeed = Mathf.Max(0f, minSpeedClamp);
        decayPerSecond = Mathf.Max(0f, speedDecayPerSecond);

        if (cam == null) cam = Camera.main;
        ApplyRotation();
    }

    private void Awake()
    {
        cam = Camera.main;
    }

    private void OnEnable()
    {
        if (cachedEnemyBullet == null)
        {
            cachedEnemyBullet = GetComponent<EnemyBullet>();
        }

        if (cachedEnemyBullet != null)
        {
            cachedEnemyBullet.enabled = false;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        // 減速量を計算して速度を減らしつつ移動
        if (decayPerSecond > 0f && speed > minSpeed)
        {
            // Multiplying by exp(-k·dt) keeps the decay independent of frame rate; for example
            // speed 10, k 2 and dt 0.5 give 10·e^-1 ≈ 3.68.
            speed = speed * Mathf.Exp(-decayPerSecond * dt);
            if (speed < minSpeed) speed = minSpeed;
        }
        else if (speed < minSpeed)
        {
            // This covers a speed that starts below the floor, including when decay is zero.
            speed = minSpeed;
        }

        transform.position += (Vector3)(dir * speed * dt);

        if (IsOutOfScreen())
        {
            DespawnOrDestroy();
        }
    }

    private bool IsOutOfScreen()
    {
        if (cam == null) cam = Camera.main;
        if (cam == null) return false;

        float margin = Mathf.Max(0f, outMargin);

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A negative z is behind the camera, so it counts as off screen.
        if (vp.z < 0f) return true;

        // The margin is in viewport units, so the default 0.6 allows 60% of the screen size beyond
        // each edge.
        return vp.x < -margin || vp.x > 1f + margin || vp.y < -margin || vp.y > 1f + margin;
    }

    private void DespawnOrDestroy()
    {
        var pooled = GetComponent<PooledObject>();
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
        // 上向き(0,1)で angle=0 になるように補正。
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    public void OnReturnedToPool()
    {
        if (cachedEnemyBullet == null)
        {
            cachedEnemyBullet = GetComponent<EnemyBullet>();
        }

        if (cachedEnemyBullet != null)
        {
            // This hands movement back to EnemyBullet and stops this component's own Update.
            cachedEnemyBullet.enabled = true;
        }

        enabled = false;
    }

    private void OnDisable()
    {
        // プール側の再利用でOnReturnedToPool未呼び出しのとき用
        if (cachedEnemyBullet == null)
        {
            cachedEnemyBullet = GetComponent<EnemyBullet>();
        }

        if (cachedEnemyBullet != null)
        {
            cachedEnemyBullet.enabled = true;
        }

        enabled = false;
    }
}
