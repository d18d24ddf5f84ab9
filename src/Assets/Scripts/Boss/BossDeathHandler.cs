using System.Collections;
using UnityEngine;

/// <summary>
/// 撃破演出: 残った敵弾を消し、ボスの周りにヒットパフを散らしてからボスを破棄する。
/// BossCore.NotifyDefeated から起動される（フェーズ切替中も止めない）。
/// </summary>
[DisallowMultipleComponent]
public class BossDeathHandler : MonoBehaviour
{
    [SerializeField] private int puffCount = 6;
    [SerializeField] private float puffStepSeconds = 0.08f;
    [SerializeField] private float puffRadius = 0.8f;

    public void Play()
    {
        StartCoroutine(CoDeath());
    }

    private IEnumerator CoDeath()
    {
        // Enemy bullets are cleared before the puffs start. With no EnemySpawner this step is
        // skipped.
        EnemySpawner spawner = FindFirstObjectByType<EnemySpawner>();
        spawner?.ClearEnemyBullets();

        // With the defaults the boss is destroyed after 6 × 0.08 = 0.48 s.
        for (int i = 0; i < puffCount; i++)
        {
            Vector2 off = Random.insideUnitCircle * puffRadius;
            HitPuffFxRuntime.SpawnPlayAt(transform.position + new Vector3(off.x, off.y, 0f));
            yield return new WaitForSeconds(puffStepSeconds);
        }

        Destroy(gameObject);
    }
}
