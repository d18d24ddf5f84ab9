using UnityEngine;

/// <summary>
/// ゲームHUDのボスHPバー。登録中のボス（RuntimeRegistry.Bosses）の現在フェーズHP割合で fill の横幅を決め、
/// ボスがいない間はバーを隠す。耐久スペル中は「攻撃無効」ブロックを重ねて表示する。
/// </summary>
public class BossHpBarUI : MonoBehaviour
{
    [SerializeField] private GameObject barRoot;
    [SerializeField] private RectTransform fill;
    [SerializeField] private GameObject survivalBlock;

    private void Update()
    {
        BossHealth boss = null;
        // Uses the first registered boss whose object is active. Null or inactive entries are
        // skipped.
        foreach (BossHealth b in RuntimeRegistry.Bosses)
        {
            if (b != null && b.gameObject.activeInHierarchy)
            {
                boss = b;
                break;
            }
        }

        // SetActive is called only when visibility actually changes.
        if (barRoot != null && barRoot.activeSelf != (boss != null))
        {
            barRoot.SetActive(boss != null);
        }

        if (boss != null && fill != null)
        {
            // Only the x scale changes, so the bar shrinks toward the fill's pivot.
            fill.localScale = new Vector3(Mathf.Clamp01(boss.GetHpRatio()), 1f, 1f);
        }
    }

    public void SetSurvivalBlockVisible(bool visible)
    {
        if (survivalBlock != null)
        {
            survivalBlock.SetActive(visible);
        }
    }
}
