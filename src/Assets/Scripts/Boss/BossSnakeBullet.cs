/*
 * Moves a bullet along a straight line from startPos with a sine sway at right angles to it.
 * Position is computed in closed form from elapsed time t, not accumulated step by step.
 * Initialize normalizes the direction, derives the side axis and angular frequency, resets t and
 * places the bullet. Update advances t, recomputes the position and faces the sprite along the
 * curve using the derivative from InstantVelocity. OnReturnedToPool, OnDisable and
 * DespawnOrDestroy each turn the attached EnemyBullet back on.
 */
using UnityEngine;

/// <summary>
/// ボス用の蛇行弾の本体。
/// 親に固定せず単体で「直線進行 + 左右に正弦揺れ」を行う。
/// 速度ベクトルから弾の向きを決める（曲線なら向きも曲線に追従する）。
/// </summary>
public sealed class BossSnakeBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    /// <summary>
    /// Extra degrees added after the -90 turn in ApplyRotation.
    /// </summary>
    [SerializeField] private float rotationOffsetDeg = 0f;
    /// <summary>
    /// Viewport margin; 0.6 allows 60% of a screen past an edge before removal.
    /// </summary>
    [SerializeField] private float outMargin = 0.6f;

    private Vector3 startPos;
    private Vector2 forwardDir;       // 単位ベクトル
    private Vector2 sideDir;          // forwardDir に垂直
    private float forwardSpeed;
    private float amplitude;
    private float omega;              // angular frequency (rad/s)
    private float phase;
    /// <summary>
    /// Seconds since Initialize; position depends only on this, so uneven frame times do not add
    /// drift.
    /// </summary>
    private float t;

    private Camera cam;
    private EnemyBullet cachedEnemyBullet;

    public void Initialize(
        Vector3 startPos,
        Vector2 forwardDir,
        float forwardSpeed,
        float amplitude,
        float frequencyHz,
        float phaseRad)
    {
        this.startPos = startPos;

        // A zero-length direction falls back to straight down.
        if (forwardDir.sqrMagnitude < 0.0001f)
        {
            forwardDir = Vector2.down;
        }

        this.forwardDir = forwardDir.normalized;
        // Side is forward rotated 90 degrees counterclockwise; for forward (0,-1) it is (1,0), so
        // with phase 0 and positive amplitude the bullet first sways toward +x.
        this.sideDir = new Vector2(-this.forwardDir.y, this.forwardDir.x);
        // Forward speed is floored at 0.01 so the bullet always advances. Amplitude is not
        // clamped, and a negative value mirrors the sway.
        this.forwardSpeed = Mathf.Max(0.01f, forwardSpeed);
        this.amplitude = amplitude;
        // Converts Hz to rad/s: 2 Hz gives about 12.57. A negative frequency clamps to 0, which
        // holds the side offset at amplitude * sin(phase).
        this.omega = Mathf.Max(0.0f, frequencyHz) * Mathf.PI * 2.0f;
        this.phase = phaseRad;
        this.t = 0.0f;

        if (cam == null)
        {
            cam = Camera.main;
        }

        // 初期フレームの位置を反映
        transform.position = startPos;
        // Faces the sprite along the t = 0 velocity before the first Update.
        ApplyRotation(InstantVelocity(0.0f));
    }

    private void OnEnable()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cachedEnemyBullet == null)
        {
            // The EnemyBullet lookup is cached once and reused by the re-enable paths below.
            cachedEnemyBullet = GetComponent<EnemyBullet>();
        }
    }

    public void OnReturnedToPool()
    {
        // プール復帰でEnemyBulletが無効化されると当たり判定が消えるため復帰させる。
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

    private void OnDisable()
    {
        // EnemyBulletが無効のまま残って当たり判定が付かない事故を防ぐ。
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

    private void Update()
    {
        float dt = Time.deltaTime;
        t += dt;

        // 直線 (= forwardSpeed * t) と 正弦揺れ (= amplitude * sin(omega*t + phase)) を合成
        float forwardOffset = forwardSpeed * t;
        // With amplitude 0.5, phase 0, 1 Hz (omega 2π) and t 0.25, sin(π/2) = 1, giving a side
        // offset of 0.5.
        float sideOffset = amplitude * Mathf.Sin((omega * t) + phase);

        transform.position = startPos
            + ((Vector3)(forwardDir * forwardOffset))
            + ((Vector3)(sideDir * sideOffset));

        // 位置の時間微分を速度ベクトルとして使い、軌道の接線方向を向かせる
        //   v = forwardSpeed*fwd + (amplitude * omega * cos(omega*t + phase)) * side
        Vector2 instantVelocity = InstantVelocity(t);

        ApplyRotation(instantVelocity);

        if (IsOutOfScreen())
        {
            DespawnOrDestroy();
        }
    }

    private Vector2 InstantVelocity(float time)
    {
        // The side speed is the time derivative of the side offset, amplitude * omega *
        // cos(omega*t + phase); it peaks where the offset crosses zero.
        float sideVelocity = amplitude * omega * Mathf.Cos((omega * time) + phase);
        return (forwardDir * forwardSpeed) + (sideDir * sideVelocity);
    }

    private bool IsOutOfScreen()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cam == null)
        {
            return false;
        }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A negative viewport z means the point is behind the camera, which counts as off screen.
        if (vp.z < 0)
        {
            return true;
        }

        return vp.x < -outMargin
            || vp.x > 1.0f + outMargin
            || vp.y < -outMargin
            || vp.y > 1.0f + outMargin;
    }

    private void DespawnOrDestroy()
    {
        if (cachedEnemyBullet == null)
        {
            cachedEnemyBullet = GetComponent<EnemyBullet>();
        }
        if (cachedEnemyBullet != null)
        {
            // EnemyBullet is switched on before leaving, so a reused instance starts with its hit
            // detection active.
            cachedEnemyBullet.enabled = true;
        }

        var pooled = GetComponent<PooledObject>();
        // A PrefabKey of 0 marks an instance not taken from the pool, so it is destroyed instead.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
            return;
        }

        Destroy(gameObject);
    }

    private void ApplyRotation(Vector2 v)
    {
        if (v.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // Subtracting 90 turns local up toward the velocity, because Atan2 measures from +x.
        float angleDeg = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg - 90.0f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0, 0, angleDeg);
    }
}
