/*
 * Plays a short hit-puff effect: the prefab is loaded once from Resources, and each puff is taken
 * from GameObjectPool, placed in the world (optionally under a parent) and given a HitPuffFxLife.
 * TrySpawnOnEnemyBulletDespawn passes only active enemy bullets inside the main camera's view on
 * to SpawnPlayAt. HitPuffFxLife restarts the particles and returns the puff to the pool after a
 * real-time countdown.
 */
using UnityEngine;

/// <summary>
/// ヒットパフ（Resources "Prefabs/Effects/HitPuffFx"）を GameObjectPool から出して再生する。
/// 敵弾が画面内で回収されたときにも同じパフを出す。
/// </summary>
public static class HitPuffFxRuntime
{
    private const string PrefabPath = "Prefabs/Effects/HitPuffFx";

    private static GameObject prefab;

    public static GameObject GetPrefab()
    {
        // A failed load leaves prefab null, so the load is retried on every call and SpawnPlayAt
        // then does nothing.
        if (prefab == null)
        {
            prefab = Resources.Load<GameObject>(PrefabPath);
        }
        return prefab;
    }

    /// <summary>position にパフを出して再生する（parent 指定時はその子にする）。</summary>
    public static void SpawnPlayAt(Vector3 position, Transform parent = null)
    {
        GameObject p = GetPrefab();
        if (p == null)
        {
            return;
        }

        GameObject go = GameObjectPool.Spawn(p, position, Quaternion.identity);
        if (go == null)
        {
            return;
        }

        if (parent != null)
        {
            // true keeps the spawn position in world space instead of reinterpreting it relative
            // to the parent.
            go.transform.SetParent(parent, true);
        }

        HitPuffFxLife life = go.GetComponent<HitPuffFxLife>();
        if (life == null)
        {
            life = go.AddComponent<HitPuffFxLife>();
        }
        life.Play();
    }

    /// <summary>回収される go が画面内の敵弾なら、その位置にパフを出す（プールの事前生成などの画面外は出さない）。</summary>
    public static void TrySpawnOnEnemyBulletDespawn(GameObject go)
    {
        if (go == null || !go.activeInHierarchy)
        {
            return;
        }

        if (go.GetComponent<EnemyBullet>() == null)
        {
            return;
        }

        Vector3 pos = go.transform.position;
        Camera cam = Camera.main;
        // Without a main camera there is no on-screen check, and the puff spawns wherever the
        // bullet was.
        if (cam != null)
        {
            Vector3 vp = cam.WorldToViewportPoint(pos);
            // Viewport coordinates run 0 to 1 across the camera, so a bullet at vp.x 1.2 is past
            // the right edge and gets no puff.
            if (vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f)
            {
                return;
            }
        }

        SpawnPlayAt(pos);
    }
}

/// <summary>
/// HitPuffFx の寿命（実時間）。再生開始から lifeSeconds 後にプールへ戻す。プール戻しでも外さない。
/// </summary>
public sealed class HitPuffFxLife : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    [SerializeField] private float lifeSeconds = 0.35f;

    private float remain;

    public void Play()
    {
        remain = lifeSeconds;
        ParticleSystem ps = GetComponentInChildren<ParticleSystem>();
        if (ps != null)
        {
            ps.Play();
        }
    }

    private void Update()
    {
        // Unscaled time lets the puff expire even while HitStop holds Time.timeScale at 0.
        remain -= Time.unscaledDeltaTime;
        if (remain <= 0f)
        {
            GameObjectPool.Despawn(gameObject);
        }
    }

    public void OnReturnedToPool()
    {
        remain = 0f;
    }
}
