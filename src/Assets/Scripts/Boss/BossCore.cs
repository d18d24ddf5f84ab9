using UnityEngine;

/// <summary>
/// ボス本体の撃破窓口。全フェーズ終了時に BossSpellCardController から <see cref="NotifyDefeated"/> が呼ばれる。
/// BossDeathHandler があれば撃破演出を任せ、無ければその場でボスを破棄する（ステージ進行はボスの消滅を待つ）。
/// </summary>
[DisallowMultipleComponent]
public class BossCore : MonoBehaviour
{
    private bool defeated;

    public void NotifyDefeated()
    {
        // Later calls are ignored, so the death effect or Destroy runs only once per boss.
        if (defeated)
        {
            return;
        }
        defeated = true;

        BossDeathHandler handler = GetComponent<BossDeathHandler>();
        if (handler != null)
        {
            handler.Play();
            return;
        }

        Destroy(gameObject);
    }
}
