/*
 * Shows a magic-circle sprite from Resources on a new child pivot and spins it clockwise. Start
 * builds the pivot once. It takes its sorting layer, order and material from the
 * BossPortraitBobPivot child's renderer, or from this object's own renderer if that child is
 * missing. LateUpdate rotates only once the pivot exists.
 */
using UnityEngine;

/// <summary>
/// ボス「ゆか」の弾幕発射点に付く魔法陣表示。<br/>
/// Resources/<see cref="spriteResourcesPath"/> の画像を、ドット絵の兄弟 <see cref="BossPortraitBobPivot"/> の
/// <b>ちょうど子の回転ピボット</b>に付け、時計回りに常時回転する。<br/>
/// <b>BulletEmitter から参照しない</b>（弾の変更は行わない）。
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(20)]
public sealed class BossMahoujinRing : MonoBehaviour
{
    [SerializeField] private string spriteResourcesPath = "Portraits/Bosses/boss_mahoujin";

    [Tooltip("時計回りの角速度（度/秒）。正の値で右回り。")]
    [SerializeField] private float clockwiseRotationDegPerSecond = 22f;

    [Tooltip("BossPortraitBobPivot の sortingOrder からの差分。負の値でドット絵より奥（後ろ）に描画。")]
    [SerializeField] private int sortingOrderOffsetFromPortrait = -4;

    private const string PortraitPivotName = "BossPortraitBobPivot";
    private const string PivotName = "BossMahoujinPivot";

    private Transform pivot;
    private bool setupDone;

    private void Start()
    {
        // Running at execution order 20 lets lower-order components run Start first, such as
        // BossPortraitVerticalBob if it is left at the default order, so BossPortraitBobPivot can
        // already exist when it is looked up.
        SetupIfNeeded();
    }

    private void LateUpdate()
    {
        if (pivot == null) return;
        // The setting's sign is dropped and negated, so any value turns clockwise. At 22 deg/s and
        // 60 fps that is about -0.37 degrees per frame.
        float angle = -Mathf.Abs(clockwiseRotationDegPerSecond) * Time.deltaTime;
        pivot.Rotate(0f, 0f, angle, Space.Self);
    }

    private void SetupIfNeeded()
    {
        if (setupDone) return;

        Sprite sprite = Resources.Load<Sprite>(spriteResourcesPath);
        if (sprite == null)
        {
            Debug.LogWarning("[BossMahoujinRing] Sprite not found: Resources/" + spriteResourcesPath);
            // Setup is marked done even on a missing sprite, so the load is never retried and
            // pivot stays null, which keeps LateUpdate idle.
            setupDone = true;
            return;
        }

        // The ring is centred on the collider's offset; with no collider it stays at this object's
        // origin.
        Collider2D col = GetComponent<Collider2D>();
        Vector2 off = Vector2.zero;
        if (col is CircleCollider2D circle) off = circle.offset;
        else if (col != null) off = col.offset;

        var go = new GameObject(PivotName);
        pivot = go.transform;
        // The pivot is a direct child of this object, not of BossPortraitBobPivot, so the ring
        // does not move with the bob.
        pivot.SetParent(transform, false);
        pivot.localPosition = new Vector3(off.x, off.y, 0f);
        pivot.localRotation = Quaternion.identity;
        pivot.localScale = Vector3.one;

        Transform portraitPivot = transform.Find(PortraitPivotName);
        SpriteRenderer portraitSr = portraitPivot != null ? portraitPivot.GetComponent<SpriteRenderer>() : null;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.enabled = true;
        if (portraitSr != null)
        {
            sr.sharedMaterial = portraitSr.sharedMaterial;
        }

        if (portraitSr != null)
        {
            sr.sortingLayerID = portraitSr.sortingLayerID;
            sr.sortingOrder = portraitSr.sortingOrder + sortingOrderOffsetFromPortrait;
        }
        else
        {
            SpriteRenderer self = GetComponent<SpriteRenderer>();
            if (self != null)
            {
                sr.sortingLayerID = self.sortingLayerID;
                sr.sortingOrder = self.sortingOrder + sortingOrderOffsetFromPortrait;
                sr.sharedMaterial = self.sharedMaterial;
            }
            else
            {
                // With nothing to copy from, only the order is set; layer and material keep the
                // new renderer's defaults.
                sr.sortingOrder = 0;
            }
        }

        setupDone = true;
    }
}
