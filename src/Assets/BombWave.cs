/*
 * Each enabled wave is registered with RuntimeRegistry and removed again when it is disabled.
 */
using UnityEngine;

/// <summary>
/// ボムの衝撃波。有効な間は RuntimeRegistry に載り、会話開始時の一掃（EnemySpawner.ClearForDialogue）で回収される。
/// </summary>
public class BombWave : MonoBehaviour
{
    private void OnEnable()
    {
        RuntimeRegistry.Register(this);
    }

    private void OnDisable()
    {
        RuntimeRegistry.Unregister(this);
    }
}
