using UnityEngine;

/// <summary>
/// 触れた EnemyBullet を消す。
/// BombImmune が付いている弾は免除される。
/// </summary>
[DisallowMultipleComponent]
public sealed class BombBulletEraser : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other == null) return;

        EnemyBullet eb;
        if (!other.TryGetComponent(out eb) || eb == null) return;

        // BombImmune 付きの弾は消さない
        if (eb.GetComponent<BombImmune>() != null) return;

        // いわゆる「ボムで消す」相当。プール戻しを優先。
        GameObjectPool.Despawn(eb.gameObject);
    }
}
