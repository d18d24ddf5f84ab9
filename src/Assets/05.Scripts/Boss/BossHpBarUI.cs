using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ゲームHUDのボスHPバー。登録中のボス（RuntimeRegistry.Bosses）の現在フェーズHP割合で fill の横幅を決め、
/// ボスがいない間はバーを隠す。耐久スペル中は「攻撃無効」ブロックを重ねて表示する。
/// 参照が未設定なら自身の子にバーを作る。
/// </summary>
public class BossHpBarUI : MonoBehaviour
{
    [SerializeField] private GameObject barRoot;
    [SerializeField] private RectTransform fill;
    [SerializeField] private GameObject survivalBlock;

    private void Awake()
    {
        if (barRoot == null || fill == null)
        {
            BuildRuntimeBar();
        }
    }

    private void Update()
    {
        BossHealth boss = null;
        foreach (BossHealth b in RuntimeRegistry.Bosses)
        {
            if (b != null && b.gameObject.activeInHierarchy)
            {
                boss = b;
                break;
            }
        }

        if (barRoot != null && barRoot.activeSelf != (boss != null))
        {
            barRoot.SetActive(boss != null);
        }

        if (boss != null && fill != null)
        {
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

    private void BuildRuntimeBar()
    {
        RectTransform rootRt = CreateImage(transform, "BossHpBar", new Color(0f, 0f, 0f, 0.5f));
        barRoot = rootRt.gameObject;
        rootRt.anchorMin = new Vector2(0f, 1f);
        rootRt.anchorMax = new Vector2(1f, 1f);
        rootRt.pivot = new Vector2(0.5f, 1f);
        rootRt.anchoredPosition = new Vector2(0f, -8f);
        rootRt.sizeDelta = new Vector2(-40f, 10f);

        fill = CreateImage(rootRt, "Fill", new Color(1f, 0.3f, 0.3f, 1f));
        fill.pivot = new Vector2(0f, 0.5f);

        survivalBlock = CreateImage(rootRt, "SurvivalBlock", new Color(0.6f, 0.6f, 1f, 0.8f)).gameObject;
        survivalBlock.SetActive(false);
        barRoot.SetActive(false);
    }

    private static RectTransform CreateImage(Transform parent, string name, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        Image image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return rt;
    }
}
