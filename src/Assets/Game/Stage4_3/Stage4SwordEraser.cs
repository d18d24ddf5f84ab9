using UnityEngine;

/// <summary>
/// Sword slash zone that erases bullets (BombBulletEraser-compatible behavior).
/// </summary>
[DisallowMultipleComponent]
public sealed class Stage4SwordEraser : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    [System.NonSerialized] public bool shouldErase;

    public void OnReturnedToPool()
    {
        shouldErase = false;
        enabled = false;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!shouldErase) return;
        if (other == null) return;

        var go = other.gameObject;
        if (go == null) return;

        // Never erase our custom collider itself
        if (go.GetComponent<Stage4SwordMarker>() != null) return;

        // Also protect boss
        if (go.GetComponent<BossHealth>() != null) return;
        if (go.GetComponent<BossHitbox>() != null) return;

        // PlayerBullet: mirror BombBulletEraser, but protect objects carrying a BombBulletEraser.
        if (go.GetComponent<Bullet>() != null)
        {
            if (go.GetComponent<BombBulletEraser>() != null)
                return;

            GameObjectPool.Despawn(go);
            return;
        }

        // EnemyBullet: same as BombBulletEraser
        if (go.GetComponent<EnemyBullet>() != null)
        {
            GameObjectPool.Despawn(go);
            return;
        }

    }
}
