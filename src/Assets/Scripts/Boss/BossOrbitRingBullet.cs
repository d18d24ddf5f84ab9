/*
 * Moves a bullet on a spiral around a fixed center. Each frame the radius grows by radialSpeed
 * until it reaches maxRadius, and the angle advances by tangentialSpeed divided by the radius, so
 * speed along the circle stays near tangentialSpeed. Initialize sets all motion state and places
 * the bullet at its start point. ApplyRotation then turns the sprite to face the combined radial
 * and tangential velocity. Once the viewport position passes outMargin, the bullet is despawned to
 * the pool or destroyed.
 */
using UnityEngine;

/// <summary>
/// 固定した中心から半径を最大半径まで広げつつ円周方向へ回転する、ボス用の円環弾。
/// </summary>
public sealed class BossOrbitRingBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    /// <summary>
    /// Extra degrees added after the -90 turn in ApplyRotation, for sprite art that does not point
    /// along local up.
    /// </summary>
    [SerializeField] private float rotationOffsetDeg = 0f;
    /// <summary>
    /// Margin in viewport units, where 1 is a full screen width or height; 0.6 lets the bullet
    /// travel 60% of a screen past any edge before it is removed.
    /// </summary>
    [SerializeField] private float outMargin = 0.6f;

    /// <summary>
    /// With tangentialSpeed 2 and radius 0, the angular step divides by 0.1 instead, giving 20
    /// rad/s rather than infinity.
    /// </summary>
    [Tooltip("半径が小さすぎると角速度が暴れるので最低半径を設ける")]
    [SerializeField] private float minRadiusForAngular = 0.1f;

    private Vector3 center;
    private float radius;
    private float maxRadius;
    private float angleRad;
    private float radialSpeed;
    private float tangentialSpeed;
    /// <summary>
    /// +1 turns counterclockwise and -1 clockwise; it scales both the angle step in Update and the
    /// tangent direction in ApplyRotation.
    /// </summary>
    private float sign;
    private Camera cam;

    public void Initialize(
        Vector3 fixedCenter,
        float initialRadius,
        float maxRadius,
        float initialAngleDeg,
        float radialSpeed,
        float tangentialSpeed,
        bool clockwise)
    {
        center = fixedCenter;
        radius = Mathf.Max(0.0f, initialRadius);
        // Negative inputs clamp to zero, and maxRadius is raised to at least the start radius, so
        // the growth branch in Update can only widen the ring.
        this.maxRadius = Mathf.Max(radius, maxRadius);
        angleRad = initialAngleDeg * Mathf.Deg2Rad;
        this.radialSpeed = Mathf.Max(0.0f, radialSpeed);
        this.tangentialSpeed = Mathf.Max(0.0f, tangentialSpeed);
        sign = clockwise ? -1.0f : 1.0f;

        if (cam == null)
        {
            cam = Camera.main;
        }

        // 初期半径のまま一度配置しておく
        Vector2 radialDir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
        transform.position = center + new Vector3(radialDir.x, radialDir.y, 0.0f) * radius;

        // Faces the sprite along its starting velocity before the first Update runs.
        ApplyRotation(radialDir);
    }

    public void OnReturnedToPool()
    {
        // プール復帰時に余計な Update 実行を防ぐ。
        enabled = false;

        // Disables this motion script and turns the attached EnemyBullet component back on.
        var eb = GetComponent<EnemyBullet>();
        if (eb != null)
        {
            eb.enabled = true;
        }
    }

    private void OnEnable()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        // 最大半径までは放射状に伸ばす
        if (radius < maxRadius)
        {
            // Min lands the radius exactly on maxRadius: at radius 2.9, max 3, speed 2 and dt 0.1,
            // it becomes 3.0 rather than 3.1.
            radius = Mathf.Min(maxRadius, radius + (radialSpeed * dt));
        }

        // 接線方向へ半径に反比例させた角速度で回転させる
        float effectiveRadius = Mathf.Max(minRadiusForAngular, radius);
        // Dividing by the radius keeps arc speed constant: at radius 2 and tangentialSpeed 4, the
        // angle moves 2 rad/s, which is 4 units/s along the circle.
        float angularDelta = sign * (tangentialSpeed / effectiveRadius) * dt;
        angleRad += angularDelta;

        Vector2 radialDir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
        transform.position = center + new Vector3(radialDir.x, radialDir.y, 0.0f) * radius;

        ApplyRotation(radialDir);

        if (IsOutOfScreen())
        {
            DespawnOrDestroy();
        }
    }

    private bool IsOutOfScreen()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        // Without any camera the bullet is never treated as off screen, so it is not removed here.
        if (cam == null)
        {
            return false;
        }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);

        // カメラの後ろに行った場合も出ていると見做す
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
        var pooled = GetComponent<PooledObject>();
        // A PrefabKey of 0 marks an instance not taken from the pool, so it is destroyed instead.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
            return;
        }

        Destroy(gameObject);
    }

    private void ApplyRotation(Vector2 radialDirUnit)
    {
        // 瞬間的な速度(放射+接線)の向きを向ける
        Vector2 tangentialDir = new Vector2(-radialDirUnit.y, radialDirUnit.x) * sign;
        // 最大半径に達したら放射成分は無い（接線のみ）
        Vector2 worldVelocity = (radialDirUnit * (radius < maxRadius ? radialSpeed : 0f)) + (tangentialDir * tangentialSpeed);

        // A near-zero velocity has no usable direction, so the previous rotation is kept.
        if (worldVelocity.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // Atan2 measures from +x, so subtracting 90 points local up along the velocity; velocity
        // (0,1) gives 90 - 90 = 0 degrees.
        float angleDeg = Mathf.Atan2(worldVelocity.y, worldVelocity.x) * Mathf.Rad2Deg - 90.0f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0.0f, 0.0f, angleDeg);
    }
}
