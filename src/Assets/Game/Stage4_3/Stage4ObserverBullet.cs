/*
 * Moves a bullet in a straight line each frame and asks the field whether it has crossed the
 * circle boundary. On entering, it turns by the field's EnterTurnDeg, drops to insideSpeed and has
 * the field spawn one more bullet heading back the opposite way. While this component drives the
 * object, the EnemyBullet on the same object is disabled; resetting for the pool re-enables it.
 * Update does nothing until Initialize runs, and losing the field or leaving the screen returns
 * the object to the pool or destroys it.
 */
using UnityEngine;

/// <summary>
/// ObserverFieldが生成する弾。
/// - 生成時は一定方向へ直進
/// - 円内に入ったらEnterTurnDeg分方向転向＋減速し、逆向きに弾を1発生成
/// 画面外で消滅。
/// </summary>
[DisallowMultipleComponent]
public sealed class Stage4ObserverBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    /// <summary>
    /// Extra sprite angle, added after ApplyRotation aligns the sprite's local up with the travel
    /// direction.
    /// </summary>
    [SerializeField] private float rotationOffsetDeg;

    /// <summary>
    /// Viewport margin past the 0..1 range: 0.2 removes the bullet once it is 20% of the screen
    /// width or height beyond an edge; negative values count as 0.
    /// </summary>
    [SerializeField] private float outMargin = 0.2f;
    [SerializeField] private float insideSpeed = 1.0f;

    private Stage4ObserverField field;
    private BulletEmitter emitter;
    private EnemyBullet cachedEnemyBullet;
    private Camera cam;

    private Vector2 dir;
    private float speed;
    private bool inside;
    private bool initialized;

    public void Initialize(Stage4ObserverField observerField, BulletEmitter bulletEmitter, Vector2 initialDir, float initialSpeed, bool insideAtStart)
    {
        field = observerField;
        emitter = bulletEmitter;

        // A near-zero direction falls back to up, and speed is floored at 0.01, so an initialized
        // bullet always moves.
        dir = initialDir.sqrMagnitude > 0.0001f ? initialDir.normalized : Vector2.up;
        speed = Mathf.Max(0.01f, initialSpeed);
        inside = insideAtStart;
        initialized = true;

        if (cam == null) cam = Camera.main;
        if (cachedEnemyBullet == null) cachedEnemyBullet = GetComponent<EnemyBullet>();
        // Stops EnemyBullet from moving the object as well, so only this component steers it.
        if (cachedEnemyBullet != null) cachedEnemyBullet.enabled = false;

        // もし最初が内側なら、内側速度に寄せる
        if (inside)
            speed = Mathf.Max(0.01f, insideSpeed);

        ApplyRotation();
        // OnReturnedToPool leaves the component disabled, so a reused instance must switch itself
        // back on here.
        enabled = true;
    }

    private void OnEnable()
    {
        if (cam == null) cam = Camera.main;
        if (cachedEnemyBullet == null) cachedEnemyBullet = GetComponent<EnemyBullet>();
    }

    private void Update()
    {
        if (!initialized) return;
        if (field == null) { DespawnOrDestroy(); return; }

        float dt = Time.deltaTime;
        // While time is paused, both movement and the boundary test are skipped.
        if (dt <= 0f) return;

        transform.position += (Vector3)(dir * (speed * dt));

        // 境界判定（ヒステリシス）
        bool nowInside = field.IsInsideWithHysteresis(transform.position, inside);
        // Leaving the circle only updates the flag and the sprite angle; there is no turn, and the
        // speed stays at insideSpeed.
        if (nowInside != inside)
        {
            if (nowInside)
            {
                // 外→内：転向＋減速
                speed = Mathf.Max(0.01f, insideSpeed);
                // Positive degrees rotate counterclockwise about z, e.g. (1,0) turned by 45
                // becomes about (0.707,0.707).
                dir = Rotate(dir, field.EnterTurnDeg);

                // 侵入した瞬間、進行方向と逆向きに弾を1発生成する。
                Vector2 n = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
                // The new bullet starts flagged as inside, so it neither turns nor spawns until it
                // has left the circle and entered again.
                field.SpawnObserverBullet(transform.position, -n, speed, true);
            }

            inside = nowInside;
            ApplyRotation();
        }

        if (IsOutOfScreen())
            DespawnOrDestroy();
    }

    private static Vector2 Rotate(Vector2 v, float deg)
    {
        Vector3 r = Quaternion.Euler(0f, 0f, deg) * (Vector3)v;
        return new Vector2(r.x, r.y);
    }

    private void ApplyRotation()
    {
        if (dir.sqrMagnitude < 0.0001f) return;

        // Atan2 measures from +x, and 90 is subtracted because the sprite faces local up; a
        // direction of (0,1) gives 90-90 = 0.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    private bool IsOutOfScreen()
    {
        if (cam == null) cam = Camera.main;
        // Without any camera the bullet is never removed for being off screen.
        if (cam == null) return false;

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A negative z means the point is behind the camera, which counts as off screen.
        if (vp.z < 0f) return true;

        float m = Mathf.Max(0f, outMargin);
        return vp.x < -m || vp.x > 1f + m || vp.y < -m || vp.y > 1f + m;
    }

    private void DespawnOrDestroy()
    {
        var pooled = GetComponent<PooledObject>();
        // A PrefabKey of 0 means the object did not come from the pool, so it is destroyed
        // instead.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
            return;
        }

        Destroy(gameObject);
    }

    public void OnReturnedToPool()
    {
        ResetForPoolReuse();
        enabled = false;
    }

    private void OnDisable()
    {
        ResetForPoolReuse();
    }

    private void ResetForPoolReuse()
    {
        initialized = false;
        field = null;
        emitter = null;
        dir = Vector2.up;
        speed = 0f;

        if (cachedEnemyBullet == null)
            cachedEnemyBullet = GetComponent<EnemyBullet>();

        if (cachedEnemyBullet != null)
            cachedEnemyBullet.enabled = true;
    }
}
