/*
 * Runs a generic enemy every frame. It moves the enemy down unless an IEnemyMovement component is
 * present, removes it below y = -6 when no EnemyOffscreenDestroy is attached, and fires on a
 * countdown timer. Shots go through the assigned EnemyShotPattern, which gets the player transform
 * and can call back into Emit, or else straight down through Emit. The Override methods let spawn
 * code replace HP, score, interval and bullet speed. Damage reports each hit, and at zero HP it
 * adds score once and returns the object to the pool.
 */
using System;
using UnityEngine;

/// <summary>
/// 일반 적 공통 베이스: 이동/체력/사망 점수/탄 발사를 담당.
/// </summary>
public class EnemyBase : MonoBehaviour
{
    [Header("Status")]
    public int maxHp;
    public float moveSpeed;

    [Header("Shot")]
    public GameObject enemyBulletPrefab;
    public float shotInterval;
    public float bulletSpeed;
    [SerializeField] private EnemyShotPattern shotPattern;

    // Score
    [Header("Score")]
    [SerializeField] private int scoreOnKill = 100;
    /// <summary>
    /// HP is reset from maxHp in Awake and in each OnEnable, so a pooled enemy starts again at full
    /// health.
    /// </summary>
    private int _hp;
    /// <summary>
    /// Seconds until the next shot. It counts down by deltaTime and is refilled to shotInterval
    /// after each shot.
    /// </summary>
    private float _shotTimer;
    private bool _shootingEnabled = true;
    /// <summary>
    /// When this is set, Emit ignores the speed passed by a pattern and uses bulletSpeed instead.
    /// </summary>
    private bool _bulletSpeedOverridden;
    /// <summary>
    /// Makes extra hits that arrive after death do nothing, so score and despawn happen only once.
    /// </summary>
    private bool _dead;
    private Transform _cachedPlayerTransform;
    /// <summary>
    /// Raised with (HP before, HP after) on every hit that is not ignored, including the killing
    /// one.
    /// </summary>
    public event Action<int, int> DamageTaken;

    void Awake()
    {
        _hp = maxHp;
    }

    void OnEnable()
    {
        _hp = maxHp;
        _dead = false;
        _cachedPlayerTransform = null;
        RuntimeRegistry.Register(this);
    }

    void OnDisable()
    {
        RuntimeRegistry.Unregister(this);
    }

    void OnDestroy()
    {
        RuntimeRegistry.Unregister(this);
    }

    void Update()
    {
        // 기본적으로 내려오되, 고급 이동기믹을 만들기 쉽도록 interface를 활용.
        // CSV의 moveType으로 고급 기믹을 주입했다면(EnemyMoveToPointStopAttackExit),
        // base는 movement를 건드리지 않는다.
        if (GetComponent<IEnemyMovement>() == null)
        {
            transform.Translate(Vector3.down * moveSpeed * Time.deltaTime);
        }

        // 화면 밖 정리는 "offscreen 판단" 컴포넌트에게 위임(EnemyOffscreenDestroy).
        // (base는 최소한의 폴백만 유지)
        if (GetComponent<EnemyOffscreenDestroy>() == null && transform.position.y < -6f)
        {
            GameObjectPool.DespawnOrDestroy(gameObject);
            return;
        }
        HandleShot();
    }

    void HandleShot()
    {
        if (enemyBulletPrefab == null)
        {
            return;
        }

        if (!_shootingEnabled)
        {
            return;
        }

        _shotTimer -= Time.deltaTime;
        if (_shotTimer <= 0f)
        {
            if (shotPattern != null)
            {
                if (_cachedPlayerTransform == null || !_cachedPlayerTransform.gameObject.activeInHierarchy)
                {
                    // The player is searched for only when the cache is missing or inactive. The
                    // result is null if no PlayerHealth exists.
                    _cachedPlayerTransform = FindFirstObjectByType<PlayerHealth>()?.transform;
                }
                shotPattern.Fire(this, transform, _cachedPlayerTransform);
            }
            else
            {
                Emit(transform.position, Vector2.down, bulletSpeed);
            }
            // For example, with shotInterval 0.5 the enemy fires, the timer becomes 0.5, and it
            // fires again about half a second later.
            _shotTimer = shotInterval;
        }
    }

    public void SetShotPattern(EnemyShotPattern pattern)
    {
        shotPattern = pattern;
    }

    public void OverrideMaxHp(int hp)
    {
        maxHp = Mathf.Max(1, hp);
        _hp = maxHp;
    }

    public void OverrideScoreOnKill(int score)
    {
        scoreOnKill = Mathf.Max(0, score);
    }

    public void OverrideShotInterval(float intervalSeconds)
    {
        shotInterval = Mathf.Max(0.01f, intervalSeconds);
        // Lets a shorter interval take effect at once. For example, with the timer at 3 and a new
        // interval of 0.5, the timer becomes 0.5.
        _shotTimer = Mathf.Min(_shotTimer, shotInterval);
    }

    public void OverrideBulletSpeed(float speed)
    {
        bulletSpeed = Mathf.Max(0.01f, speed);
        _bulletSpeedOverridden = true;
    }

    public void DisableShooting()
    {
        shotPattern = null;
        enemyBulletPrefab = null;
        // Once the prefab is null, both HandleShot and Emit return early, so no more bullets
        // spawn.
        _shotTimer = 999999f;
    }

    public void SetShootingEnabled(bool enabled, bool resetCooldown = true)
    {
        _shootingEnabled = enabled;
        if (enabled && resetCooldown)
        {
            // A zero timer makes the next Update fire at once.
            _shotTimer = 0f;
        }
    }

    public void Emit(Vector3 position, Vector2 dir, float speed)
    {
        if (enemyBulletPrefab == null)
        {
            return;
        }

        GameObject go = GameObjectPool.Spawn(enemyBulletPrefab, position, Quaternion.identity);
        if (go == null)
        {
            return;
        }
        var enemyBullet = go.GetComponent<EnemyBullet>();
        if (enemyBullet != null)
        {
            enemyBullet.enabled = true;
            float applied = _bulletSpeedOverridden ? bulletSpeed : speed;
            enemyBullet.Init(dir, applied);
        }
    }

    public void Damage(int value)
    {
        if (_dead)
        {
            return;
        }

        int previousHp = _hp;
        _hp -= value;
        DamageTaken?.Invoke(previousHp, _hp);

        if (_hp <= 0)
        {
            _dead = true;
            GameSession.AddScore(scoreOnKill);
            SfxRuntime.PlayEnemyDeath();
            GameObjectPool.DespawnOrDestroy(gameObject);
        }
    }
}
