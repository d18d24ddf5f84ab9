/*
 * Deals repeated damage to colliders tagged Enemy or Boss while they overlap this trigger, at most
 * once per tickInterval for each collider. Entering schedules an immediate hit, staying applies
 * damage once it is due and pushes the next time forward, and exiting forgets the collider. Hit
 * effects and hit stop are throttled by one shared timer rather than per target.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeleeBladeDamage : MonoBehaviour
{
    [Header("Damage Settings")]
    [Tooltip("1回のヒットで与えるダメージ")]
    [SerializeField] int damagePerTick = 1;

    [Tooltip("同じ敵にダメージを与える間隔（秒）")]
    [SerializeField] float tickInterval = 0.1f;

    [Header("VFX")]
    [SerializeField] GameObject slashFxPrefab;

    [SerializeField] float fxMinInterval = 0.06f;
    /// <summary>
    /// Shared by all targets, so simultaneous hits on several enemies spawn at most one effect per
    /// fxMinInterval.
    /// </summary>
    float nextFxTime;

    [SerializeField] float hitStopDuration = 0.02f;

    // 接触中の敵ごとに「次のダメージ時刻」を持つ
    private readonly Dictionary<Collider2D, float> nextDamageTime =
        new Dictionary<Collider2D, float>();

    void OnEnable()
    {
        nextDamageTime.Clear();
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag("Enemy") && !other.CompareTag("Boss"))
            return;

        // 戻って直撃しても、接触中の判定にすぐ反映されるよう予約しておく。
        nextDamageTime[other] = Time.time;
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (nextDamageTime.ContainsKey(other))
            nextDamageTime.Remove(other);
    }

    void OnTriggerStay2D(Collider2D other)
    {
        // まだこの敵に接触してなければスキップ
        if (!nextDamageTime.TryGetValue(other, out float next))
            return;

        // 時間が来ていないならスキップ
        if (Time.time < next)
            return;

        // 敵にダメージを与える
        if (other.TryGetComponent<EnemyBase>(out var enemy))
            enemy.Damage(damagePerTick);
        else if (other.TryGetComponent<BossHealth>(out var boss))
            boss.Damage(damagePerTick);

        // Runs even when neither damage component is found, so a tagged collider without one still
        // triggers effects and hit stop.
        TryPlayHitFx(other);

        // 次にダメージを与える時刻を記録
        nextDamageTime[other] = Time.time + tickInterval;
    }

    void TryPlayHitFx(Collider2D other)
    {
        if (Time.time < nextFxTime) return;
        nextFxTime = Time.time + fxMinInterval;

        if (slashFxPrefab != null)
        {
            Vector3 p = other.ClosestPoint(transform.position);
            Instantiate(slashFxPrefab, p, Quaternion.identity);
        }

        if (hitStopDuration > 0f) HitStop.Do(hitStopDuration);
    }
}
