/*
 * Creates the player object at a serialized position when the scene starts. Before that, it loads
 * the player selection and records the position in a static property for other code.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class PlayerSpawner : MonoBehaviour
{
    // 互換用（参照されている可能性があるため残す）
    public static Vector3 LastSpawnPosition { get; private set; } = new Vector3(0f, -3.5f, 0f);

    [Header("Player Prefabs")]
    [FormerlySerializedAs("sakuraPlayerPrefab")]
    [SerializeField] private GameObject alicePlayerPrefab;

    [Header("Spawn Settings")]
    [SerializeField] private Vector3 spawnPosition = new Vector3(0f, -3.5f, 0f);

    private void Awake()
    {
        PlayerSelectManager.Load();
        LastSpawnPosition = spawnPosition;

        if (alicePlayerPrefab == null)
        {
            Debug.LogError("[PlayerSpawner] Player prefab is null. InspectorでPrefabを割り当ててください。");
            return;
        }

        // Nothing is spawned if the prefab is missing, but LastSpawnPosition has already been
        // updated.
        Instantiate(alicePlayerPrefab, spawnPosition, Quaternion.identity);
    }
}
