using System;
using UnityEngine;

/// <summary>
/// ボスのフェーズHP。フェーズごとに <see cref="ResetPhaseHp"/> で満タンに戻し、0 になった瞬間に <see cref="OnDead"/> を1回だけ通知する。
/// 有効な間は RuntimeRegistry に登録される（会話前の一掃などで参照）。
/// </summary>
[DisallowMultipleComponent]
public class BossHealth : MonoBehaviour
{
    [SerializeField] private int maxHp = 1000;

    private int hp;
    private bool invincible;
    private bool dead;

    /// <summary>現在フェーズの HP が 0 になったとき。</summary>
    public event Action OnDead;

    private void Awake()
    {
        hp = maxHp;
    }

    private void OnEnable()
    {
        RuntimeRegistry.Register(this);
    }

    private void OnDisable()
    {
        RuntimeRegistry.Unregister(this);
    }

    /// <summary>フェーズ開始時: 最大HPを設定して満タンにする。</summary>
    public void ResetPhaseHp(int phaseHp)
    {
        // Phase HP is floored at 1, so a zero or negative value still gives a phase that can be
        // cleared.
        maxHp = Mathf.Max(1, phaseHp);
        hp = maxHp;
        // Clearing dead lets OnDead fire again in the next phase.
        dead = false;
    }

    /// <summary>true の間はダメージを受けない。</summary>
    public void SetInvincible(bool value)
    {
        invincible = value;
    }

    public void Damage(int amount)
    {
        // dead blocks any damage after reaching 0, so OnDead fires once per phase.
        if (invincible || dead || amount <= 0)
        {
            return;
        }

        hp = Mathf.Max(0, hp - amount);
        if (hp == 0)
        {
            dead = true;
            OnDead?.Invoke();
        }
    }

    /// <summary>現在フェーズの残りHP割合（0〜1）。</summary>
    public float GetHpRatio()
    {
        // A serialized maxHp of 0 returns 0 instead of dividing by zero.
        return maxHp > 0 ? (float)hp / maxHp : 0f;
    }
}
