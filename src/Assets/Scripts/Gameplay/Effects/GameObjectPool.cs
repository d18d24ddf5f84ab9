/*
 * Recycles GameObject instances per prefab, keyed by the prefab's instance ID. Spawn pops an
 * inactive instance from that prefab's stack, or instantiates a new one and tags it with a
 * PooledObject holding the key. The first instance created for a prefab also records the
 * MonoBehaviour types it came with. Despawn strips later-added components back to that recorded
 * set, deactivates the object and parks it under a hidden per-prefab parent.
 * PooledObject.OnDestroy calls NotifyPooledObjectDestroyed, so the live counts and the inactive ID
 * set follow real destruction. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// GameObject のプール（Instantiate / Destroy のコストを抑えるための基盤）
///
/// 大規模プール（数千体）になると OnReturnedToPool の毎回 GetComponents や
/// MonoScript 名の文字列化が目に見えて重くなるので、以下を導入する。
/// - 戻し時に「この Prefab インスタンスが持っていた MonoBehaviour 型集合」を
///   キャッシュ（初回の Spawn で新規生成したときだけ型列挙する）。
/// - 戻し時は残りの MonoBehaviour を破棄するのではなく IPoolPersistentMonoBehaviour に通知して
///   自己初期化させる（戻し側と再利用側の二重 Reset を避ける）。追加コンポーネントを付けたときだけ
///   ベース集合に無い型が出るので、その時のみ Destroy フォールバックが走る。
/// - MonoScript 名で分岐せず MonoBehaviour 実体から残すか判定する。
/// </summary>
public static class GameObjectPool
{
    /// <summary>
    /// Per-prefab limit on parked instances: once a stack holds 2048, the next return is destroyed
    /// instead of parked.
    /// </summary>
    private const int MaxInactivePerPrefab = 2048;

    // 同一 Prefab について上限を超えたら戻し入れを諦めて Destroy する。

    private sealed class Pool
    {
        public Transform parent;
        /// <summary>
        /// Reuse stack, so the instance returned last is handed out first.
        /// </summary>
        public readonly Stack<GameObject> inactive = new Stack<GameObject>();
        /// <summary>
        /// Mirrors the stack so Despawn can reject a second push of the same object in constant
        /// time. An ID leaves the set when Spawn pops it or when the object is destroyed.
        /// </summary>
        public readonly HashSet<int> inactiveInstanceIds = new HashSet<int>();
    }

    /// <summary>
    /// One pool per prefab key.
    /// </summary>
    private static readonly Dictionary<int, Pool> pools = new Dictionary<int, Pool>();
    /// <summary>
    /// Live instantiated objects per prefab key. RegisterCreated raises it and
    /// PooledObject.OnDestroy lowers it, and the key is removed when the count reaches zero.
    /// </summary>
    private static readonly Dictionary<int, int> createdCountByPrefabKey = new Dictionary<int, int>();

    // --- Reset 用（毎回の GetComponents アロケーションを避ける） -----
    private static readonly Dictionary<int, HashSet<Type>> baseMonoTypesByPrefabKey = new Dictionary<int, HashSet<Type>>();

    // 外側の Despawn の中で更に Despawn が呼ばれた時に備えた
    // 再利用バッファ（再入中に上書きしない）
    private static readonly List<MonoBehaviour> sMonoScratch = new List<MonoBehaviour>(32);
    /// <summary>
    /// Nesting depth of ResetToBaseMonoBehaviours. Only depth 1 fills sMonoScratch; deeper calls,
    /// such as a Despawn made from OnReturnedToPool, use an allocating GetComponents so the list
    /// the outer loop is walking is not cleared under it.
    /// </summary>
    private static int sMonoScratchUseDepth;

    private static Transform Root
    {
        get
        {
            // Created lazily and kept across scene loads, so parked instances survive scene
            // changes. If the root is destroyed, Unity's null check makes the next access build a
            // new one.
            if (root != null) return root;
            var go = new GameObject("__PoolRoot");
            UnityEngine.Object.DontDestroyOnLoad(go);
            root = go.transform;
            return root;
        }
    }

    private static Transform root;

    /// <summary>
    /// Returns the cached pool unless its hidden parent has been destroyed; in that case a new pool
    /// with an empty stack replaces the entry. Destroying the parent also destroys its parked
    /// children, whose PooledObject callbacks correct the counts.
    /// </summary>
    private static Pool GetOrCreatePool(int prefabKey, string prefabNameForDebug)
    {
        if (pools.TryGetValue(prefabKey, out var existing) && existing != null && existing.parent != null)
        {
            return existing;
        }

        var hiddenRoot = new GameObject($"Pool_{prefabNameForDebug}_{prefabKey}");
        hiddenRoot.transform.SetParent(Root, false);

        var created = new Pool
        {
            parent = hiddenRoot.transform,
        };

        pools[prefabKey] = created;
        return created;
    }

    /// <summary>
    /// プールから取得する。足りなければ Instantiate する。
    /// 戻り値の GameObject はアクティブ。Prefab が PooledObject を持っていなくても、
    /// 初回の生成時点で PooledObject を付与し InstanceID でキーを張るため、Despawn で戻し入れできる。
    /// </summary>
    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (prefab == null)
        {
            return null;
        }

        // The prefab asset's instance ID is the key. It is written onto every instance, so Despawn
        // can find the pool from the instance alone.
        int prefabKey = prefab.GetInstanceID();
        Pool pool = GetOrCreatePool(prefabKey, prefab.name);

        // Candidates that were destroyed while parked, have lost their PooledObject or carry
        // another key are dropped, not pushed back. The loop only falls through to Instantiate
        // once the stack is empty.
        while (pool.inactive.Count > 0)
        {
            GameObject candidate = pool.inactive.Pop();
            if (candidate == null)
            {
                continue;
            }

            int candInstanceId = candidate.GetInstanceID();
            pool.inactiveInstanceIds.Remove(candInstanceId);

            if (!candidate.TryGetComponent<PooledObject>(out PooledObject pooled))
            {
                // PooledObject が無い参照はここで捨てる（保険）
                continue;
            }

            if (pooled.PrefabKey != prefabKey)
            {
                continue;
            }

            // Detached to the scene root before being placed, so the hidden parent does not affect
            // the pose; activation comes last, so OnEnable already sees the new position.
            candidate.transform.SetParent(null, false);
            candidate.transform.SetPositionAndRotation(position, rotation);
            candidate.SetActive(true);
            return candidate;
        }

        // For a new instance, a PooledObject is added only if the prefab lacks one, then the key
        // is written and the live count rises. The base type set is recorded only for the prefab's
        // first instance.
        GameObject created = UnityEngine.Object.Instantiate(prefab, position, rotation);

        if (!created.TryGetComponent<PooledObject>(out PooledObject createdPooled))
        {
            createdPooled = created.AddComponent<PooledObject>();
        }

        createdPooled.SetPrefabKey(prefabKey);
        RegisterCreated(prefabKey);
        EnsureBaseMonoTypesRecorded(prefabKey, created);

        return created;
    }

    /// <summary>
    /// プールへ戻し入れする。PooledObject が付いていて prefabKey!=0 ならプール、それ以外は Destroy。
    /// </summary>
    public static void Despawn(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        // The hit-puff hook runs before either outcome, including when the object is then
        // destroyed.
        HitPuffFxRuntime.TrySpawnOnEnemyBulletDespawn(go);

        PooledObject pooled = go.GetComponent<PooledObject>();
        // An object with no key was never tagged by Spawn, so it has no pool to go to and is
        // destroyed.
        if (pooled == null || pooled.PrefabKey == 0)
        {
            UnityEngine.Object.Destroy(go);
            return;
        }

        // go.name is used only to label the hidden parent if the pool has to be created again.
        Pool pool = GetOrCreatePool(pooled.PrefabKey, go.name);
        int instanceId = go.GetInstanceID();

        // 再入した GameObject の重複プッシュ防止
        if (pool.inactiveInstanceIds.Contains(instanceId))
        {
            return;
        }

        // Checked before the reset, so an overflow instance is destroyed with its added
        // components; its PooledObject then lowers the created count.
        if (pool.inactive.Count >= MaxInactivePerPrefab)
        {
            // 大きくなりすぎている Prefab は以降プールしない
            UnityEngine.Object.Destroy(go);
            return;
        }

        // Components are stripped while the object is still active, then it is deactivated and
        // reparented. The ID is added together with the push so the set and the stack stay in
        // step.
        ResetToBaseMonoBehaviours(go, pooled.PrefabKey);
        go.SetActive(false);
        go.transform.SetParent(pool.parent, false);
        pool.inactiveInstanceIds.Add(instanceId);
        pool.inactive.Push(go);
    }

    /// <summary>
    /// プレハブが PooledObject を持たない素のインスタンス等でも、
    /// あれば Despawn（再利用）し、無ければ従来どおり Destroy する。
    /// </summary>
    public static void DespawnOrDestroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        // The hit-puff hook is not called on this branch because Despawn calls it; the destroy
        // branch below calls it itself.
        if (go.TryGetComponent<PooledObject>(out PooledObject p) && p.PrefabKey != 0)
        {
            Despawn(go);
            return;
        }

        HitPuffFxRuntime.TrySpawnOnEnemyBulletDespawn(go);
        UnityEngine.Object.Destroy(go);
    }

    public static int GetCreatedCount(GameObject prefab)
    {
        if (prefab == null)
        {
            return 0;
        }

        return GetCreatedCountByKey(prefab.GetInstanceID());
    }

    /// <summary>
    /// DebugHUD 等から InstanceID で照会する（Prefab アセット参照なしでいける）
    /// </summary>
    public static int GetCreatedCountByKey(int prefabKey)
    {
        if (prefabKey == 0)
        {
            return 0;
        }

        // Unknown keys read as 0, and Mathf.Max keeps a stored negative count from being reported.
        return createdCountByPrefabKey.TryGetValue(prefabKey, out int count) ? Mathf.Max(0, count) : 0;
    }

    /// <summary>
    /// PooledObject 実体が破棄されたときの台帳削除（上記 Destroy 経由・プール満杯破棄など）
    /// </summary>
    internal static void NotifyPooledObjectDestroyed(int prefabKey, int instanceId)
    {
        // Keeps the ID set limited to objects that still exist. The stack may still hold the
        // destroyed reference, which Spawn discards as null.
        if (prefabKey != 0 && pools.TryGetValue(prefabKey, out var pool) && pool != null)
        {
            pool.inactiveInstanceIds.Remove(instanceId);
        }

        if (prefabKey == 0 || !createdCountByPrefabKey.TryGetValue(prefabKey, out int c))
        {
            return;
        }

        // Example: a count of 3 becomes 2 and is stored; a count of 1 becomes 0, the key is
        // removed, and GetCreatedCountByKey reports 0.
        c--;
        if (c <= 0)
        {
            createdCountByPrefabKey.Remove(prefabKey);
        }
        else
        {
            createdCountByPrefabKey[prefabKey] = c;
        }
    }

    private static void RegisterCreated(int prefabKey)
    {
        if (prefabKey == 0)
        {
            return;
        }

        // Only Spawn's Instantiate path calls this, not reuse, so the value counts live instances
        // rather than spawns.
        createdCountByPrefabKey[prefabKey] = createdCountByPrefabKey.TryGetValue(prefabKey, out int n) ? (n + 1) : 1;
    }

    /// <summary>
    /// 新規生成した直後の Prefab インスタンスの MonoBehaviour 型を 1 回だけ記録する。
    /// 以後の再利用時はこの集合に無い型だけを後始末する（GetComponents で毎回
    /// MonoScript 名の列挙をしない）。
    /// </summary>
    private static void EnsureBaseMonoTypesRecorded(int prefabKey, GameObject freshInstance)
    {
        // Recorded once per key from the first instance ever created; every later instance of that
        // prefab is compared against this same set.
        if (prefabKey == 0 || freshInstance == null || baseMonoTypesByPrefabKey.ContainsKey(prefabKey))
        {
            return;
        }

        var set = new HashSet<Type>();

        if (sMonoScratchUseDepth == 0)
        {
            sMonoScratch.Clear();
            freshInstance.GetComponents<MonoBehaviour>(sMonoScratch);
            for (int i = 0; i < sMonoScratch.Count; i++)
            {
                MonoBehaviour mb = sMonoScratch[i];
                if (mb == null)
                {
                    continue;
                }

                set.Add(mb.GetType());
            }
        }
        else
        {
            foreach (MonoBehaviour mbAlloc in freshInstance.GetComponents<MonoBehaviour>())
            {
                if (mbAlloc == null)
                {
                    continue;
                }

                set.Add(mbAlloc.GetType());
            }
        }

        // プールが付与した識別子は常にベース集合に含める
        set.Add(typeof(PooledObject));

        baseMonoTypesByPrefabKey[prefabKey] = set;
    }

    /// <summary>
    /// Removes only components whose exact type is missing from the base set, so an extra copy of a
    /// base type stays. If no set was recorded for the key, nothing is touched.
    /// </summary>
    private static void ResetToBaseMonoBehaviours(GameObject go, int prefabKey)
    {
        if (go == null)
        {
            return;
        }

        // ベース集合に無い型（再利用中に AddComponent された追加コンポーネント）は無効化して Destroy する。
        // IPoolPersistentMonoBehaviour は Destroy せず OnReturnedToPool で自己初期化させる。
        if (!baseMonoTypesByPrefabKey.TryGetValue(prefabKey, out HashSet<Type> baseSet) || baseSet == null)
        {
            return;
        }

        // Raised before any OnReturnedToPool can run and lowered in finally, so an exception or a
        // nested Despawn from a callback leaves the counter balanced.
        sMonoScratchUseDepth++;
        try
        {
            if (sMonoScratchUseDepth == 1)
            {
                sMonoScratch.Clear();
                go.GetComponents<MonoBehaviour>(sMonoScratch);
                for (int i = 0; i < sMonoScratch.Count; i++)
                {
                    MonoBehaviour mb = sMonoScratch[i];
                    if (mb == null)
                    {
                        continue;
                    }

                    Type t = mb.GetType();
                    if (baseSet.Contains(t))
                    {
                        continue;
                    }

                    // A persistent component outside the base set is kept and resets itself
                    // instead of being destroyed.
                    if (mb is IPoolPersistentMonoBehaviour persistent)
                    {
                        persistent.OnReturnedToPool();
                        // 無効化しない（Destroy も呼ばない）。次に再利用されたときも動くことを期待する
                        continue;
                    }

                    // Unity performs the Destroy at the end of the frame. By then Despawn has
                    // already deactivated and parked the object.
                    mb.enabled = false;
                    UnityEngine.Object.Destroy(mb);
                }

                return;
            }

            {
                // Nested path: the same rules as above, but with a freshly allocated array,
                // because the outer call is still iterating sMonoScratch.
                foreach (MonoBehaviour mbAlloc in go.GetComponents<MonoBehaviour>())
                {
                    if (mbAlloc == null)
                    {
                        continue;
                    }

                    Type t = mbAlloc.GetType();
                    if (baseSet.Contains(t))
                    {
                        continue;
                    }

                    if (mbAlloc is IPoolPersistentMonoBehaviour persistent)
                    {
                        persistent.OnReturnedToPool();
                        continue;
                    }

                    mbAlloc.enabled = false;
                    UnityEngine.Object.Destroy(mbAlloc);
                }
            }
        }
        finally
        {
            sMonoScratchUseDepth--;
        }
    }
}
