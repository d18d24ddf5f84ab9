/*
 * Moves a bullet along an outward spiral around a center fixed at launch. Initialize stores the
 * motion values and places the bullet at once; each Update then widens the radius, advances the
 * angle, and repositions and rotates the bullet. Once it leaves the camera view plus a margin, it
 * goes back to GameObjectPool or is destroyed.
 */
using UnityEngine;

/// <summary>
/// 指定の「固定位置」から円を描くように弾を進める。
/// 中心(origin)は発射時点で固定し、そこから半径を徐々に伸ばしていく。
/// 親の回転や移動に引っ張られないよう、発射側では
/// このスクリプトのついたオブジェクトを単体で生成・管理する前提。
/// </summary>
public sealed class BossSpiralOutBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    [SerializeField] private float rotationOffsetDeg = 0f;
    [SerializeField] private float outMargin = 0.6f;

    [Tooltip("半径が小さすぎると角速度が暴れるので最低半径を設ける")]
    [SerializeField] private float minRadiusForAngular = 0.1f;

    private Vector3 center;         // 固定中心
    private float radius;           // 現在の半径
    private float angleRad;         // 中心から見た進行方向角
    private float radialSpeed;      // 半径方向に伸びる速さ
    private float tangentialSpeed;  // 接線方向(円周)の速さ
    private float sign;             // +1 or -1
    private Camera cam;

    public void Initialize(
        Vector3 fixedCenter,
        float initialRadius,
        float initialAngleDeg,
        float radialSpeed,
        float tangentialSpeed,
        bool clockwise)
    {
        center = fixedCenter;
        // A negative initial radius is clamped to 0, so the bullet starts at the center.
        radius = Mathf.Max(0.0f, initialRadius);
        angleRad = initialAngleDeg * Mathf.Deg2Rad;
        this.radialSpeed = radialSpeed;
        this.tangentialSpeed = tangentialSpeed;
        // Counterclockwise is the positive angle direction, so clockwise uses -1.
        sign = clockwise ? -1.0f : 1.0f;

        if (cam == null)
        {
            cam = Camera.main;
        }

        // 初期半径のまま一度配置しておく（回り始める1フレーム目にワープしないように）
        Vector2 radialDir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
        transform.position = center + new Vector3(radialDir.x, radialDir.y, 0.0f) * radius;

        ApplyRotation(radialDir);
    }

    public void OnReturnedToPool()
    {
        // プール復帰時に余計な Update 実行を防ぐ。
        enabled = false;

        // This component is turned off, and any EnemyBullet on the same object is left enabled.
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

        // 半径を一定速度で伸ばす
        radius += radialSpeed * dt;

        // 角速度 = sign * tangentialSpeed / 半径（半径は最低値で下限を設ける）
        float effectiveRadius = Mathf.Max(minRadiusForAngular, radius);
        // Dividing by the radius keeps the speed along the circle near tangentialSpeed as the
        // spiral widens. For example, tangentialSpeed 3, radius 2 and dt 0.02 give 0.03 rad per
        // frame. At radius 0, the 0.1 floor gives 0.6 rad instead of a division by zero.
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

        if (cam == null)
        {
            // With no camera, the bullet is never treated as off screen.
            return false;
        }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);

        // カメラの後ろに行った時も出ていると見做す
        if (vp.z < 0)
        {
            return true;
        }

        // Viewport space spans 0 to 1 across the view, so with outMargin 0.6 the bullet counts as
        // out only past -0.6 or 1.6 on either axis.
        return vp.x < -outMargin
            || vp.x > 1.0f + outMargin
            || vp.y < -outMargin
            || vp.y > 1.0f + outMargin;
    }

    private void DespawnOrDestroy()
    {
        var pooled = GetComponent<PooledObject>();
        // Only a PooledObject with a nonzero PrefabKey goes back through the pool; anything else
        // is destroyed.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
            return;
        }

        Destroy(gameObject);
    }

    private void ApplyRotation(Vector2 radialDirUnit)
    {
        // 進行方向 = radial*radialSpeed + 接線(radial回転90°*sign)*tangentialSpeed
        Vector2 tangentialDir = new Vector2(-radialDirUnit.y, radialDirUnit.x) * sign;
        // The tangent is the radial direction turned 90° counterclockwise and flipped by sign,
        // which matches how Update changes the angle.
        Vector2 worldVelocity = (radialDirUnit * radialSpeed) + (tangentialDir * tangentialSpeed);

        // A near-zero velocity has no usable direction, so the previous rotation is kept.
        if (worldVelocity.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // Subtracting 90° points the local up axis along the velocity; a velocity of (1, 0) gives
        // -90°.
        float angleDeg = Mathf.Atan2(worldVelocity.y, worldVelocity.x) * Mathf.Rad2Deg - 90.0f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0, 0, angleDeg);
    }
}
