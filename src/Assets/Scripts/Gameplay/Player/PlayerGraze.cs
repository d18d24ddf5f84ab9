/*
 * Awards graze score when an enemy bullet passes near the player without reaching the hit area.
 * Each frame it gathers colliders within grazeRadius and keeps only objects that have both the
 * EnemyBullet tag and an EnemyBullet component, with their centre outside hitboxRadius. Each
 * scored bullet gets a GrazedMark so it counts once. The mark is not among the bullet's recorded
 * pool types, so GameObjectPool destroys it on return and a reused bullet can be grazed again.
 */
using UnityEngine;

public class PlayerGraze : MonoBehaviour
{
    [Header("Graze")]
    [SerializeField] private int scorePerGraze = 10;
    [SerializeField] private float grazeRadius = 0.6f;

    [Header("Exclude Hitbox (Optional)")]
    [Tooltip("当たり判定の半径。未設定なら PlayerHitbox の CircleCollider2D から推定する")]
    [SerializeField] private float hitboxRadius = 0.12f;
    [SerializeField] private bool autoDetectHitboxRadius = true;

    [Header("Filter (Optional)")]
    [Tooltip("EnemyBulletを置いているLayerに絞ると軽くなる（未設定=Everything）")]
    [SerializeField] private LayerMask enemyBulletMask = ~0;

    /// <summary>
    /// Fixed buffer: at most 64 colliders are examined per frame, and any beyond that are not
    /// grazed that frame.
    /// </summary>
    private readonly Collider2D[] hits = new Collider2D[64];

    private void Awake()
    {
        if (autoDetectHitboxRadius)
        {
            // PlayerHitboxがどこかの子にいる前提で最初に拾う
            PlayerHitbox hb = GetComponentInChildren<PlayerHitbox>();
            if (hb != null)
            {
                CircleCollider2D c = hb.GetComponent<CircleCollider2D>();
                if (c != null)
                {
                    // Scaled by the larger of the x and y lossy scale; for example, radius 0.1 at
                    // scale (1.2, 1.5) gives 0.15. Without a PlayerHitbox or CircleCollider2D, the
                    // serialized value stays.
                    hitboxRadius = c.radius * Mathf.Max(hb.transform.lossyScale.x, hb.transform.lossyScale.y);
                }
            }
        }
    }

    private void Update()
    {
        // OverlapCircleNonAllocで弾を拾う（trigger同士も拾う）
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, grazeRadius, hits, enemyBulletMask);
        for (int i = 0; i < count; i++)
        {
            Collider2D hit = hits[i];
            if (hit == null) continue;

            if (!hit.CompareTag("EnemyBullet")) continue;

            EnemyBullet bullet = hit.GetComponent<EnemyBullet>();
            if (bullet == null) continue;

            // ★ ここで除外：距離が hitboxRadius 以下なら被弾域として無視
            float dist = Vector2.Distance(transform.position, hit.transform.position);
            if (dist <= hitboxRadius) continue;

            // プール再利用時は GameObjectPool が後付けコンポーネント（目印）を外すので、再びグレイズ対象になる
            if (bullet.GetComponent<GrazedMark>() != null) continue;
            bullet.gameObject.AddComponent<GrazedMark>();
            GameSession.AddGraze(scorePerGraze);
        }
    }

    private sealed class GrazedMark : MonoBehaviour { }
}
