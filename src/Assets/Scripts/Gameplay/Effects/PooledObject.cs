/*
 * Holds the pool key written by GameObjectPool.Spawn. When destroyed, it reports the key and its
 * GameObject's instance ID, so the pool's counts and inactive set drop this instance.
 */
using UnityEngine;

/// <summary>
/// GameObjectPool が付与するプール識別用コンポーネント
/// </summary>
public sealed class PooledObject : MonoBehaviour
{
    [SerializeField] private int prefabKey;

    public int PrefabKey => prefabKey;

    public void SetPrefabKey(int key)
    {
        prefabKey = key;
    }

    private void OnDestroy()
    {
        GameObjectPool.NotifyPooledObjectDestroyed(prefabKey, gameObject != null ? gameObject.GetInstanceID() : 0);
    }
}
