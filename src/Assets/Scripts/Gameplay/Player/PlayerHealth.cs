/*
 * Tracks player HP, raising OnHpChanged with a 0–1 ratio after each change and OnDead on death.
 * With instantDeath set, Damage raises OnDead at once without touching HP, and Heal does nothing.
 * Otherwise damage is subtracted and clamped at 0, and OnDead fires when HP reaches 0.
 * PlayerHitbox calls Damage once its deathbomb window runs out.
 */
using System;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    [Header("Touhou Settings")]
    [Tooltip("東方風：被弾＝即落ち（残機制）。HPは実質使わないが、互換のため値は保持する。")]
    [SerializeField] private bool instantDeath = true;

    [Header("HP (Legacy/Compatibility)")]
    [SerializeField] private int maxHp = 1;
    [SerializeField] private int currentHp = 1;

    public event Action<float> OnHpChanged;
    public event Action OnDead;

    public int MaxHP => maxHp;
    public int CurrentHP => currentHp;

    private void Awake()
    {
        // Overwrites the serialized currentHp. Only listeners that subscribed before this Awake
        // receive the first notification.
        currentHp = maxHp;
        NotifyHpChanged();
    }

    public void Damage(int value)
    {
        if (instantDeath)
        {
            // 実際の死亡シーケンスは PlayerHitbox 側（喰らいボム猶予・コルーチン）が担当する。
            // ここでイベントだけ立てるのもフォールバック用に残しておく（HPUI等が購読中かもしれない）。
            Die();
            return;
        }

        // Example: 3 HP and Damage(5) gives -2, which is clamped to 0; a ratio of 0 is broadcast,
        // then OnDead fires.
        currentHp -= value;
        if (currentHp < 0) currentHp = 0;

        NotifyHpChanged();

        if (currentHp <= 0)
        {
            Die();
        }
    }

    public void Heal(int value)
    {
        if (instantDeath) return; // 東方設定なら回復は無い
        currentHp += value;
        if (currentHp > maxHp) currentHp = maxHp;
        NotifyHpChanged();
    }

    public void SetMaxHp(int newMaxHp, bool refill = true)
    {
        // Never below 1, so SetMaxHp(0) gives 1. Without refill, 5 HP against a new maximum of 3
        // becomes 3.
        maxHp = Mathf.Max(1, newMaxHp);
        if (refill)
        {
            currentHp = maxHp;
        }
        else
        {
            currentHp = Mathf.Clamp(currentHp, 0, maxHp);
        }

        NotifyHpChanged();
    }

    /// <summary>
    /// HPUI向け: 0〜1のゲージ比率
    /// </summary>
    public float GetHpRatio()
    {
        return (float)currentHp / maxHp;
    }

    private void NotifyHpChanged()
    {
        OnHpChanged?.Invoke(GetHpRatio());
    }

    private void Die()
    {
        OnDead?.Invoke();
    }
    public void ResetToMaxHP()
    {
        currentHp = MaxHP;
        NotifyHpChanged(); // HPUI等に反映
    }
}
