/*
 * Moves a bullet in a straight line at constant speed, faces it along its direction, and removes
 * it after it leaves the camera view plus a margin. OnEnable and OnDisable keep it registered with
 * RuntimeRegistry only while it is enabled.
 */
using UnityEngine;

public class EnemyBullet : MonoBehaviour
{
    [SerializeField] private float rotationOffsetDeg = 0f;
    [SerializeField] private float outMargin = 0.6f;

    private Camera cam;
    private Vector2 dir = Vector2.down;
    private float speed = 6f;
    private PooledObject pooled;

    public void Init(Vector2 direction, float moveSpeed)
    {
        // A near-zero direction falls back to straight down; otherwise, for example, (3, 4)
        // normalizes to (0.6, 0.8).
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = Vector2.down;
        }

        dir = direction.normalized;
        speed = moveSpeed;

        ApplyRotation();
    }

    private void Awake()
    {
        cam = Camera.main;
        pooled = GetComponent<PooledObject>();
    }

    private void OnEnable()
    {
        // References that were still null after Awake are fetched again each time the bullet is
        // enabled.
        if (cam == null)
        {
            cam = Camera.main;
        }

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

    private void Update()
    {
        transform.position += (Vector3)(dir * speed * Time.deltaTime);

        if (IsOutOfScreen())
        {
            DespawnOrDestroy();
        }
    }

    private void DespawnOrDestroy()
    {
        // Pooled instances go back to the pool; only the Destroy path calls HitPuffFxRuntime.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(gameObject);
            return;
        }

        HitPuffFxRuntime.TrySpawnOnEnemyBulletDespawn(gameObject);
        Destroy(gameObject);
    }

    private bool IsOutOfScreen()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cam == null)
        {
            // Without a camera, the bullet never despawns by leaving the screen.
            return false;
        }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        if (vp.z < 0)
        {
            return true;
        }

        return vp.x < -outMargin || vp.x > 1.0f + outMargin || vp.y < -outMargin || vp.y > 1.0f + outMargin;
    }

    private void ApplyRotation()
    {
        // Subtracting 90° turns the local up axis toward dir; for example, dir (0, -1) gives
        // -180°.
        float angleDeg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90.0f + rotationOffsetDeg;
        transform.rotation = Quaternion.Euler(0, 0, angleDeg);
    }
}
