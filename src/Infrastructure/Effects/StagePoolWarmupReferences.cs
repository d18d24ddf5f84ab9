/*
 * Component that holds four bullet prefabs assigned in the Unity Inspector and exposes them
 * through read-only properties.
 */
using UnityEngine;

public sealed class StagePoolWarmupReferences : MonoBehaviour
{
    [Header("Common Prefabs (Inspector refs)")]
    [SerializeField] private GameObject enemyBulletPrefab;
    [SerializeField] private GameObject playerBulletPrefab;
    [SerializeField] private GameObject optionBulletPrefab;
    [SerializeField] private GameObject playerBombBulletPrefab;

    /// <summary>
    /// Each property returns the field as assigned; an Inspector slot left empty compares equal to
    /// null.
    /// </summary>
    public GameObject EnemyBulletPrefab => enemyBulletPrefab;
    public GameObject PlayerBulletPrefab => playerBulletPrefab;
    public GameObject OptionBulletPrefab => optionBulletPrefab;
    public GameObject PlayerBombBulletPrefab => playerBombBulletPrefab;
}
