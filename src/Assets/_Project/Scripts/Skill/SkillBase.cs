/*
 * Base timer for a skill that cycles from ready, to active for duration seconds, to cooling down
 * for cooldown seconds, calling the subclass hooks at each change. Update drives both countdowns,
 * so a subclass that overrides it must call the base version. TryActivate is ignored unless the
 * skill is ready.
 */
using UnityEngine;

public abstract class SkillBase : MonoBehaviour
{
    [Header("Skill Settings")]
    [Tooltip("スキル効果時間（秒）")]
    public float duration = 5f;

    [Tooltip("スキル終了後のクールダウン（秒）")]
    public float cooldown = 5f;

    protected float activeRemaining;
    protected float cooldownRemaining;

    /// <summary>
    /// スキルが現在使用可能か（未使用かつクールダウン完了）
    /// </summary>
    public bool IsReady => !IsActive && cooldownRemaining <= 0f;

    /// <summary>
    /// スキルが現在発動中かどうか
    /// </summary>
    public bool IsActive { get; private set; }

    protected virtual void Update()
    {
        if (IsActive)
        {
            activeRemaining -= Time.deltaTime;
            if (activeRemaining <= 0f)
            {
                EndSkill();
            }
            // Returning here keeps the cooldown frozen while active; it only starts counting after
            // EndSkill sets it.
            return;
        }

        if (cooldownRemaining > 0f)
        {
            cooldownRemaining -= Time.deltaTime;
            if (cooldownRemaining < 0f)
                cooldownRemaining = 0f;
        }
    }

    public void TryActivate()
    {
        if (!IsReady)
            return;

        IsActive = true;
        activeRemaining = duration;

        // The session is notified before the subclass start hook runs.
        GameSession.NotifySkillUsed();

        OnSkillStart();
    }

    void EndSkill()
    {
        IsActive = false;
        cooldownRemaining = cooldown;

        OnSkillEnd();
    }

    /// <summary>
    /// リキャストが 1(=開始直後)〜0(=完了) になるゲージ用
    /// </summary>
    public float GetCooldownRatio01()
    {
        // A zero or negative cooldown reads as fully recharged and avoids division by zero.
        if (cooldown <= 0f) return 0f;
        // Example: a cooldown of 5 with 2 seconds left gives 0.4.
        return Mathf.Clamp01(cooldownRemaining / cooldown);
    }

    /// <summary>
    /// 効果時間ゲージ用（残り1→0）
    /// </summary>
    public float GetActiveRatio01()
    {
        if (!IsActive || duration <= 0f) return 0f;
        return Mathf.Clamp01(activeRemaining / duration);
    }

    /// <summary>
    /// スキル開始時に呼ばれる処理（各スキルで実装）
    /// </summary>
    protected abstract void OnSkillStart();

    /// <summary>
    /// スキル終了時に呼ばれる処理（各スキルで実装）
    /// </summary>
    protected abstract void OnSkillEnd();
}
