/*
 * A hitbox passes damage to the nearest BossHealth on itself or a parent, found once and kept.
 */
using UnityEngine;

/// <summary>
/// ボスの当たり判定（子オブジェクトにも置ける。例: ExStage5 の2人それぞれ）。受けたダメージは親の BossHealth（共通HP）へ渡す。
/// </summary>
[DisallowMultipleComponent]
public class BossHitbox : MonoBehaviour
{
    private BossHealth health;

    public void ApplyDamage(int amount)
    {
        if (health == null)
        {
            health = GetComponentInParent<BossHealth>();
        }

        if (health != null)
        {
            health.Damage(amount);
        }
    }
}
