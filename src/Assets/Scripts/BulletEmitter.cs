/*
 * Spawns bullet prefab instances, from GameObjectPool or by Instantiate depending on usePooling.
 * Both Fire overloads end in FireBullet, which starts the instance's EnemyBullet and returns it.
 */
using UnityEngine;

public class BulletEmitter : MonoBehaviour
{
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private float defaultSpeed = 6f;
    [SerializeField] private bool usePooling = true;

    public void Fire(Vector3 position, Vector2 dir)
    {
        Fire(position, dir, defaultSpeed);
    }

    public void Fire(Vector3 position, Vector2 dir, float speed)
    {
        FireBullet(position, dir, speed);
    }

    public EnemyBullet FireBullet(Vector3 position, Vector2 dir, float speed)
    {
        if (bulletPrefab == null)
        {
            return null;
        }

        GameObject go = usePooling
            ? GameObjectPool.Spawn(bulletPrefab, position, Quaternion.identity)
            : Instantiate(bulletPrefab, position, Quaternion.identity);

        var eb = go.GetComponent<EnemyBullet>();

        if (eb != null)
        {
            // Enabling before Init covers an instance whose EnemyBullet was left disabled; Init
            // then sets the rotation.
            eb.enabled = true;
            eb.Init(dir, speed);
            return eb;
        }
        else
        {
            Debug.LogWarning("[BulletEmitter] bulletPrefab に EnemyBullet.cs が付いていません。");
            // The spawned object stays in the scene even though null is returned.
            return null;
        }
    }
}
